namespace HamlogEx.Core.Dx;

/// <summary>
/// DXCC entity metadata loaded from a Country Files CSV source such as
/// cty.csv or WAE_CTY.CSV.
/// </summary>
/// <remarks>
/// Fields follow the Country Files CSV semantics used by HamlogEx:
/// <list type="bullet">
/// <item><description><paramref name="CqZone"/> is the CQ zone.</description></item>
/// <item><description><paramref name="ItuZone"/> is the ITU zone.</description></item>
/// <item><description><paramref name="Latitude"/> and <paramref name="Longitude"/> are in degrees.</description></item>
/// <item><description><paramref name="UtcOffset"/> is the local timezone offset relative to UTC in hours.</description></item>
/// <item><description><paramref name="IsWaeOnly"/> identifies WAE-only entities loaded from the WAE variant.</description></item>
/// </list>
/// </remarks>
public sealed record DxEntity(
    string Name,
    string PrimaryPrefix,
    int Dxcc,
    string Continent,
    int CqZone,
    int ItuZone,
    double Latitude,
    double Longitude,
    double UtcOffset,
    bool IsWaeOnly)
{
    /// <summary>
    /// Gets the lookup key used by <see cref="CtyDatabase"/>.
    /// </summary>
    /// <remarks>
    /// WAE-only entities are stored with a leading <c>*</c>.
    /// </remarks>
    public string Key => IsWaeOnly ? "*" + PrimaryPrefix : PrimaryPrefix;

    /// <inheritdoc />
    public override string ToString() => $"{PrimaryPrefix} {Name}";
}
