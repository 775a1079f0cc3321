using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>ログリストの定義から表の行 (セルの文字列) とテキスト書き出しを作る。</summary>
public static class LogListBuilder
{
    /// <summary>列のテンプレートに差し込めるフィールド名 ({名前} で使う)。</summary>
    public static IReadOnlyList<string> FieldNames => QslPlaceholders.Names;

    /// <summary>条件に合う交信ごとに、列のテンプレートを解決した行を作る。条件式が不正なら <see cref="FormatException"/>。</summary>
    public static IReadOnlyList<string[]> BuildRows(LogListDefinition def, IReadOnlyList<Qso> qsos, QslRenderContext ctx)
    {
        var condition = QslCondition.Parse(def.Condition ?? string.Empty);
        return qsos
            .Where(q => condition is null || condition.Evaluate(q, ctx))
            .Select(q => def.Columns.Select(c => QslPlaceholders.Resolve(c.Template, q, ctx)).ToArray())
            .ToList();
    }

    /// <summary>表題のプレースホルダ ({MyCall} など) を解決する。表題が空なら null。</summary>
    public static string? ResolveTitle(LogListDefinition def, QslRenderContext ctx)
        => string.IsNullOrWhiteSpace(def.Title) ? null : QslPlaceholders.Resolve(def.Title, new Qso(), ctx);

    /// <summary>定義の形式 (CSV、TSV、固定長) で行をテキストにする。見出し行は <see cref="LogListDefinition.TextHeader"/> のとき付ける。</summary>
    public static string ToText(LogListDefinition def, IReadOnlyList<string[]> rows)
    {
        var sb = new StringBuilder();
        var lines = def.TextHeader ? rows.Prepend([.. def.Columns.Select(c => c.Header)]) : rows;
        foreach (var row in lines)
        {
            sb.Append(def.TextFormat switch
            {
                LogListTextFormat.Csv => CsvParser.FormatLine(row, false),
                LogListTextFormat.Tsv => string.Join('\t', row.Select(f => f.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))),
                _ => string.Join(' ', row.Select((f, i) => i < def.Columns.Count ? Fit(f, def.Columns[i]) : f)).TrimEnd(),
            });
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>テキスト書き出しの文字コード。Shift_JIS 以外は UTF-8 (BOM 付き、表計算ソフトで文字化けしない)。</summary>
    public static Encoding GetEncoding(LogListDefinition def)
        => def.TextEncoding.Replace("-", "").Replace("_", "").Equals("ShiftJIS", StringComparison.OrdinalIgnoreCase)
            ? TextEncodingDetector.ShiftJis
            : new UTF8Encoding(true);

    /// <summary>全角を 2 桁と数えて <see cref="LogListColumn.Chars"/> 桁に切り詰め、揃えに従って空白で埋める。</summary>
    private static string Fit(string text, LogListColumn column)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ');
        if (column.Chars <= 0) return text;
        var sb = new StringBuilder();
        int width = 0;
        foreach (var c in text)
        {
            int w = Width(c);
            if (width + w > column.Chars) break;
            sb.Append(c);
            width += w;
        }
        int pad = column.Chars - width;
        return column.Align switch
        {
            "Right" => new string(' ', pad) + sb,
            "Center" => new string(' ', pad / 2) + sb + new string(' ', pad - pad / 2),
            _ => sb + new string(' ', pad),
        };
    }

    /// <summary>Shift_JIS での桁数: ASCII と半角カナは 1、それ以外は 2。</summary>
    private static int Width(char c) => c < 0x80 || c is >= '\uFF61' and <= '\uFF9F' ? 1 : 2;
}
