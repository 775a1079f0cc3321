/*
 * Binds the digital-mode view model and runs its Call command when a data row is double-clicked,
 * if the command allows it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class DigitalWindow : Window
{
    private readonly DigitalViewModel _vm;

    public DigitalWindow(DigitalViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    // Double-clicking a row runs the Call command.
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement maps the clicked element to its row container, so a double-click on
        // a header or empty grid space does not run Call.
        if (sender is ItemsControl ic &&
            e.OriginalSource is DependencyObject d &&
            ItemsControl.ContainerFromElement(ic, d) is DataGridRow &&
            _vm.CallCommand.CanExecute(null))
        {
            _vm.CallCommand.Execute(null);
        }
    }
}
