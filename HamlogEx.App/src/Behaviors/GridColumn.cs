/*
 * Uses an attached Key string to name DataGrid columns, and Apply shows or hides them from a list
 * of hidden keys, matched without regard to case. Columns without a Key are never touched.
 */
using System.Windows;
using System.Windows.Controls;

namespace HamlogEx.App.Behaviors;

/// <summary>DataGrid の列に名前 (Key) を付け、設定の非表示リストをまとめて当てる。
/// リストに含まれる列を隠し、それ以外の列を表示する。呼出符号 (Call) の列は常に表示する。</summary>
public static class GridColumn
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(GridColumn));

    public static string? GetKey(DependencyObject d) => (string?)d.GetValue(KeyProperty);
    public static void SetKey(DependencyObject d, string? value) => d.SetValue(KeyProperty, value);

    public static void Apply(DataGrid grid, IEnumerable<string> hiddenKeys)
    {
        var hidden = new HashSet<string>(hiddenKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var column in grid.Columns)
        {
            var key = GetKey(column);
            if (key is null) continue;
            // Columns not in the list are set Visible again, so each call resets visibility
            // completely. The key "Call" is compared exactly and stays visible even when listed.
            column.Visibility = hidden.Contains(key) && key != "Call" ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
