namespace HamlogEx.Core.Models;

/// <summary>日本標準時 (JST = UTC+9、夏時間なし) と UTC の換算。</summary>
public static class JapanTime
{
    private static readonly TimeSpan Offset = TimeSpan.FromHours(9);

    /// <summary>UTC を JST の壁時計の時刻にする（Kind は Unspecified）。</summary>
    public static DateTime FromUtc(DateTime utc)
        => DateTime.SpecifyKind(utc + Offset, DateTimeKind.Unspecified);

    /// <summary>JST の壁時計の時刻を UTC にする。</summary>
    public static DateTime ToUtc(DateTime jst)
        => DateTime.SpecifyKind(jst - Offset, DateTimeKind.Utc);
}
