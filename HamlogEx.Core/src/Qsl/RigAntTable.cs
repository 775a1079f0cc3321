/*
 * Loads, saves and looks up the station equipment table. ParseText turns CSV lines into rows in
 * file order, and ToCsv writes them back in the same nine-column order. Resolve picks the row for
 * a QSO in this order: a "Rig#n" row number in the remarks, then a "Rig=abbrev" match on Etc
 * narrowed by band and mode, then a blank-Etc row matching band and mode, and finally any matching
 * row. Row numbers are list positions, so the list order must follow the file.
 */
using System.Text.RegularExpressions;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>HAMLOG の「機器装備情報」(EQ_RigAnt.csv)。私設略号(Etc)で機器を一元管理する辞書。</summary>
public sealed class RigAntEntry
{
    /// <summary>バンドのリスト(例: "50MHz,144MHz"。空ならすべて) ― 略号の重複解決に使う。</summary>
    public string Bands { get; set; } = string.Empty;

    /// <summary>モードのリスト(例: "FT8,JT65"。空ならすべて) ― 略号の重複解決に使う。</summary>
    public string Modes { get; set; } = string.Empty;

    public string Rig { get; set; } = string.Empty;
    public string Power { get; set; } = string.Empty;
    public string Antenna { get; set; } = string.Empty;
    public string Height { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// 略号。交信記録の Remarks1 / 2 に「Rig=略号」で書く(例: "Rig=FTdx101")と、この行に解決する。
    /// 同じ略号が複数行にある場合は、バンド・モードが合う最初の行(無ければ最初の行)を使う。
    /// </summary>
    public string Etc { get; set; } = string.Empty;

    public RigAntEntry Clone() => (RigAntEntry)MemberwiseClone();

    /// <summary>この行の交信区分がバンド・モードの条件に合うか(空欄はすべて対象)。</summary>
    public bool Matches(string band, string mode)
        => MatchList(Bands, band, BandEquals)
        && MatchList(Modes, mode, (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase));

    private static bool MatchList(string list, string value, Func<string, string, bool> eq)
    {
        // An empty list accepts any value, even a blank one. A non-empty list rejects a blank
        // value.
        var items = Split(list);
        if (items.Count == 0)
            return true;
        return !string.IsNullOrWhiteSpace(value) && items.Any(i => eq(i, value.Trim()));
    }

    internal static List<string> Split(string list)
        => (list ?? string.Empty).Split(new[] { ',', '|', ';', ' ', '、' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>バンド指定を周波数として解釈し、そのバンド名と比べる("50MHz" も "50" も同じバンドになる)。</summary>
    private static bool BandEquals(string pattern, string band)
    {
        if (string.Equals(pattern, band, StringComparison.OrdinalIgnoreCase))
            return true;
        // 末尾の単位文字を外してから周波数として解釈し直す。
        string p = pattern.Trim();
        // "50MHz" becomes "50" and "144M" becomes "144". A pattern ending in "cm", or one the band
        // plan already knows by name, keeps its M.
        if (p.EndsWith("MHZ", StringComparison.OrdinalIgnoreCase))
            p = p[..^3];
        else if (p.EndsWith("M", StringComparison.Ordinal) && char.IsDigit(p[0])
                 && !p.EndsWith("cm", StringComparison.OrdinalIgnoreCase)
                 && BandPlan.FindByName(p) is null)
            p = p[..^1];
        // The stripped text must then parse to a band whose name equals the QSO's band, ignoring
        // case.
        return BandPlan.TryParseHamlogFrequency(p, out _, out Band? parsed) && parsed is not null
            && string.Equals(parsed.Name, band, StringComparison.OrdinalIgnoreCase);
    }
}

public static partial class RigAntTable
{
    // 番号と私設略号の2つの入口。Remarks に「Rig#番号」(表の行番号)か「Rig=略号」(Etc 列)を書く。
    // どちらも書かない場合はバンド・モードに合う行に落ちる。
    // 番号は十進整数(1〜4桁)だけを受理する。
    [GeneratedRegex(@"Rig\s*#\s*(?<n>\d{1,4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ByNumber();

    [GeneratedRegex(@"Rig\s*=\s*(?<etc>[^\s,;、]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ByEtc();

    /// <summary>その交信の装備情報を解決する(無ければ null)。</summary>
    public static RigAntEntry? Resolve(IReadOnlyList<RigAntEntry> entries, Qso qso)
    {
        if (entries is null || entries.Count == 0 || qso is null)
            return null;
        // Both remark fields are searched as one string, and the first match of each pattern wins.
        string rem = qso.Remarks1 + " " + qso.Remarks2;

        // #n … 表の n 行目。存在しない番号は無視して次の手段に進む。
        var byNumber = ByNumber().Match(rem);
        // NumberStyles.None accepts digits only. Rig#2 returns entries[1], while an out-of-range
        // number such as Rig#5 in a three-row table falls through to the Etc step.
        if (byNumber.Success
            && int.TryParse(byNumber.Groups["n"].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= entries.Count)
            return entries[n - 1];

        var byEtc = ByEtc().Match(rem);
        if (byEtc.Success)
        {
            string etc = byEtc.Groups["etc"].Value;
            var candidates = entries.Where(x => string.Equals(x.Etc.Trim(), etc, StringComparison.OrdinalIgnoreCase)).ToList();
            // The first row with this abbreviation that matches band and mode is preferred;
            // otherwise the first row with this abbreviation is used, so any Etc hit returns here.
            RigAntEntry? specific = candidates.FirstOrDefault(x => x.Matches(qso.Band, qso.Mode)) ?? candidates.FirstOrDefault();
            if (specific is not null)
                return specific;
        }

        // 指示がなければ、バンド・モードに合う空欄(汎用)行
        return entries.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Etc) && x.Matches(qso.Band, qso.Mode))
            ?? entries.FirstOrDefault(x => x.Matches(qso.Band, qso.Mode));
    }

    /// <summary>EQ_RigAnt.csv の中身を解釈する。</summary>
    public static List<RigAntEntry> ParseText(string text)
    {
        var list = new List<RigAntEntry>();
        foreach (var raw0 in text.Split('\n'))
        {
            string t = raw0.Trim().TrimEnd('\r');
            if (t.Length == 0 || t.StartsWith(';') || t.StartsWith('#') || t.StartsWith('['))
                continue;
            // Key=CSV 形式(=よりカンマが前にある時は通常の CSV として扱う)
            int eq = t.IndexOf('=');
            // A leading "Key=" is removed only when no comma comes before '=', so CSV whose fields
            // contain '=' is read unchanged.
            if (eq > 0 && !t[..eq].Contains(','))
                t = t[(eq + 1)..];
            var f = CsvParser.ParseLine(t);
            // Columns are band, rig, power, antenna, height, remarks, location, Etc and modes;
            // missing trailing columns become empty.
            if (f.Count < 2 || f.All(string.IsNullOrWhiteSpace))
                continue;
            string Col(int i) => i < f.Count ? f[i].Trim() : string.Empty;
            list.Add(new RigAntEntry
            {
                Bands = Col(0),
                Rig = Col(1),
                Power = Col(2),
                Antenna = Col(3),
                Height = Col(4),
                Remarks = Col(5),
                Location = Col(6),
                Etc = Col(7),
                Modes = Col(8),
            });
        }
        return list;
    }

    /// <summary>保存用(末尾に CRLF)。</summary>
    public static string ToCsv(IEnumerable<RigAntEntry> entries)
    {
        // A CRLF follows the last row too, and no entries give just "\r\n".
        return string.Join("\r\n", entries.Select(e =>
            CsvParser.FormatLine([e.Bands, e.Rig, e.Power, e.Antenna, e.Height, e.Remarks, e.Location, e.Etc, e.Modes], false))) + "\r\n";
    }
}
