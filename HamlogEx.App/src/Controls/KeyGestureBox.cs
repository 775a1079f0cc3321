/*
 * A read-only text box that records the key combination pressed as shortcut text and pushes it to
 * its binding. OnPreviewKeyDown lets plain Tab and Shift+Tab through and swallows every other key.
 * It skips modifier and IME keys, clears on a bare Back/Escape/Delete, and otherwise asks
 * KeyGestureText.TryCreate for the text. KeyGestureText also converts stored text back into a
 * KeyGesture with TryParse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HamlogEx.App.Controls;

/// <summary>
/// 押したキーの組み合わせをショートカット文字列として記録するテキストボックス。
///
/// Tab / Shift+Tab はフォーカス移動に使う。修飾キー単独とIME処理中のキーは記録しない。
/// 修飾なしの Back / Escape / Delete は割り当てを解除する。
/// </summary>
public sealed class KeyGestureBox : TextBox
{
    public KeyGestureBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        IsUndoEnabled = false;
        // With IME off, keys arrive as keys and not as composed text.
        InputMethod.SetIsInputMethodEnabled(this, false);
        SetResourceReference(StyleProperty, typeof(TextBox));
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        // Tab / Shift+Tab はフォーカス移動に任せる
        if (key == Key.Tab && (modifiers & ~ModifierKeys.Shift) == 0)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        // All other keys stop here and are not handled as normal text input.
        e.Handled = true;

        // 修飾キー単押しとIME処理中のキーは記録しない
        if (key is Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.ImeProcessed or Key.DeadCharProcessed)
            return;

        // 修飾なしの Back / Escape / Delete で割り当てを解除する
        if (modifiers == ModifierKeys.None && key is Key.Back or Key.Escape or Key.Delete)
        {
            SetGesture(string.Empty);
            return;
        }

        // When TryCreate fails, for example a bare letter, the text is left unchanged.
        if (KeyGestureText.TryCreate(key, modifiers, out var text))
        {
            SetGesture(text);
        }
    }

    // 読み取り専用なので、書き換えた Text をバインディング元へ明示的に反映する
    private void SetGesture(string text)
    {
        Text = text;
        GetBindingExpression(TextProperty)?.UpdateSource();
    }
}

/// <summary>
/// キーとショートカット文字列の相互変換。
/// </summary>
public static class KeyGestureText
{
    /// <summary>
    /// キーと修飾キーからショートカット文字列を作る。ファンクションキー、Pause、Escape、Insert 以外は
    /// Ctrl / Alt / Windows のいずれかを伴う場合だけ有効とする。
    /// </summary>
    public static bool TryCreate(Key key, ModifierKeys modifiers, out string text)
    {
        text = string.Empty;
        // F5 alone is accepted, but A or Shift+A is rejected because Shift does not count as a
        // required modifier.
        bool standalone = key is >= Key.F1 and <= Key.F24 or Key.Pause or Key.Escape or Key.Insert;
        if (!standalone && (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
        {
            return false;
        }

        try
        {
            // 表示文字列はカルチャに依存しないよう InvariantCulture で作る
            text = new KeyGesture(key, modifiers).GetDisplayStringForCulture(
                System.Globalization.CultureInfo.InvariantCulture);

            // 最後のキー名を一般的な表記にそろえる
            var parts = text.Split('+');
            parts[parts.Length - 1] = parts[parts.Length - 1] switch
            {
                "Return" => "Enter",
                "Prior" => "PageUp",
                "Next" => "PageDown",
                var x => x
            };
            text = string.Join("+", parts);
            return text.Length > 0;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>ショートカット文字列を KeyGesture に変換する。空欄や解釈できない文字列は false。</summary>
    public static bool TryParse(string text, out KeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        try
        {
            // Surrounding spaces are trimmed, and a result that is not a KeyGesture returns false.
            gesture = new KeyGestureConverter().ConvertFromInvariantString(text.Trim()) as KeyGesture;
            return gesture is not null;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FormatException)
        {
            return false;
        }
    }
}
