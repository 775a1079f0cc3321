using System.Text;
using System.Text.RegularExpressions;

namespace HamlogEx.Core.Station;

/// <summary>
/// 送信マクロ展開ユーティリティ。
/// {MyCall} {Call} {Rst} {Exch} {Serial} {Name} を置換し、RST/Exch/Serial
/// には CW の数字カットナンバー化（0→T, 9→N）を適用できる。
/// </summary>
public static partial class KeyerMacros
{
    public static IReadOnlyList<string> Names { get; } =
        ["MyCall", "Call", "Rst", "Exch", "Serial", "Name"];

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Macro();

    /// <summary>
    /// <paramref name="values"/> のキー（大文字小文字無視）に一致する {Name} を置換する。
    /// 一致しない {Name} はそのまま残す。<paramref name="cutNumbers"/> が true の場合、
    /// Rst/Exch/Serial の置換値にカットナンバー変換（0→T, 9→N）を適用する。
    /// </summary>
    public static string Expand(string text,
        IReadOnlyDictionary<string, string> values, bool cutNumbers = false)
        => Macro().Replace(text ?? "", m =>
        {
            var key = m.Groups[1].Value;
            // A linear case-insensitive scan; if keys differ only by case, the first enumerated
            // wins.
            var hit = values.FirstOrDefault(kv =>
                kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // A missed lookup yields a default pair with a null Key, so unknown macros stay
            // verbatim.
            if (hit.Key is null) return m.Value;
            var v = hit.Value ?? "";
            // Rst "599" with cutNumbers becomes "5NN", and Serial "10" becomes "1T".
            return cutNumbers && key.ToUpperInvariant() is "RST" or "EXCH" or "SERIAL"
                ? CutNumbers(v) : v;
        });

    public static string CutNumbers(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text) sb.Append(c switch { '0' => 'T', '9' => 'N', _ => c });
        return sb.ToString();
    }
}
