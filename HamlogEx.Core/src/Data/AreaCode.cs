namespace HamlogEx.Core.Data;

/// <summary>
/// One row in the area code table.
/// </summary>
public sealed record AreaCode(
    string Code,
    string Name,
    string Kind,
    double? Latitude = null,
    double? Longitude = null,
    string? Deleted = null)
{
    /// <summary>Whether this entry has coordinates used as the distance/bearing target.</summary>
    public bool HasLocation => Latitude is >= -90 and <= 90 && Longitude is >= -180 and <= 180;

    /// <summary>
    /// Any non-blank text in Deleted marks the row deleted; its content is not interpreted.
    /// </summary>
    public bool IsDeleted => !string.IsNullOrWhiteSpace(Deleted);
}
