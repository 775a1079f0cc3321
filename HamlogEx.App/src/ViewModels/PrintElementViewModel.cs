/*
 * Wraps one element of the print definition for editing. Every setter hands its change to the
 * owning editor's Edit, so the change is snapshotted for undo, the layout issues refresh and the
 * preview redraws. The setter then notifies its own property and DisplayName. Values are clamped
 * or normalized before storing, and blank optional strings become null while the getters show
 * empty text. When the editor changes the model directly, as during a drag or nudge, Refresh
 * re-notifies every property.
 */
using System.Runtime.CompilerServices;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>印刷定義エディタの 1 要素。値の変更は編集画面を通して元に戻す履歴と再描画に乗る。</summary>
public sealed class PrintElementViewModel(PrintElement model, PrintDefinitionEditorViewModel owner) : ObservableObject
{
    /// <summary>
    /// The element object inside the editor's current Definition.Elements, not a copy.
    /// </summary>
    public PrintElement Model { get; } = model;

    public bool IsLine => Model.Type == PrintElementType.Line;
    public bool IsText => Model.Type == PrintElementType.Text;

    /// <summary>一覧での表示（種類と文言）。</summary>
    public string DisplayName => LocalizationManager.Instance["PdElement_" + Model.Type]
        + (string.IsNullOrWhiteSpace(Model.Text) ? string.Empty : "  " + Model.Text.Replace('\n', ' '));

    public static IReadOnlyList<string> Aligns { get; } = ["Left", "Center", "Right"];

    public double X { get => Model.X; set => Set(() => Model.X = value); }
    public double Y { get => Model.Y; set => Set(() => Model.Y = value); }
    /// <summary>
    /// Negative sizes are stored as 0.
    /// </summary>
    public double Width { get => Model.Width; set => Set(() => Model.Width = Math.Max(0, value)); }
    public double Height { get => Model.Height; set => Set(() => Model.Height = Math.Max(0, value)); }
    public double X2 { get => Model.X2; set => Set(() => Model.X2 = value); }
    public double Y2 { get => Model.Y2; set => Set(() => Model.Y2 = value); }
    public string Text { get => Model.Text ?? string.Empty; set => Set(() => Model.Text = value); }
    /// <summary>
    /// For example, 0 is stored as 1 and 250 as 200.
    /// </summary>
    public double FontSize { get => Model.FontSize; set => Set(() => Model.FontSize = Math.Clamp(value, 1, 200)); }
    public bool Bold { get => Model.Bold; set => Set(() => Model.Bold = value); }
    public string Font { get => Model.Font ?? string.Empty; set => Set(() => Model.Font = string.IsNullOrWhiteSpace(value) ? null : value); }
    public string Color { get => Model.Color; set => Set(() => Model.Color = value ?? string.Empty); }
    public string Fill { get => Model.Fill ?? string.Empty; set => Set(() => Model.Fill = string.IsNullOrWhiteSpace(value) ? null : value); }
    public double Thickness { get => Model.Thickness; set => Set(() => Model.Thickness = Math.Max(0, value)); }
    /// <summary>
    /// An empty alignment falls back to "Left".
    /// </summary>
    public string Align { get => Model.Align; set => Set(() => Model.Align = string.IsNullOrEmpty(value) ? "Left" : value); }
    public string Path { get => Model.Path ?? string.Empty; set => Set(() => Model.Path = string.IsNullOrWhiteSpace(value) ? null : value); }
    public string Condition { get => Model.Condition ?? string.Empty; set => Set(() => Model.Condition = string.IsNullOrWhiteSpace(value) ? null : value); }
    /// <summary>
    /// Row height is at least 0.5.
    /// </summary>
    public double RowHeight { get => Model.RowHeight; set => Set(() => Model.RowHeight = Math.Max(0.5, value)); }
    public bool ShowHeader { get => Model.ShowHeader; set => Set(() => Model.ShowHeader = value); }
    public double HeaderFontSize { get => Model.HeaderFontSize; set => Set(() => Model.HeaderFontSize = Math.Clamp(value, 1, 200)); }
    /// <summary>
    /// The quiet zone is kept between 0 and 10.
    /// </summary>
    public int QuietZone { get => Model.QuietZone; set => Set(() => Model.QuietZone = Math.Clamp(value, 0, 10)); }

    /// <summary>表の列（表の要素だけ）。</summary>
    public List<PrintColumn> Columns => Model.Columns;

    /// <summary>モデルが外から変わったことを表示に伝える（ドラッグ・元に戻す）。</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    private void Set(Action apply, [CallerMemberName] string? name = null)
    {
        owner.Edit(apply);
        OnPropertyChanged(name);
        // DisplayName depends on Text, so it is re-notified after every change.
        OnPropertyChanged(nameof(DisplayName));
    }
}
