/*
 * Page layout templates for the print definition editor: page size, a columns-by-rows grid of
 * cells, cell size and an optional offset, all in millimetres, each with a key for its localized
 * label.
 */
using HamlogEx.App.Localization;

namespace HamlogEx.App.ViewModels;

/// <summary>印刷定義エディタのページ形式の雛形（用紙・面付け・1 面の大きさ、mm）。</summary>
public sealed record PagePreset(string NameKey, double PageWidthMm, double PageHeightMm, int Columns, int Rows,
    double CellWidthMm, double CellHeightMm, double OffsetXMm = 0, double OffsetYMm = 0)
{
    /// <summary>
    /// Looked up on every read, so the label follows the current language.
    /// </summary>
    public string Label => LocalizationManager.Instance[NameKey];

    public static IReadOnlyList<PagePreset> All { get; } =
    [
        new("PdPreset_Postcard", 100, 148, 1, 1, 0, 0),
        new("PdPreset_PostcardLandscape", 148, 100, 1, 1, 0, 0),
        new("PdPreset_A4Label12", 210, 297, 2, 6, 86.4, 42.3, 18.6, 21.5),
        new("PdPreset_A4Label24", 210, 297, 3, 8, 70, 37.125),
    ];
}
