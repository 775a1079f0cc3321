namespace HamlogEx.Core.Models;

/// <summary>Conversion between UTC and Japan Standard Time (JST = UTC+9, no daylight saving).</summary>
public static class JapanTime
{
    /// <summary>
    /// The offset is fixed because JST has no daylight saving. For example, 15:00 UTC becomes 00:00
    /// JST on the next day.
    /// </summary>
    private static readonly TimeSpan Offset = TimeSpan.FromHours(9);

    /// <summary>UTC to the JST wall-clock time (Kind Unspecified).</summary>
    public static DateTime FromUtc(DateTime utc)
        => DateTime.SpecifyKind(utc + Offset, DateTimeKind.Unspecified);

    /// <summary>A JST wall-clock time to UTC.</summary>
    public static DateTime ToUtc(DateTime jst)
        => DateTime.SpecifyKind(jst - Offset, DateTimeKind.Utc);
}
