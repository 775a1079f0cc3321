using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamlogEx.Core.Qsl;

/// <summary>ログリストの用紙。</summary>
public enum LogListPaper { A4, A3, B5, B4, Letter }

/// <summary>ログリストのテキスト書き出しの形式。FixedWidth は列ごとの文字数 (<see cref="LogListColumn.Chars"/>) でそろえる。</summary>
public enum LogListTextFormat { Csv, Tsv, FixedWidth }

/// <summary>ログリストの 1 列。<see cref="Template"/> は {Call} などのプレースホルダを含む文字列。</summary>
public sealed class LogListColumn
{
    public string Header { get; set; } = string.Empty;
    public string Template { get; set; } = string.Empty;
    /// <summary>印刷の列幅 (mm)。0 なら残りの幅を分け合う。</summary>
    public double WidthMm { get; set; }
    /// <summary>固定長テキストの桁数 (全角は 2 桁)。0 なら切り詰めも詰め物もしない。</summary>
    public int Chars { get; set; }
    /// <summary>"Left"、"Center"、"Right"。</summary>
    public string Align { get; set; } = "Left";
    public bool Mono { get; set; }
    public bool Bold { get; set; }

    public LogListColumn Clone() => (LogListColumn)MemberwiseClone();
}

/// <summary>
/// ログリスト (交信一覧の印刷とテキスト書き出し) の定義。<see cref="PrintDefinition"/> と同じく
/// JSON ファイル (*.hxlist.json) に保存する。
/// </summary>
public sealed class LogListDefinition
{
    public string Name { get; set; } = "Untitled";
    /// <summary>表題。{MyCall} などのプレースホルダを使える。</summary>
    public string Title { get; set; } = string.Empty;
    public bool ShowSubtitle { get; set; } = true;
    public LogListPaper Paper { get; set; } = LogListPaper.A4;
    public bool Landscape { get; set; }
    public double MarginMm { get; set; } = 10;
    public string FontFamily { get; set; } = "Yu Gothic UI, Meiryo UI, Segoe UI";
    public double FontSize { get; set; } = 9;
    public bool Zebra { get; set; }
    public bool VerticalLines { get; set; }
    /// <summary>載せる交信の条件式 (<see cref="QslCondition"/>)。null か空ならすべて。</summary>
    public string? Condition { get; set; }
    public LogListTextFormat TextFormat { get; set; } = LogListTextFormat.Csv;
    /// <summary>テキスト書き出しの文字コード: "UTF-8" または "Shift_JIS"。</summary>
    public string TextEncoding { get; set; } = "UTF-8";
    /// <summary>テキスト書き出しの先頭に見出し行を付けるか。</summary>
    public bool TextHeader { get; set; } = true;
    public List<LogListColumn> Columns { get; set; } = [];

    [JsonIgnore]
    public string? FilePath { get; set; }

    /// <summary>用紙の幅と高さ (mm)。横向きなら入れ替える。</summary>
    [JsonIgnore]
    public (double W, double H) PageSizeMm
    {
        get
        {
            var (w, h) = Paper switch
            {
                LogListPaper.A3 => (297.0, 420.0),
                LogListPaper.B5 => (182.0, 257.0),
                LogListPaper.B4 => (257.0, 364.0),
                LogListPaper.Letter => (215.9, 279.4),
                _ => (210.0, 297.0),
            };
            return Landscape ? (h, w) : (w, h);
        }
    }

    public static LogListDefinition Load(string path)
    {
        var def = FromJson(File.ReadAllText(path, System.Text.Encoding.UTF8));
        def.FilePath = path;
        return def;
    }

    public void Save(string path) => FilePath = PrintDefinition.WriteJson(path, ToJson());

    public string ToJson() => JsonSerializer.Serialize(this, PrintDefinition.JsonOptions);

    private static LogListDefinition FromJson(string json)
    {
        var def = JsonSerializer.Deserialize<LogListDefinition>(json, PrintDefinition.JsonOptions)
                  ?? throw new InvalidDataException("Invalid log list definition.");
        def.Columns ??= [];
        def.Columns.RemoveAll(c => c == null);
        if (string.IsNullOrEmpty(def.TextEncoding)) def.TextEncoding = "UTF-8";
        return def;
    }

    public LogListDefinition Clone()
    {
        var copy = FromJson(ToJson());
        copy.FilePath = FilePath;
        return copy;
    }
}
