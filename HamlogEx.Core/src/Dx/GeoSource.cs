namespace HamlogEx.Core.Dx;

/// <summary>Where a resolved position came from.</summary>
public enum GeoSource
{
    AreaCode,
    Grid,
    Entity
}
