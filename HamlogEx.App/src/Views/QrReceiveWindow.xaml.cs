/*
 * Window that passes clipboard text to QrReceiveViewModel.ProcessText, through F4 or a paste
 * button. Insert runs the view model's mark-received command and a double-click on a row runs its
 * edit command. After every paste or double-click, focus returns to ScanBox so the next input
 * lands there.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HamlogEx.App.Mvvm;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Models;

namespace HamlogEx.App.Views;

/// <summary>
/// QR 受信ウィンドウ。クリップボードの文字列を ViewModel に渡して処理する。
/// </summary>
public partial class QrReceiveWindow : Window
{
    private readonly QrReceiveViewModel _vm;

    public QrReceiveWindow(QrReceiveViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Focus is set in Loaded because the window's controls cannot take focus before it has
        // loaded.
        Loaded += (_, _) => ScanBox.Focus();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>F4 でクリップボードを貼り付けて処理する。</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only F4 with no modifier keys counts, so Shift+F4 or Ctrl+F4 pass through. Setting
        // Handled stops the key from reaching the focused control.
        if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None)
        {
            PasteAndProcess();
            e.Handled = true;
            return;
        }
        // Insert で選択行の受信マークコマンドを実行する。
        if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (_vm.MarkReceivedCommand.CanExecute(null))
            {
                _vm.MarkReceivedCommand.Execute(null);
            }
            // Insert is consumed even when the command cannot run, so it never reaches the grid or
            // the text box.
            e.Handled = true;
        }
    }

    private void OnPasteClick(object sender, RoutedEventArgs e) => PasteAndProcess();

    private void PasteAndProcess()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                _vm.ProcessText(Clipboard.GetText());
            }
        }
        // クリップボードが他のアプリにロックされている場合は無視して続ける。
        catch (ExternalException) { }
        ScanBox.Focus();
    }

    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 行の上でのダブルクリックだけを編集として扱う。
        if (sender is ItemsControl itemsControl
            && e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(itemsControl, source) is DataGridRow
            && _vm.EditCommand.CanExecute(null))
        {
            _vm.EditCommand.Execute(null);
        }
        ScanBox.Focus();
    }
}
