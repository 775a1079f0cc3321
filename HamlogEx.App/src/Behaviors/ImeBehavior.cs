/*
 * Sets the IME state each time an input element with a non-empty Field string gains keyboard
 * focus. The work happens in two stages. The preview focus handler writes the preferred IME state
 * onto the element and onto the element that actually receives focus. The later focus handler
 * pushes the same state straight into the current IME. Both stages get the state from Resolve,
 * which reads the Ime section of the current AppSettings and whether the bound QsoEntryViewModel
 * reports a DX station.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.Behaviors;

/// <summary>入力欄ごとの IME の切替 (設定の日本語入力)。
/// 欄へフォーカスが入るたびに、欄種別と設定から IME の状態を解決
/// (<see cref="Resolve"/>) して適用する。解決できないときは IME を触らない。
/// 欄種別は Field 属性 ("Ascii"、"Name"、"Qth"、"Remarks1"、"Remarks2") で指定する。</summary>
public static class ImeBehavior
{
    public static readonly DependencyProperty FieldProperty =
        DependencyProperty.RegisterAttached("Field", typeof(string), typeof(ImeBehavior),
            new PropertyMetadata(null, OnFieldChanged));

    public static string? GetField(DependencyObject d) => (string?)d.GetValue(FieldProperty);
    public static void SetField(DependencyObject d, string? value) => d.SetValue(FieldProperty, value);

    private static void OnFieldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // 属性値が替わるたびに一度外し、値があるときだけ付け直す (二重登録を避ける)。
        element.PreviewGotKeyboardFocus -= OnPreviewGotFocus;
        element.GotKeyboardFocus -= OnGotFocus;
        // A null or empty Field leaves both handlers off.
        if (e.NewValue is string { Length: > 0 })
        {
            // Preview で優先 IME 状態を設定し、Got で現在の IME へ直接反映する。
            element.PreviewGotKeyboardFocus += OnPreviewGotFocus;
            element.GotKeyboardFocus += OnGotFocus;
        }
    }

    /// <summary>欄種別と設定から、フォーカス取得時に指定する IME モードを解決する。
    /// null は設定なし・無効・欄種別なし・モード指定なしであり、IME を操作しない。</summary>
    public static InputMethodState? Resolve(string? field, AppSettings? settings, bool isDxStation)
    {
        var ime = settings?.Ime;
        if (ime is null || !ime.Enabled || string.IsNullOrEmpty(field)) return null;
        // The checks run in order. "Ascii" is off no matter what the modes are, and the DX rule
        // comes next. Example: field "Name", a DX station and AlphanumericForDx true give Off even
        // if the Name mode is Japanese.
        if (field == "Ascii") return InputMethodState.Off;
        if (isDxStation && ime.AlphanumericForDx) return InputMethodState.Off;
        // An unknown field name falls to Keep. Keep, like any mode other than Japanese or
        // Alphanumeric, gives null.
        var mode = field switch
        {
            "Name" => ime.Name,
            "Qth" => ime.Qth,
            "Remarks1" => ime.Remarks1,
            "Remarks2" => ime.Remarks2,
            _ => ImeFieldMode.Keep
        };
        return mode switch
        {
            ImeFieldMode.Japanese => InputMethodState.On,
            ImeFieldMode.Alphanumeric => InputMethodState.Off,
            _ => null
        };
    }

    private static InputMethodState? StateFor(object sender)
    {
        var element = sender as FrameworkElement;
        // Only a QsoEntryViewModel data context can mark the station as DX; any other context
        // counts as not DX.
        var isDx = element?.DataContext is QsoEntryViewModel e && e.IsDxStation;
        // Settings come from AppServices.Current, so when there is no current instance the state
        // is null.
        return Resolve(element is null ? null : GetField(element), AppServices.Current?.Settings, isDx);
    }

    private static void OnPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // 属性を持つ欄と、実際にフォーカスを受ける要素 (異なる場合) の両方へ
        // 同じ優先 IME 状態を設定する。
        var targets = new List<DependencyObject>();
        if (sender is DependencyObject primary) targets.Add(primary);
        // Focus can land on an inner element of the attributed control. When e.NewFocus differs
        // from sender, that element gets the same preference.
        if (e.NewFocus is DependencyObject secondary && !ReferenceEquals(secondary, sender))
            targets.Add(secondary);
        var state = StateFor(sender);
        try
        {
            foreach (var target in targets)
            {
            if (state is null)
            {
                // With no state, both preferences are cleared so a value set earlier does not
                // linger.
                target.ClearValue(InputMethod.PreferredImeStateProperty);
                target.ClearValue(InputMethod.PreferredImeConversionModeProperty);
            }
            else
            {
                InputMethod.SetPreferredImeState(target, state.Value);
                // 日本語入力時は変換モードも指定し、それ以外は指定を外す。
                if (state.Value == InputMethodState.On)
                    InputMethod.SetPreferredImeConversionMode(target, ImeConversionModeValues.Native | ImeConversionModeValues.FullShape);
                else
                    target.ClearValue(InputMethod.PreferredImeConversionModeProperty);
            }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // 指定できない状態では諦め、既定の入力状態のまま動く。
        }
    }

    // フォーカス取得時に、現在の IME へ状態を直接設定する。
    private static void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A null state leaves the live IME untouched in this stage.
        if (StateFor(sender) is not InputMethodState state) return;
        try
        {
            var current = InputMethod.Current;
            if (current is null) return;
            current.ImeState = state;
            // The conversion mode is set only when the IME is turned on; turning it off leaves the
            // conversion mode as it is.
            if (state == InputMethodState.On)
            {
                // 日本語入力時は変換モードも合わせる。
                current.ImeConversionMode = ImeConversionModeValues.Native | ImeConversionModeValues.FullShape;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException)
        {
            // IME を触れない状態では何もしない。
        }
    }
}
