using System.Text;

namespace HamlogEx.Core.IO;

/// <summary>RFC 4180 の CSV 1 行の読み書き。</summary>
public static class CsvParser
{
    /// <summary>1 行をフィールドに分ける。"" で囲んだフィールドの中のカンマと "" (引用符) を扱う。</summary>
    public static List<string> ParseLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        // A quote toggles quoting anywhere in a field, and "" inside quotes yields one quote. For
        // example, a"b,c"d is the single field ab,cd.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') sb.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') sb.Append(line[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',')
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }
        // The last field is always added, so "" gives one empty field and "a," gives two.
        fields.Add(sb.ToString());
        return fields;
    }

    /// <summary>フィールドを 1 行にする。<paramref name="quoteAll"/> が false なら必要なフィールドだけ "" で囲む。</summary>
    public static string FormatLine(IEnumerable<string> fields, bool quoteAll)
        => string.Join(',', fields.Select(f => Quote(f ?? string.Empty, quoteAll)));

    /// <summary>表計算ソフト向けの 1 行。すべてのフィールドを "" で囲む。</summary>
    public static string FormatLineForSpreadsheet(IEnumerable<string> fields) => FormatLine(fields, true);

    /// <summary>
    /// Fields with a comma, quote, CR/LF or an edge space are quoted with their quotes doubled. For
    /// example, say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Quote(string f, bool always)
        => always || f.AsSpan().IndexOfAny(",\"\r\n") >= 0 || f.StartsWith(' ') || f.EndsWith(' ')
            ? "\"" + f.Replace("\"", "\"\"") + "\""
            : f;
}
