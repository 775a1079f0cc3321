/*
 * Converts Maidenhead locators to the centre latitude and longitude of their square, checks
 * locator syntax, and computes great-circle distance and initial bearing between two points.
 * ModeCategory sorts free-form mode tags into CW, PHONE or DIGI.
 */
namespace HamlogEx.Core.Dx;

public static class Maidenhead
{
    public static bool TryToLatLon(string grid, out double lat, out double lon)
    {
        lat = lon = 0;
        if (string.IsNullOrWhiteSpace(grid)) return false;
        var g = grid.Trim().ToUpperInvariant();
        if (g.Length < 4 || g.Length % 2 != 0) return false;
        if (g[0] is < 'A' or > 'R' || g[1] is < 'A' or > 'R'
            || !char.IsDigit(g[2]) || !char.IsDigit(g[3])) return false;

        // For "JN58", J=9 and N=13 give lon = 180-180+10 = 10 and lat = 130-90+8 = 48; adding the
        // half-cell centre then gives 11 and 48.5.
        lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
        lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        double lonCell = 2, latCell = 1;

        if (g.Length >= 6)
        {
            // Subsquare letters run A–X, each a 1/24 step of the square. In "JN58TD", T adds
            // 19*2/24 ≈ 1.583 to the longitude and D adds 3/24 = 0.125 to the latitude.
            if (g[4] is < 'A' or > 'X' || g[5] is < 'A' or > 'X') return false;
            lon += (g[4] - 'A') * (2.0 / 24);
            lat += (g[5] - 'A') * (1.0 / 24);
            lonCell = 2.0 / 24;
            latCell = 1.0 / 24;
        }
        // Centre of the lowest-order square
        lon += lonCell / 2;
        lat += latCell / 2;
        return true;
    }

    /// <summary>
    /// TryToLatLon accepts any even length of four or more and ignores characters after the sixth.
    /// IsValid narrows this to 4 or 6 characters, or 8 when the last two are digits.
    /// </summary>
    public static bool IsValid(string grid) => TryToLatLon(grid, out _, out _)
        && (grid.Trim().Length <= 6 || (grid.Trim().Length == 8 && char.IsDigit(grid.Trim()[6]) && char.IsDigit(grid.Trim()[7])));

    /// <summary>Great-circle distance in kilometres (haversine).</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        double ToRad(double d) => d * Math.PI / 180.0;
        var dLat = ToRad(lat2 - lat1);
        var dLon = ToRad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) *
                Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742 is twice the Earth's mean radius of 6371 km. The atan2 form equals 2·asin(√a).
        return 12742.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>Initial great-circle bearing from point 1 to point 2, degrees.</summary>
    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        double ToRad(double d) => d * Math.PI / 180.0;
        var dLon = ToRad(lon2 - lon1);
        var y = Math.Sin(dLon) * Math.Cos(ToRad(lat2));
        var x = Math.Cos(ToRad(lat1)) * Math.Sin(ToRad(lat2)) -
                Math.Sin(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Cos(dLon);
        // Atan2 returns -180..180 degrees; adding 360 and taking the remainder maps -90 to 270 and
        // leaves 90 at 90.
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360.0) % 360.0;
    }
}

public static class ModeCategory
{
    // Cluster mode tags are not standardised (aliases, typos, vendor
    // variants). Everything is classified so OR filters stay exhaustive:
    // CW, PHONE, or DIGI (the catch-all for every data mode).
    // Callers should compare with these constants to avoid typos.
    public const string Cw = "CW";
    public const string Phone = "PHONE";
    public const string Digital = "DIGI";
    private static readonly HashSet<string> PhoneModes = new(StringComparer.OrdinalIgnoreCase)
        { "SSB", "USB", "LSB", "AM", "FM", "DV", "C4FM", "DSTAR", "D-STAR", "DMR", "FREEDV", "PHONE", "ATV" };

    public static string Of(string? mode)
    {
        // A blank mode gets no category (empty string), so IsDigital is false for it.
        if (string.IsNullOrWhiteSpace(mode)) return string.Empty;
        var m = mode.Trim().ToUpperInvariant();
        if (m == Cw) return Cw;
        // Only the exact tag CW maps to CW. Anything outside the phone set, such as FT8 or RTTY,
        // falls through to DIGI.
        return PhoneModes.Contains(m) ? Phone : Digital;
    }

    public static bool IsDigital(string? mode) => Of(mode) == Digital;
}
