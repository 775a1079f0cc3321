/*
 * Binds the HQSL view model. Closing while it is busy cancels the operation and keeps the window
 * open.
 */
using System.Windows;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class HqslWindow : Window
{
    public HqslWindow(HqslViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        Closing += (_, e) =>
        {
            if (vm.IsBusy)
            {
                vm.CancelCommand.Execute(null);
                e.Cancel = true;
            }
        };
    }
}
