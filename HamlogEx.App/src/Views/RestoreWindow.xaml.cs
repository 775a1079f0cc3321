/*
 * Dialog that closes with a true result only when RestoreViewModel.Confirm returns true, and
 * otherwise stays open.
 */
using System.Windows;
using System.Windows.Interop;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// 復元ダイアログ。Confirm() が成功したら DialogResult=true で閉じる。
/// </summary>
public partial class RestoreWindow : Window
{
    private readonly RestoreViewModel _vm;

    public RestoreWindow(RestoreViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        if (_vm.Confirm())
        {
            // Setting DialogResult closes a window that was shown with ShowDialog.
            DialogResult = true;
        }
    }
}
