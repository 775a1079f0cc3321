/*
 * Lazily loads land outlines from an embedded text resource and turns each text line into one
 * lat/lon polygon. The parsed result is cached for later reads.
 */
using System.Globalization;
using System.Reflection;

namespace HamlogEx.Core.Station;

/// <summary>
/// 世界地図の陸地の外周ポリゴン。埋め込みリソースから読む（ネットワーク不要）。1:110m の "land" データ。
/// </summary>
public static class WorldMap
{
    private static IReadOnlyList<(double Lat, double Lon)[]>? _land;
    /// <summary>
    /// Load runs on the first read, and every later read reuses that list.
    /// </summary>
    public static IReadOnlyList<(double Lat, double Lon)[]> Land => _land ??= Load();

    private static IReadOnlyList<(double Lat, double Lon)[]> Load()
    {
        using var s = typeof(WorldMap).Assembly
            .GetManifestResourceStream("HamlogEx.Core.Data.land-110m.txt");
        // A missing resource yields an empty map instead of an exception.
        if (s == null) return Array.Empty<(double, double)[]>();
        using var r = new StreamReader(s);
        return Parse(r.ReadToEnd());
    }

    public static List<(double Lat, double Lon)[]> Parse(string text)
    {
        var shells = new List<(double Lat, double Lon)[]>();
        foreach (var line in text.Split('\n'))
        {
            // Blank lines and lines starting with '#' are skipped.
            if (line.Length == 0 || line[0] == '#') continue;
            var pts = new List<(double Lat, double Lon)>();
            foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int comma = tok.IndexOf(',');
                // Each token is "lat,lon". A token with no comma, or with the comma first, is
                // ignored. NumberStyles.Float accepts trailing whitespace, so a CR left by CRLF
                // line ends still parses.
                if (comma <= 0) continue;
                if (double.TryParse(tok.AsSpan(0, comma), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(tok.AsSpan(comma + 1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double lon))
                    pts.Add((lat, lon));
            }
            // Lines with fewer than 3 points cannot form a polygon, so they are dropped.
            if (pts.Count >= 3) shells.Add(pts.ToArray());
        }
        return shells;
    }
}
