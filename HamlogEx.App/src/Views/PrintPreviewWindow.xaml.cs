/*
 * Shows a print preview of a FlowDocument built by a delegate the caller supplies. Printing goes
 * through PrintService with that same delegate, and the window closes only when PrintService
 * reports success.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Printing;
using HamlogEx.App.Services;

namespace HamlogEx.App.Views;

/// <summary>
/// 印刷プレビュー。組んだ FlowDocument を FlowDocumentReader で表示し、
/// 印刷ボタンで同じ組版処理を印刷に渡す。
/// </summary>
public partial class PrintPreviewWindow : Window
{
    private readonly Func<double, double, FlowDocument> _build;
    private readonly string _description;
    private readonly bool _landscape;
    private readonly PageMediaSizeName? _media;

    public PrintPreviewWindow(Func<double, double, FlowDocument> build, string description,
        bool landscape = true, PageMediaSizeName? media = null)
    {
        InitializeComponent();
        _build = build;
        _description = description;
        _landscape = landscape;
        _media = media;
        HeaderText.Text = description;
        // The preview is built with both size arguments set to zero. The print path receives the
        // delegate, not this document, so it builds its own copy.
        Reader.Document = build(0, 0);
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (PrintService.PrintFlowDocument(_build, _description, _landscape, _media))
        {
            Close();
        }
    }
}
