/*
 * Settings window that keeps PasswordBox contents in step with SettingsViewModel by hand, then
 * commits pending edits, validates and applies. Two boxes are wired by name to SmtpPassword and
 * ReceivePassword. Any PasswordBox in the logical tree whose Tag names a view-model property is
 * filled from that property and writes back to it through reflection. OK closes the dialog only
 * when validation passes and Apply throws no IO or access error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// 各種設定ウィンドウ。PasswordBox はバインドできないため code-behind で Password と同期する。
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        SmtpPasswordBox.Password = vm.SmtpPassword;
        ReceivePasswordBox.Password = vm.ReceivePassword;
        // A Tag that is not a string, or that names no public property, leaves the box untouched.
        // A null property value shows as an empty password.
        foreach (var box in FindPasswordBoxes(this))
        {
            if (box.Tag is not string propertyName) continue;
            var prop = typeof(SettingsViewModel).GetProperty(propertyName);
            if (prop == null) continue;
            box.Password = prop.GetValue(vm) as string ?? string.Empty;
            box.PasswordChanged += (_, _) => prop.SetValue(_vm, box.Password);
        }
    }

    /// <summary>
    /// Walks the logical tree depth-first. Controls created inside templates are not logical
    /// children, so they are not found.
    /// </summary>
    private static IEnumerable<PasswordBox> FindPasswordBoxes(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is PasswordBox box) yield return box;
            foreach (var descendant in FindPasswordBoxes(child)) yield return descendant;
        }
    }

    private void OnSmtpPasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SmtpPassword = SmtpPasswordBox.Password;
    }

    private void OnReceivePasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.ReceivePassword = ReceivePasswordBox.Password;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // フォーカス中のテキストボックスの値をソースに反映してから検証する。
        if (Keyboard.FocusedElement is TextBox focused)
        {
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // 各表で編集中の行を確定する。
        RigAntGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        ModeRstGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        UserListGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        ExternalAppGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        EntryLayoutGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        CwMessageGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        VoiceMessageGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        // A non-null message blocks saving and keeps the window open.
        var error = _vm.GetValidationError();
        if (error != null)
        {
            MessageBox.Show(this, error, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            _vm.Apply();
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 設定ファイルへの保存失敗は例外で落とさず通知する。
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
