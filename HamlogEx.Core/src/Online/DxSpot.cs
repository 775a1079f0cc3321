using System.Globalization;
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>DX クラスタのスポット 1 件。Band はスポット周波数のバンド名（範囲外なら空）。</summary>
public sealed record DxSpot(DateTime TimeUtc, string Spotter, decimal FrequencyKHz,
                            string DxCall, string Comment, string Band)
{
    /// <summary>
    /// For example, 14025.0 kHz is 14.025 MHz.
    /// </summary>
    public decimal FrequencyMHz => FrequencyKHz / 1000m;
}

/// <summary>"DX de SPOTTER: 14025.0 CALL comment 1234Z" 形式の行とログイン要求を読む。</summary>
public static partial class DxSpotParser
{
    /// <summary>
    /// The colon after the spotter is optional and the frequency is in kHz. rest keeps its leading
    /// space so SpotTime's \s can match a time right after the callsign.
    /// </summary>
    [GeneratedRegex(@"^DX de\s+(?<spotter>[^\s:]+):?\s+(?<freq>\d+(?:\.\d+)?)\s+(?<call>\S+)(?<rest>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex SpotLine();

    /// <summary>
    /// A whitespace character must come before the time, so "1234Z" glued to a word is not taken as
    /// a time.
    /// </summary>
    [GeneratedRegex(@"\s(?<hh>[0-2]\d)(?<mm>[0-5]\d)Z(?:\s|$)")]
    private static partial Regex SpotTime();

    /// <summary>
    /// Anchored at the end, so only a prompt on the last unfinished line counts.
    /// </summary>
    [GeneratedRegex(@"(login|call|callsign)\s*:?\s*>?\s*$|enter your call", RegexOptions.IgnoreCase)]
    private static partial Regex LoginPrompt();

    /// <summary>スポット行でなければ null。時刻は <paramref name="nowUtc"/> の日付の HHMMZ（未来になるなら前日）。</summary>
    public static DxSpot? Parse(string line, DateTime nowUtc)
    {
        var m = SpotLine().Match(line.Trim());
        if (!m.Success
            || !decimal.TryParse(m.Groups["freq"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var khz))
            return null;

        var rest = m.Groups["rest"].Value;
        var time = nowUtc;
        // The last match wins, so a time-like token earlier in the comment does not replace the
        // trailing spot time.
        var t = SpotTime().Matches(rest).LastOrDefault();
        if (t is not null)
        {
            time = nowUtc.Date.AddHours(int.Parse(t.Groups["hh"].Value, CultureInfo.InvariantCulture))
                .AddMinutes(int.Parse(t.Groups["mm"].Value, CultureInfo.InvariantCulture));
            // There are 5 minutes of slack for clock skew. For example, now 00:02 and a spot at
            // 2358Z gives today 23:58, which is later than 00:07, so the time moves to the
            // previous day.
            if (time > nowUtc.AddMinutes(5)) time = time.AddDays(-1);
            // The time is cut from the comment text.
            rest = rest[..t.Index];
        }

        return new DxSpot(DateTime.SpecifyKind(time, DateTimeKind.Utc), m.Groups["spotter"].Value, khz,
            m.Groups["call"].Value.ToUpperInvariant(), rest.Trim(), BandPlan.GetBand(khz / 1000m)?.Name ?? string.Empty);
    }

    /// <summary>改行前の末尾が "login:"・"call:" などのログイン要求か。</summary>
    public static bool IsLoginPrompt(string pending) => LoginPrompt().IsMatch(pending);
}
