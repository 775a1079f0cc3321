namespace HamlogEx.Core.Awards;

/// <summary>How award columns group modes: by category (CW/PHONE/DIGI) or by the raw mode.</summary>
public enum AwardModeGrouping
{
    /// <summary>
    /// This is the default in AwardOptions. Mode gives one column per mode actually logged.
    /// </summary>
    Category,
    Mode
}
