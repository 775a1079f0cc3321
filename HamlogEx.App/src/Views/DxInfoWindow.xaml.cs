using System.Windows;
using System.Windows.Controls;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// The lookup window. All behaviour lives in
/// <see cref="DxInfoViewModel"/>; this just hosts the view model and
/// focuses the query box with its text selected.
/// </summary>
public partial class DxInfoWindow : Window
{
    public DxInfoWindow(DxInfoViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Focus is taken on Loaded, once the box can accept it. Selecting the text lets typing
        // replace the previous query.
        Loaded += (_, _) =>
        {
            QueryBox.Focus();
            QueryBox.SelectAll();
        };
    }
}
