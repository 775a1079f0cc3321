/*
 * Read-only window that lists report lines under a summary. With no lines, it shows an empty-state
 * text in place of the list. Copy puts the summary plus either the selected lines or all lines on
 * the clipboard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace HamlogEx.App.Views;

/// <summary>
/// レポート表示ウィンドウ。読み取り専用で、行をクリップボードにコピーできる。
/// </summary>
public partial class ReportWindow : Window
{
    private readonly IReadOnlyList<string> _lines;

    public ReportWindow(string title, string summary, IReadOnlyList<string> lines)
    {
        InitializeComponent();
        Title = title;
        SummaryText.Text = summary;
        _lines = lines;
        Lines.ItemsSource = lines;
        if (lines.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            Lines.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // 選択中の行があればそれを、なければ全件。
        var selected = Lines.SelectedItems.OfType<string>().ToList();
        // Example: with lines A, B and C and only B selected, the clipboard gets the summary, a
        // newline, then B.
        var body = string.Join(Environment.NewLine, selected.Count > 0 ? selected : _lines);
        // クリップボードが外部アプリにロックされていると ExternalException になるため、静かに無視する。
        try
        {
            Clipboard.SetText(SummaryText.Text + Environment.NewLine + body);
        }
        catch (ExternalException) { }
    }
}
