using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;

namespace HamlogEx.App.Views;

/// <summary>
/// The watch list window.  When the view model reports an entry as used, the
/// window closes with <see cref="Window.DialogResult"/> = true.
/// </summary>
public partial class WatchListWindow : Window
{
    private readonly WatchListViewModel _vm;

    public WatchListWindow(WatchListViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Setting DialogResult closes the window when it is shown as a dialog.
        vm.Used += (_, _) => DialogResult = true;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _vm.SetSelectedItems(Grid.SelectedItems.OfType<WatchEntry>());
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row uses the entry.
        if (e.OriginalSource is DependencyObject source && FindParent<DataGridRow>(source) is null)
        {
            return;
        }
        _vm.Use();
    }

    private static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        // Visual parents are walked where possible; non-visual elements such as text runs fall
        // back to their logical parent.
        for (DependencyObject? current = d; current is not null;
             current = current is Visual
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }
        return null;
    }
}
