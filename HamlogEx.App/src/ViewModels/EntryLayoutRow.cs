using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面の入力欄の配置 1 行（段・並び順・幅・表示）。</summary>
public sealed class EntryLayoutRow
{
    public EntryLayoutRow(EntryField field)
    {
        Key = field.Key;
        Row = field.Row;
        Order = field.Order;
        Width = field.Width;
        Visible = field.Visible;
    }

    /// <summary>入力欄の識別名。</summary>
    public string Key { get; }

    /// <summary>段（1〜4）。</summary>
    public int Row { get; set; }

    public int Order { get; set; }

    public double Width { get; set; }

    public bool Visible { get; set; }

    /// <summary>
    /// Row is clamped to 1..4 and a negative width becomes 0 (Row 6 → 4, Width -10 → 0). Order
    /// passes through unchanged.
    /// </summary>
    public EntryField Build() => new()
    {
        Key = Key,
        Row = Math.Clamp(Row, 1, 4),
        Order = Order,
        Width = Math.Max(0, Width),
        Visible = Visible,
    };
}
