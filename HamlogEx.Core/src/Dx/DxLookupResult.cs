namespace HamlogEx.Core.Dx;

/// <summary>
/// Result of a DXCC prefix lookup.
/// </summary>
public sealed record DxLookupResult(
    DxEntity Entity,
    string MatchedPrefix,
    string Continent,
    int CqZone,
    int ItuZone,
    double Latitude,
    double Longitude);
