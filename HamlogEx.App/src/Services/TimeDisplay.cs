using System.Globalization;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.Services;

/// <summary>画面に出す日時の基準 (JST / UTC / ローカル時刻) と、その変換・書式。</summary>
public static class TimeDisplay
{
    public static TimeDisplayMode Mode { get; set; } = TimeDisplayMode.Jst;

    /// <summary>基準の名前 (時計・印刷の見出し用)。</summary>
    public static string ZoneName => Mode switch
    {
        TimeDisplayMode.Utc => "UTC",
        TimeDisplayMode.Local => "LT",
        _ => "JST"
    };

    /// <summary>UTC を表示用の時刻にする。</summary>
    public static DateTime ToDisplay(DateTime utc)
    {
        utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return Mode switch
        {
            TimeDisplayMode.Utc => utc,
            TimeDisplayMode.Local => DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified),
            _ => JapanTime.FromUtc(utc)
        };
    }

    /// <summary>表示用の時刻を UTC に戻す。</summary>
    public static DateTime ToUtc(DateTime display) => Mode switch
    {
        TimeDisplayMode.Utc => DateTime.SpecifyKind(display, DateTimeKind.Utc),
        TimeDisplayMode.Local => DateTime.SpecifyKind(display, DateTimeKind.Local).ToUniversalTime(),
        _ => JapanTime.ToUtc(display)
    };

    public static string FormatDate(DateTime utc) => ToDisplay(utc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

    public static string FormatTime(DateTime utc) => ToDisplay(utc).ToString("HH:mm", CultureInfo.InvariantCulture);
}
