/*
 * Hosts the data-check view model: it starts the check when the window loads and cancels it when
 * the window closes. It mirrors the grid's multi-selection into the view model and turns a
 * double-click on a data row into the Edit command.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class DataCheckWindow : Window
{
    private readonly DataCheckViewModel _vm;

    public DataCheckWindow(DataCheckViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        Loaded += (_, _) => vm.RunCommand.Execute(null);
        Closing += (_, _) => vm.CancelCommand.Execute(null);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // OfType passes on only CheckIssueRow items and drops any item of another type.
        _vm.SetSelectedRows(Grid.SelectedItems.OfType<CheckIssueRow>());
    }

    // Double-clicking a row opens it for editing, same as the Edit button.
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d &&
            FindParent<DataGridRow>(d) is null)
        {
            return; // clicked on the header, not a data row
        }
        if (_vm.EditCommand.CanExecute(null))
        {
            _vm.EditCommand.Execute(null);
        }
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T t) return t;
            // Visual elements are walked up the visual tree. Non-visual elements fall back to the
            // logical tree, because VisualTreeHelper.GetParent accepts only Visual or Visual3D.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
