using System.Globalization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>
/// Turbo HAMLOG の CSV 形式。1 行 1 交信、項目は Call, Date (yy/MM/dd), Time (HH:mm に J=JST / U=UTC),
/// His, My, Freq, Mode, Code, GL, QSL, Name, QTH, Rmks1, Rmks2 と末尾のフラグ ("0") の 15 個。見出し行は無い。
/// </summary>
public static class HamlogCsvFormat
{
    /// <summary>Rmks2 までの項目数。これより少ない行は読めない。</summary>
    internal const int RequiredFields = 14;

    /// <summary>
    /// The formats are tried in order. Two-digit years follow the invariant Gregorian window, so 24
    /// means 2024 and 50 means 1950.
    /// </summary>
    private static readonly string[] DateFormats =
        ["yy/MM/dd", "yy/M/d", "yyyy/MM/dd", "yyyy/M/d", "yyyyMMdd", "yyyy-MM-dd"];

    /// <summary>
    /// "h" allows "9:05", and "hhmm" reads "0930" as 09:30.
    /// </summary>
    private static readonly string[] TimeFormats = [@"h\:mm", @"hh\:mm", "hhmm", @"h\:mm\:ss", @"hh\:mm\:ss"];

    /// <summary>HAMLOG の日付 (yy/MM/dd) と入力欄の yyyy/MM/dd などを読む。</summary>
    public static bool TryParseDate(string? text, out DateTime date)
        => DateTime.TryParseExact(text?.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// 時刻 (HH:mm、HHmm、HH:mm:ss) を読む。末尾の J は JST、U は UTC を表し、
    /// 付いていなければ <paramref name="zone"/> は Local (このパソコンの時刻帯) になる。
    /// </summary>
    public static bool TryParseTime(string? text, out TimeSpan time, out TimeZoneMode zone)
    {
        var t = (text ?? string.Empty).Trim();
        zone = TimeZoneMode.Local;
        if (t.EndsWith('J') || t.EndsWith('j')) zone = TimeZoneMode.Jst;
        else if (t.EndsWith('U') || t.EndsWith('u')) zone = TimeZoneMode.Utc;
        // The suffix is removed before parsing, so "12:34J" reads as 12:34 JST.
        if (zone != TimeZoneMode.Local) t = t[..^1].TrimEnd();
        return TimeSpan.TryParseExact(t, TimeFormats, CultureInfo.InvariantCulture, out time);
    }

    /// <summary>QSO 1 件を CSV の項目にする。日時は <paramref name="zone"/> の時刻で書く。</summary>
    internal static string[] ToFields(Qso q, TimeZoneMode zone)
    {
        // For Local, J or U is written only when the local offset at that instant is exactly +9 or
        // 0. Any other offset is written bare and read back as Local.
        var (time, suffix) = zone switch
        {
            TimeZoneMode.Jst => (JapanTime.FromUtc(q.StartUtc), "J"),
            TimeZoneMode.Utc => (q.StartUtc, "U"),
            _ => (TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(q.StartUtc, DateTimeKind.Utc), TimeZoneInfo.Local),
                TimeZoneInfo.Local.GetUtcOffset(q.StartUtc).TotalHours switch { 9 => "J", 0 => "U", _ => string.Empty }),
        };
        var inv = CultureInfo.InvariantCulture;
        // Seconds are dropped, trailing spaces of the QSL string are trimmed, and the last field
        // is always "0".
        return
        [
            q.Callsign, time.ToString("yy/MM/dd", inv), time.ToString("HH:mm", inv) + suffix,
            q.RstSent, q.RstReceived, BandPlan.ToHamlogFrequency(q.FrequencyMHz, q.Band), q.Mode,
            q.Code, q.GridLocator, q.Qsl.ToHamlogString().TrimEnd(), q.Name, q.Qth, q.Remarks1, q.Remarks2, "0",
        ];
    }

    /// <summary>CSV の項目から QSO を作る。読めない項目があれば理由を返して null。</summary>
    internal static Qso? ToQso(IReadOnlyList<string> f, out string? error)
    {
        error = null;
        // Fields beyond the fourteenth are ignored.
        if (f.Count < RequiredFields)
        {
            error = $"Too few fields ({f.Count}); HAMLOG CSV needs {RequiredFields}.";
            return null;
        }
        var call = f[0].Trim();
        if (call.Length == 0) { error = "Call is empty."; return null; }
        if (!TryParseDate(f[1], out var date)) { error = "Invalid date: " + f[1]; return null; }
        if (!TryParseTime(f[2], out var time, out var zone)) { error = "Invalid time: " + f[2]; return null; }
        var local = date + time;
        DateTime utc;
        try
        {
            // ConvertTimeToUtc throws ArgumentException for a local time skipped by a
            // daylight-saving change. That case is reported as an invalid time.
            utc = zone switch
            {
                TimeZoneMode.Jst => JapanTime.ToUtc(local),
                TimeZoneMode.Utc => DateTime.SpecifyKind(local, DateTimeKind.Utc),
                _ => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local),
            };
        }
        catch (ArgumentException)
        {
            error = "Invalid time: " + f[1] + " " + f[2];
            return null;
        }

        var q = new Qso
        {
            Callsign = call.ToUpperInvariant(),
            StartUtc = utc,
            RstSent = f[3].Trim(),
            RstReceived = f[4].Trim(),
            Mode = f[6],
            Code = f[7].Trim(),
            GridLocator = f[8].Trim(),
            Qsl = QslInfo.FromHamlogString(f[9]),
            Name = f[10].Trim(),
            Qth = f[11].Trim(),
            Remarks1 = f[12].Trim(),
            Remarks2 = f[13].Trim(),
        };
        // An unreadable frequency leaves band and frequency at their defaults instead of rejecting
        // the row.
        if (BandPlan.TryParseHamlogFrequency(f[5], out var mhz, out var band))
        {
            q.Band = band?.Name ?? string.Empty;
            q.FrequencyMHz = mhz;
        }
        return q;
    }
}
