/*
 * Shows a fixed document under a title and hands printing to the supplied callback. The window
 * closes only when that callback returns true.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace HamlogEx.App.Views;

public partial class FixedPreviewWindow : Window
{
    private readonly Func<bool> _print;

    public FixedPreviewWindow(FixedDocument document, string title, Func<bool> print)
    {
        InitializeComponent();
        _print = print;
        HeaderText.Text = title;
        Viewer.Document = document;
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        if (_print())
        {
            Close();
        }
    }
}
