/*
 * Replaces Ctrl+C on a DataGrid so it copies the selected rows, or every row when nothing is
 * selected, as tab-separated text. Turning the attached IsEnabled property on adds a Copy
 * CommandBinding: its execute handler calls Copy, which gets the text from BuildText and puts it
 * on the clipboard, and its can-execute handler permits the command only while rows are selected.
 * BuildText uses the visible columns in display order and takes rows from Items in the order they
 * are shown. Tabs and line breaks in every header and cell become spaces, so each row stays on one
 * line.
 */
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace HamlogEx.App.Behaviors;

/// <summary>DataGrid の Ctrl+C を、選択行 (選択が無ければ全行) を表示中の列順で
/// タブ区切りにしてクリップボードへコピーする処理へ差し替える。</summary>
public static class DataGridClipboard
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(DataGridClipboard),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    /// <summary>有効になったグリッドへ ApplicationCommands.Copy のバインドを付ける。
    /// 実行できるのは行が選択されているときだけ。</summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a DataGrid whose new value is true gets the binding; other targets and false values
        // return without change.
        if (d is not DataGrid grid || e.NewValue is not true) return;
        grid.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
            (_, args) => { Copy(grid); args.Handled = true; },
            (_, args) => { args.CanExecute = grid.SelectedItems.Count > 0; args.Handled = true; }));
    }

    /// <summary>クリップボードへ送るタブ区切りの文字列を、表示している順序どおりに作る。
    /// 表示中の行 (Items) のうち、選択があれば選択行だけを、無ければ全行を拾う。</summary>
    public static string BuildText(DataGrid grid, bool includeHeader = true)
    {
        // Hidden columns are dropped and the rest are sorted by DisplayIndex, so a column the user
        // dragged to the front is copied first.
        var columns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        IEnumerable<object?> rows;
        if (grid.SelectedItems.Count > 0)
        {
            // Reference equality stops two different row objects that compare equal from both
            // counting as selected. Filtering Items, rather than reading SelectedItems directly,
            // keeps the on-screen order instead of the order of clicking.
            var selected = new HashSet<object?>(grid.SelectedItems.Cast<object?>(),
                ReferenceEqualityComparer.Instance);
            rows = grid.Items.Cast<object?>().Where(selected.Contains).ToList();
        }
        else
        {
            rows = grid.Items.Cast<object?>();
        }

        var sb = new StringBuilder();
        if (includeHeader)
        {
            // The header row uses the same column order as the cells, so the headers line up with
            // the columns beneath them.
            sb.AppendLine(string.Join("\t",
                columns.Select(c => Clean(HeaderText(c.Header)))));
        }
        foreach (var item in rows)
        {
            // 新規行のプレースホルダは飛ばす。
            if (ReferenceEquals(item, CollectionView.NewItemPlaceholder)) continue;
            // Each cell goes through the column's own clipboard conversion, and a null result
            // becomes an empty cell, so every row has one field per column.
            sb.AppendLine(string.Join("\t",
                columns.Select(c => Clean(Convert.ToString(c.OnCopyingCellClipboardContent(item)) ?? string.Empty))));
        }
        return sb.ToString();
    }

    public static void Copy(DataGrid grid)
    {
        var text = BuildText(grid);
        // Up to five attempts are made. The first four COMException failures wait 50 ms and retry.
        // On the fifth, tries is 4, the tries < 4 filter fails, and the second handler shows the
        // message and gives up.
        for (var tries = 0; tries < 5; tries++)
        {
            try
            {
                Clipboard.SetText(text, TextDataFormat.UnicodeText);
                return;
            }
            catch (COMException) when (tries < 4)
            {
                Thread.Sleep(50);  // 他のアプリがクリップボードを開いたままなら再試行。
            }
            catch (COMException exc)
            {
                MessageBox.Show(exc.Message, "HamlogEx", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
    }

    // 列ヘッダはオブジェクトのまま返ることがあるため、型ごとに文字列へ振り分ける。
    private static string HeaderText(object? header) => header switch
    {
        null => string.Empty,
        TextBlock block => block.Text,
        ContentControl control => Convert.ToString(control.Content) ?? string.Empty,
        _ => Convert.ToString(header) ?? string.Empty,
    };

    /// <summary>タブ区切りを壊す文字 (タブ・改行) をスペースへ置き換える。</summary>
    private static string Clean(string s) => s.Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
}
