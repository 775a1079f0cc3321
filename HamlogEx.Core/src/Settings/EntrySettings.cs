using System.Text.Json.Serialization;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Core.Settings;

/// <summary>モード別 RST の 1 行。</summary>
public sealed class ModeRstEntry
{
    /// <summary>モードのリスト (例: "CW,RTTY")。</summary>
    public string Modes { get; set; } = string.Empty;
    public string Rst { get; set; } = string.Empty;

    /// <summary>
    /// The new instance shares no reference with the original, so edits to the copy leave this row
    /// unchanged.
    /// </summary>
    public ModeRstEntry Clone() => new() { Modes = Modes, Rst = Rst };
}

/// <summary>既定値から変えたキー割り当て 1 件。</summary>
public sealed class KeyAssignment
{
    /// <summary>コマンド ID。</summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>キーの組み合わせ (例: "Ctrl+F1")。空欄は割り当てなし。</summary>
    public string Gesture { get; set; } = string.Empty;
}

/// <summary>外部アプリ 1 件。Name が "-" の行はメニューの区切り線。</summary>
public sealed class ExternalApp
{
    public string Name { get; set; } = string.Empty;

    /// <summary>プログラムのパスまたは URL。</summary>
    public string Path { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;

    /// <summary>
    /// This is computed from Name and is not written to settings.json.
    /// </summary>
    [JsonIgnore]
    public bool IsSeparator => Name == "-";
}

/// <summary>入力欄 1 つの配置。</summary>
public sealed class EntryField
{
    /// <summary>入力欄の識別名 (QsoEntryViewModel のプロパティ名)。</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>段 (1〜4)。</summary>
    public int Row { get; set; } = 1;

    /// <summary>段の中での並び順。</summary>
    public int Order { get; set; }
    public double Width { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>入力欄の配置。</summary>
public static class EntryFieldLayout
{
    /// <summary>既定の配置。</summary>
    public static List<EntryField> CreateDefault()
    {
        (string Key, double Width, bool Visible)[][] rows =
        [
            [("Callsign", 100, true), ("DateText", 90, true), ("TimeText", 60, true), ("RstSent", 50, true), ("RstReceived", 50, true),
             ("FrequencyText", 80, true), ("Mode", 60, true), ("Code", 70, true), ("GridLocator", 60, true), ("QslVia", 40, true)],
            [("Name", 120, true), ("Qth", 200, true), ("State", 50, true), ("TxPower", 50, true), ("StationCallsign", 90, true)],
            [("Remarks1", 300, true), ("Remarks2", 300, true)],
            [("ContestSent", 90, true), ("ContestReceived", 90, true), ("PotaRef", 80, false), ("SotaRef", 80, false),
             ("WwffRef", 80, false), ("Iota", 60, false), ("MyPotaRef", 80, false)]
        ];
        // Row is 1-based from the array index, and Order is 0-based within each row. "Name" gives
        // Row 2, Order 0.
        return [.. rows.SelectMany((fields, row) => fields.Select((f, order) =>
            new EntryField { Key = f.Key, Row = row + 1, Order = order, Width = f.Width, Visible = f.Visible }))];
    }

    /// <summary>
    /// 保存した配置を使える形にする。null か空なら既定の配置。
    /// 知らない欄と重複は除き、保存後に増えた欄は既定の配置で加える。段・並び順に並べる。
    /// </summary>
    public static IEnumerable<EntryField> Effective(IReadOnlyList<EntryField>? saved)
    {
        var defaults = CreateDefault();
        if (saved is null || saved.Count == 0)
        {
            return defaults;
        }
        // The default layout also defines which keys exist, so removed or misspelled keys are
        // dropped.
        var known = defaults.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // When a key is saved more than once, the first entry wins.
        var used = saved.Where(f => known.Contains(f.Key)).DistinctBy(f => f.Key).ToList();
        var usedKeys = used.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // Added fields keep their default Row and Order and may tie with saved ones. The sort is
        // stable, so saved fields stay ahead on a tie.
        return used.Concat(defaults.Where(d => !usedKeys.Contains(d.Key)))
            .OrderBy(f => f.Row).ThenBy(f => f.Order).ToList();
    }
}

/// <summary>入力欄の既定値。</summary>
public static class EntryDefaults
{
    /// <summary>既定のモード別 RST。</summary>
    public static List<ModeRstEntry> CreateDefaultModeRst() =>
    [
        new() { Modes = "CW,RTTY,PSK31", Rst = "599" },
        new() { Modes = "FT8,FT4,JT65,JT9,Q65,MSK144,FST4", Rst = "-10" },
        new() { Modes = "SSB,AM,FM", Rst = "59" }
    ];

    /// <summary>モードに応じた RST。モード別 RST を使わないか、当てはまる行がなければ DefaultRst。</summary>
    public static string RstFor(AppSettings settings, string mode)
    {
        if (settings.UseModeRst && !string.IsNullOrWhiteSpace(mode))
        {
            var key = mode.Trim();
            // Rows with an empty RST are skipped. The mode is trimmed and matched without regard
            // to case.
            var entry = settings.ModeRst.FirstOrDefault(e => e.Rst.Length > 0
                && RigAntEntry.Split(e.Modes).Contains(key, StringComparer.OrdinalIgnoreCase));
            if (entry is not null)
            {
                return entry.Rst;
            }
        }
        return settings.DefaultRst;
    }
}
