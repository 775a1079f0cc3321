using System.Globalization;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Dx;

/// <summary>Coordinate used to locate a target station (either side of the contact).</summary>
public readonly record struct GeoPoint(double Latitude, double Longitude, GeoSource Source);

/// <summary>Distance/bearing from the user's QTH (calculated relative to MY Position).</summary>
public readonly record struct GeoVector(double DistanceKm, double BearingDeg, GeoPoint Target)
{
    /// <summary>Compass 8-direction point ("N"/"NE"/…/"NW").</summary>
    public string Compass => GeoLocation.Compass8(BearingDeg);
}

/// <summary>
/// Coordinate resolution.
///
/// Distance and bearing use my position (Lat/Lon or grid) and the target's available coordinates.
/// The target is taken from the area code first, then the grid locator, then the entity's
/// representative point from the cty database.
/// </summary>
public static class GeoLocation
{
    /// <summary>
    /// Target resolution: area code coordinates when available; otherwise the grid locator;
    /// otherwise the entity's representative point.
    /// </summary>
    public static GeoPoint? Resolve(AreaCode? code, string? grid, DxLookupResult? entity)
    {
        // HasLocation implies both coordinates are non-null and in range, so the null-forgiving
        // reads cannot throw.
        if (code is { HasLocation: true })
            return new GeoPoint(code.Latitude!.Value, code.Longitude!.Value, GeoSource.AreaCode);
        // A grid that fails to parse falls through to the entity point rather than ending
        // resolution.
        if (Maidenhead.TryToLatLon(grid, out var glat, out var glon))
            return new GeoPoint(glat, glon, GeoSource.Grid);
        if (entity is not null)
            return new GeoPoint(entity.Latitude, entity.Longitude, GeoSource.Entity);
        return null;
    }

    /// <summary>
    /// QTH (my location) for distance/bearing/online maps. Valid station coordinates (Lat/Lon) take priority; otherwise
    /// the grid locator. Returns null ("my position not set") when neither can be resolved into a valid coordinate.
    /// </summary>
    public static (double Lat, double Lon)? MyPosition(double? lat, double? lon, string? grid)
    {
        // Both values must be present and in range; null or NaN fails the pattern, and the grid is
        // used instead.
        if (lat is >= -90 and <= 90 && lon is >= -180 and <= 180) return (lat.Value, lon.Value);
        return Maidenhead.TryToLatLon(grid, out var a, out var b) ? (a, b) : null;
    }

    /// <summary>If the origin can be resolved, the distance/bearing from the origin to the target (not saved; computed each time).</summary>
    public static GeoVector? Vector((double Lat, double Lon)? me, GeoPoint? target)
    {
        // Without both ends there is no vector, so nothing is computed from a default 0,0.
        if (me is null || target is null) return null;
        var t = target.Value;
        return new GeoVector(Maidenhead.DistanceKm(me.Value.Lat, me.Value.Lon, t.Latitude, t.Longitude),
            Maidenhead.BearingDeg(me.Value.Lat, me.Value.Lon, t.Latitude, t.Longitude), t);
    }

    /// <summary>Converts a bearing (0–360) to the nearest one of 8 compass points ("N"/"NE"/…/"NW").</summary>
    public static string Compass8(double bearing)
    {
        string[] names = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
        // The double modulo normalises negatives, e.g. -22.6 gives 337.4, and 337.4/45 ≈ 7.5
        // rounds to 7 (NW). Math.Round rounds halves to even, so 22.5 gives N and 67.5 gives E.
        // The final % 8 maps 360 back to N.
        var idx = (int)Math.Round((((bearing % 360) + 360) % 360) / 45.0) % 8;
        return names[idx];
    }

    // --- Dependency-free conversion to an online map ---------------------------------------------------
    public static string GoogleMapsUrl(double lat, double lon) =>
        string.Create(CultureInfo.InvariantCulture, $"https://www.google.com/maps/search/?api=1&query={lat:0.######},{lon:0.######}");

    /// <summary>
    /// Trimming first keeps surrounding whitespace out of the escaped query.
    /// </summary>
    public static string GoogleMapsSearchUrl(string text) =>
        "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(text.Trim());

    /// <summary>
    /// Select the map destination that best represents "the target's actual location".
    /// AreaCode/grid are pinpoint coordinates, and Entity is only a representative point ⇒
    /// prefer the entered QTH address over it, then the coordinates.
    /// </summary>
    public static string? MapUrl(GeoPoint? point, string? qth)
    {
        // Entity points are only representative, so any other source is mapped directly.
        if (point is { Source: not GeoSource.Entity } p) return GoogleMapsUrl(p.Latitude, p.Longitude);
        if (!string.IsNullOrWhiteSpace(qth)) return GoogleMapsSearchUrl(qth);
        // Without a QTH, the entity's representative point is still better than no map.
        return point is { } e ? GoogleMapsUrl(e.Latitude, e.Longitude) : null;
    }
}
