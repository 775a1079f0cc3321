/*
 * Window that forwards its grid selection to QslManagerViewModel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HamlogEx.App.Mvvm;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>QSL 管理ウィンドウ。一覧の選択行を ViewModel に反映する。</summary>
public partial class QslManagerWindow : Window
{
    private readonly QslManagerViewModel _vm;

    public QslManagerWindow(QslManagerViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each change sends the whole current selection, filtered to Qso items, rather than only
        // the rows that were added or removed.
        _vm.SetSelectedItems(QslGrid.SelectedItems.OfType<Core.Models.Qso>());
    }
}
