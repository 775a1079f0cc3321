/*
 * Opens a popup calendar under the TextBox held in Target and writes the chosen date back into it
 * as text. Setting Target moves a PreviewKeyDown hook onto the new box, so Alt+Down or F4 there
 * opens the same popup as a click on the button. Each Open builds a new Calendar, Today button and
 * Popup and keeps the popup in _popup. Close clears it and returns focus to the box. Every pick
 * goes through SetDate, which formats the date and pushes it to the binding source. _closedAt
 * keeps a click that dismissed the popup from reopening it at once.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.Core.IO;

namespace HamlogEx.App.Controls;

/// <summary>
/// 日付テキストボックスの右のカレンダーボタン。押すとカレンダーを開き、日付を選んで
/// Target に書き込む。Target からは Alt+↓ / F4 でも開ける。
///
/// 「今日」は TimeDisplay.ToDisplay で表示用の時刻に直した日付を使い、
/// 選んだ日付は DateFormat の書式で書き込む。
/// </summary>
public sealed class CalendarButton : Button
{
    /// <summary>
    /// SetDate formats with InvariantCulture, so the '/' separators stay slashes even where the
    /// current culture uses another date separator.
    /// </summary>
    public const string DateFormat = "yyyy/MM/dd";

    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(TextBox), typeof(CalendarButton),
            new PropertyMetadata(null, OnTargetChanged));

    public TextBox? Target
    {
        get => (TextBox?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    private Popup? _popup;
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the last Closed event; it stays 0 until the popup
    /// first closes.
    /// </summary>
    private long _closedAt;

    public CalendarButton()
    {
        Focusable = false;   // タブ順に入らない（隣のTextBoxから連続入力できる）
        IsTabStop = false;
        Content = "\uE787"; // カレンダー
        SetResourceReference(StyleProperty, "IconButton");
        ToolTip = LocalizationManager.Instance["Tip_Calendar"];
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    private void OnCultureChanged(object? sender, EventArgs e) => ToolTip = LocalizationManager.Instance["Tip_Calendar"];

    private static void OnTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var me = (CalendarButton)d;
        // Unhooking the previous box keeps it from still opening this button's popup.
        if (e.OldValue is TextBox old) old.PreviewKeyDown -= me.OnTargetKeyDown;
        if (e.NewValue is TextBox @new) @new.PreviewKeyDown += me.OnTargetKeyDown;
    }

    private void OnTargetKeyDown(object? sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
        // Alt+Down arrives as System with SystemKey Down.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers must match exactly, so Ctrl+Alt+Down or Shift+F4 do not open the popup.
        if ((key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt)
         || (key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None))
        {
            Open();
            e.Handled = true;
        }
    }

    protected override void OnClick()
    {
        base.OnClick();
        // 開いていれば閉じる。外クリックで閉じた直後のクリックでは開き直さない。
        if (_popup?.IsOpen == true) { _popup.IsOpen = false; return; }
        // Example: clicking outside onto this button closes the popup at tick 10,000 and Click
        // arrives at 10,120; 120 is not over 300, so it stays closed.
        if (Environment.TickCount64 - _closedAt > 300) Open();
    }

    public void Open()
    {
        var target = Target;
        // Nothing opens for a missing, disabled or read-only box, so no date can be written into
        // it.
        if (target is null || !target.IsEnabled || target.IsReadOnly) return;

        var today = TimeDisplay.ToDisplay(DateTime.UtcNow).Date;
        // Empty or unparsable text leaves SelectedDate null, and the calendar shows today's month.
        var initial = HamlogCsvFormat.TryParseDate(target.Text, out var d) ? d.Date : (DateTime?)null;

        // Calendar highlights DateTime.Today, so the highlight is only turned on when the
        // display-time "today" is the same day.
        var calendar = new System.Windows.Controls.Calendar
        {
            DisplayDate = initial ?? today,
            SelectedDate = initial,
            IsTodayHighlighted = today == DateTime.Today,
            FirstDayOfWeek = CultureInfo.CurrentUICulture.DateTimeFormat.FirstDayOfWeek,
        };
        // 日付ボタンの上でマウスを離したら、その日付で確定する
        calendar.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Releases mouse capture held by the calendar's parts, so a later click outside goes
            // to the window and not back to the calendar.
            if (Mouse.Captured is CalendarItem or CalendarDayButton) Mouse.Capture(null);
            // Hit-tests the release point and walks up to a CalendarDayButton, whose DataContext
            // is that cell's date; releases over headers or month cells don't match and fall
            // through to the calendar.
            if (FindAncestor<CalendarDayButton>(calendar.InputHitTest(e.GetPosition(calendar)) as DependencyObject)
                    is { } dayButton && dayButton.DataContext is DateTime date)
            {
                SetDate(target, date);
                Close(target);
                e.Handled = true;
            }
        };
        calendar.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // In year or decade view Enter is left to the calendar, which uses it to drill
                // down.
                case Key.Enter when calendar.DisplayMode == CalendarMode.Month && calendar.SelectedDate is { } selected:
                    // 月表示中の Enter は選択中の日付で確定する
                    SetDate(target, selected);
                    Close(target);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close(target);
                    e.Handled = true;
                    break;
            }
        };

        var todayButton = new Button
        {
            Content = LocalizationManager.Instance["Calendar_Today"],
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        todayButton.Click += (_, _) =>
        {
            // Writes the display-time date captured when the popup opened, not the calendar's
            // selection.
            SetDate(target, today);
            Close(target);
        };

        var content = new StackPanel { Margin = new Thickness(6) };
        content.Children.Add(calendar);
        content.Children.Add(todayButton);
        var frame = new Border { Child = content, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        frame.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        frame.SetResourceReference(Border.BorderBrushProperty, "Brush.BorderStrong");

        _popup = new Popup
        {
            Child = frame,
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false, // 外クリックで閉じる
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
        };
        // Focusing the calendar lets its PreviewKeyDown handler receive Enter and Escape.
        _popup.Opened += (_, _) => calendar.Focus();
        _popup.Closed += (_, _) => _closedAt = Environment.TickCount64;
        _popup.IsOpen = true;
    }

    private void Close(TextBox target)
    {
        if (_popup is not null) _popup.IsOpen = false;
        // After this, OnClick sees no open popup and falls through to the 300 ms check.
        _popup = null;
        target.Focus();
        // Puts the caret after the written date, so typing continues at the end.
        target.CaretIndex = target.Text.Length;
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null && d is not T)
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    private static void SetDate(TextBox target, DateTime date)
    {
        target.Text = date.ToString(DateFormat, CultureInfo.InvariantCulture);
        // Pushes the value right away, whatever UpdateSourceTrigger the binding uses.
        target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
}
