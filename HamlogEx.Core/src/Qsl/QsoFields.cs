/*
 * Turns a field name into a string value for one contact when a condition is evaluated.
 * Condition-only names are resolved here, and every other name falls through to
 * QslPlaceholders.ValueOf. It also holds the name sets used by the parser for validation and by
 * CompareNode for per-element matching. Booleans come back through Flag as "1" or empty, which the
 * truthy test reads as true and false.
 */
using System.Globalization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>
/// ログの項目名と値（条件式で使う）。
///
/// <para>名前は書式と同じ（大文字小文字は無視）。値は文字列で返し、真偽値は "1"／空文字で表す。</para>
/// </summary>
public static class QsoFields
{
    // ------------------------------------------------------------------
    // フィールド解決。書式の名前（QslPlaceholders）に加えて、条件式だけで使う名前をここで解決する。
    // ------------------------------------------------------------------

    /// <summary>条件式だけで使う名前。</summary>
    public static IReadOnlyList<string> ConditionOnlyNames { get; } =
    [
        "Qsl", "Qsl1", "Qsl2", "Qsl3", "Rcvd", "Sent",
        "Portable", "Dx", "Club", "Manager", "Utc",
        "Power", "Station", "Continent", "Dxcc", "Prefix",
        "State", "Hqsl", "Eqsl", "Lotw", "FreqMHz",
        "Year", "Month", "Hour"
    ];

    /// <summary>値が「, 」区切りの複数値になるフィールド。比較は要素ごとに行う。</summary>
    public static IReadOnlySet<string> MultiValueNames { get; } =
        new HashSet<string>(["UserList"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This set is the union of placeholder and condition-only names, compared case-insensitively,
    /// and IsKnown is backed by it.
    /// </summary>
    private static readonly HashSet<string> Known = new(QslPlaceholders.Names.Concat(ConditionOnlyNames),
                                                        StringComparer.OrdinalIgnoreCase);

    /// <summary>名前は書式と同じ（大文字小文字は無視）。</summary>
    public static bool IsKnown(string name) => Known.Contains(name);

    public static string? Get(string name, Qso q, QslRenderContext ctx)
    {
        var c = CultureInfo.InvariantCulture;
        switch (name.ToUpperInvariant())
        {
            // Utc depends only on the context's zone name, so it is answered even when q is null.
            case "UTC": return ctx.ZoneName.Equals("UTC", StringComparison.OrdinalIgnoreCase) ? "1" : string.Empty;
            // With a null record, every other name, condition-only ones included, goes to ValueOf
            // with null arguments.
            default: if (q == null) return QslPlaceholders.ValueOf(name, null, null, ctx);
                break;
        }
        // The display time is computed once, so Year, Month and Hour all follow the context's
        // zone, not UTC.
        var t = ctx.ToDisplayTime(q.StartUtc);

        // Qsl1 to Qsl3 take single characters from this string; a shorter string gives empty, and
        // so false.
        var qsl = q.Qsl.ToHamlogString();
        // Dxcc 0 maps to empty, so a bare Dxcc is false. Freq falls back to the band's nominal MHz
        // from BandPlan and is empty when the band is unknown.
        return name.ToUpperInvariant() switch
        {
            "QSL" => qsl,
            "QSL1" => qsl.Length > 0 ? qsl[0].ToString() : string.Empty,
            "QSL2" => qsl.Length > 1 ? qsl[1].ToString() : string.Empty,
            "QSL3" => qsl.Length > 2 ? qsl[2].ToString() : string.Empty,

            "RCVD" => Flag(q.Qsl.Received),
            "SENT" => Flag(q.Qsl.Sent),
            "PORTABLE" => Flag(q.Callsign.Contains('/')),
            "DX" => Flag(q.Callsign.Length > 0 && !CallsignHelper.IsJapanese(q.Callsign)),
            "CLUB" => Flag(IsJapaneseClub(q.Callsign)),
            "MANAGER" => Flag(q.Qsl.Via == 'M'),

            "POWER" => q.TxPower,
            "STATION" => q.StationCallsign,
            "CONTINENT" => q.Continent,
            "DXCC" => q.Dxcc == 0 ? string.Empty : q.Dxcc.ToString(c),
            "PREFIX" => q.WpxPrefix,
            "STATE" => q.State,
            "HQSL" => Flag(q.HqslReceived),
            "EQSL" => Flag(q.EqslReceived),
            "LOTW" => Flag(q.LotwReceived),
            "FREQMHZ" => q.FrequencyMHz?.ToString(c) ?? string.Empty,
            "FREQ" => q.FrequencyMHz?.ToString(c) ?? BandPlan.FindByName(q.Band)?.NominalMHz.ToString(c) ?? string.Empty,

            "YEAR" => t.Year.ToString(c),
            "MONTH" => t.Month.ToString(c),
            "HOUR" => t.Hour.ToString(c),

            _ => QslPlaceholders.ValueOf(name, null, q, ctx),
        };
    }

    /// <summary>
    /// 日本の社団局のコールサインか（局番の次の文字が Y または Z）。
    /// </summary>
    public static bool IsJapaneseClub(string? callsign)
    {
        // The check runs on the base callsign returned by CallsignHelper.GetBaseCallsign.
        var cs = CallsignHelper.GetBaseCallsign(callsign);
        if (!CallsignHelper.IsJapanese(cs)) return false;
        var digit = -1;
        // The search starts at index 1, so a leading digit is never taken; for a call made of two
        // letters, a digit, then Y, the digit is index 2 and index 3 is checked.
        for (var i = 1; i < cs.Length; i++) if (char.IsDigit(cs[i])) { digit = i; break; }
        // A call with no digit, or with nothing after it, is not a club.
        return digit > 0 && digit + 1 < cs.Length && cs[digit + 1] is >= 'Y' and <= 'Z';
    }

    /// <summary>真偽値をフィールド値に（真は "1"、偽は空文字）。</summary>
    internal static string Flag(bool b) => b ? "1" : string.Empty;
}
