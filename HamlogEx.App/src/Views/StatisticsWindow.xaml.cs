using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using HamlogEx.App.Localization;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// Window for statistics.  Its code-behind only decorates columns: every
/// auto-generated column of the pivot is bound in code at
/// <see cref="DataGrid.AutoGeneratingColumn"/>, so the same window serves every
/// kind of statistics without a designer-generated column per code.
/// </summary>
public partial class StatisticsWindow : Window
{
    public StatisticsWindow(StatisticsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void OnAreaModesKeyDown(object sender, KeyEventArgs e)
    {
        // Enter pushes the typed text to the view model at once, without leaving the box.
        if (e.Key != Key.Enter)
        {
            return;
        }
        if (sender is TextBox box && box.GetBindingExpression(TextBox.TextProperty) is { } expr)
        {
            expr.UpdateSource();
        }
    }

    /// <summary>
    /// Binds each auto-generated text column one-way to the row indexer
    /// (<c>[name]</c>), gives the total and band columns localized headers and
    /// sets a minimum width.
    /// </summary>
    private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is not DataGridTextColumn text)
        {
            return;
        }
        // The bracketed path binds through the row indexer, so a column name only has to be a key
        // of the row.
        text.Binding = new Binding("[" + e.PropertyName + "]") { Mode = BindingMode.OneWay };
        text.Header = e.PropertyName switch
        {
            "Total" => LocalizationManager.Instance["Stats_Total"],
            "Band" => LocalizationManager.Instance["Col_Band"],
            _ => e.PropertyName
        };
        text.MinWidth = 64;
    }
}
