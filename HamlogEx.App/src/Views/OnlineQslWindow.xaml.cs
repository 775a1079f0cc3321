using System.Windows;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>オンライン QSL のアップロード・ダウンロード画面。処理中に閉じると中止を求める。</summary>
public partial class OnlineQslWindow : Window
{
    public OnlineQslWindow(OnlineQslViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        Closing += (_, e) =>
        {
            if (vm.IsBusy)
            {
                // Closing while busy requests cancel and keeps the window open. A later close
                // succeeds once IsBusy is false.
                vm.CancelCommand.Execute(null);
                e.Cancel = true;
            }
        };
    }
}
