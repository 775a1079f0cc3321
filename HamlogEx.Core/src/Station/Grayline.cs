/*
 * Finds where the sun is overhead at a given UTC time, then gives the sun's elevation at any other
 * point from its angular distance to that point. It also samples great-circle paths. Callers pass
 * SubsolarPoint's result straight into SunElevation. Every angle going in or out is in degrees,
 * and Deg converts to and from radians.
 */
namespace HamlogEx.Core.Station;

/// <summary>
/// グレイラインの計算: 太陽直下点と、ある地点での太陽高度。
/// 太陽の位置は NOAA の簡略式による（精度 ±0.1°。グレイラインの
/// 表示にそれ以上の精度は要らない）。
/// </summary>
public static class Grayline
{
    private const double Deg = Math.PI / 180;

    /// <summary>太陽直下点（緯度, 経度）: 太陽が真上にある地上の点。</summary>
    public static (double Lat, double Lon) SubsolarPoint(DateTime utc)
    {
        var t = utc.ToUniversalTime();
        int doy = t.DayOfYear;
        // Fractional hours of UT: for example, 13:30:00 gives 13.5.
        double ut = t.Hour + t.Minute / 60.0 + t.Second / 3600.0;
        // 太陽位置の簡略式 (NOAA): 年の割合の角度、赤緯、
        // 均時差。±0.1°（グレイラインの表示には十分）。
        double g = 2 * Math.PI / (DateTime.IsLeapYear(t.Year) ? 366 : 365) * (doy - 1 + (ut - 12) / 24);
        // g is the fractional year in radians, measured from noon, so Jan 1 at 12:00 gives 0.
        // eqTime comes out in minutes, and decl in radians.
        double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g)
            - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g)
            - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g)
            - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
        // True solar time at Greenwich, in minutes.
        double tst = ut * 60 + eqTime;
        // The sun is overhead where local solar time is noon (720 min), and the sun moves 4
        // minutes per degree. For example, tst = 0 gives lon = 180.
        double lon = -(tst - 720) / 4;
        // Wraps into [-180, 180). For example, 180 gives (720 % 360) - 180 = -180.
        lon = ((lon + 540) % 360) - 180;
        return (decl / Deg, lon);
    }

    /// <summary>
    /// ある地点での太陽高度（度）。指定の (lat,lon) の点と太陽直下点の
    /// 間の角度から求める。&gt;0: 太陽は地平線の上、~0: グレイライン（薄明の
    /// 境界）、&lt;0: 夜。
    /// </summary>
    public static double SunElevation(double lat, double lon, (double Lat, double Lon) subsolar)
    {
        var (sl, sn) = subsolar;
        double cosAngular = Math.Sin(lat * Deg) * Math.Sin(sl * Deg)
                          + Math.Cos(lat * Deg) * Math.Cos(sl * Deg) * Math.Cos((lon - sn) * Deg);
        // Elevation is 90° minus the angular distance, which equals the asin of that distance's
        // cosine. The Clamp stops rounding just outside ±1 from producing NaN.
        return Math.Asin(Math.Clamp(cosAngular, -1, 1)) / Deg;
    }

    /// <summary>大円上に steps+1 個の点を取る。</summary>
    public static List<(double Lat, double Lon)> GreatCircle(double lat1, double lon1, double lat2, double lon2, int steps = 64)
    {
        // 単位ベクトルとその間の角度から、両端の間を等間隔に球面補間する。
        var (x1, y1, z1) = ToVector(lat1, lon1);
        var (x2, y2, z2) = ToVector(lat2, lon2);
        // Clamped for the same reason: Acos of a value just over 1 returns NaN.
        double dot = Math.Clamp(x1 * x2 + y1 * y2 + z1 * z2, -1, 1);
        double omega = Math.Acos(dot);
        var points = new List<(double, double)>();
        for (int i = 0; i <= steps; i++)
        {
            double f = (double)i / steps;
            double a, b;
            // When the endpoints coincide, Sin(omega) is near 0, so plain linear weights replace
            // the slerp weights.
            if (omega < 1e-9) { a = 1 - f; b = f; }
            else { a = Math.Sin((1 - f) * omega) / Math.Sin(omega); b = Math.Sin(f * omega) / Math.Sin(omega); }
            double x = a * x1 + b * x2, y = a * y1 + b * y2, z = a * z1 + b * z2;
            // Converts back to degrees. Atan2 uses only ratios, so it does not matter that the
            // vector is not renormalised.
            points.Add((Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Deg, Math.Atan2(y, x) / Deg));
        }
        return points;
    }

    private static (double X, double Y, double Z) ToVector(double lat, double lon) =>
        (Math.Cos(lat * Deg) * Math.Cos(lon * Deg), Math.Cos(lat * Deg) * Math.Sin(lon * Deg), Math.Sin(lat * Deg));
}
