/*
 * Converts between decimal MHz frequencies and amateur bands, including the text tokens Hamlog
 * uses for frequencies. GetBand and FindByName search the static Bands table in order and return
 * the first match. TryParseHamlogFrequency turns text into MHz and a band, and ToHamlogFrequency
 * goes the other way. Both lean on the table's range, nominal frequency and token for each band.
 */
using System.Globalization;

namespace HamlogEx.Core.Models;

/// <summary>
/// Amateur band definitions. Frequencies are stored in MHz with the band range,
/// plus the band token Hamlog uses. English names are the canonical form for HamlogEx.
/// </summary>
public static class BandPlan
{
    /// <summary>
    /// Scans Bands in table order, so a frequency covered by two ranges would resolve to the
    /// earlier entry.
    /// </summary>
    public static Band? GetBand(decimal mhz) => Bands.FirstOrDefault(b => b.Contains(mhz));

    /// <summary>
    /// Input is trimmed before the case-insensitive comparison, so " 20M " finds the "20m" band.
    /// </summary>
    public static Band? FindByName(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Bands.FirstOrDefault(b => string.Equals(b.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Parses a frequency value as plain MHz, optionally with a "G", "MHz" or "kHz"
    /// suffix, and reports the band it implies. When the value lies outside every
    /// band range, a band whose nominal frequency or Hamlog token matches is used.
    /// </summary>
    public static bool TryParseHamlogFrequency(string? text, out decimal mhz, out Band? band)
    {
        // The out parameters are set before the early returns so that every exit leaves them
        // assigned.
        mhz = 0;
        band = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The trimmed but un-uppercased text is kept for the token comparison in the fallback
        // below.
        var raw = text.Trim();
        var normalized = raw.ToUpperInvariant();
        var multiplier = decimal.One;
        // "G" scales to MHz, so "10G" becomes 10 × 1000 = 10000.
        if (normalized.EndsWith("G", StringComparison.Ordinal))
        {
            multiplier = 1000;
            normalized = normalized[..^1];
        }
        else if (normalized.EndsWith("MHZ", StringComparison.Ordinal))
        {
            normalized = normalized[..^3];
        }
        else if (normalized.EndsWith("KHZ", StringComparison.Ordinal))
        {
            multiplier = 0.001m;
            normalized = normalized[..^3];
        }

        // Parses with the invariant culture and float style, so "7.05" and "1.4E1" are accepted
        // whatever the system locale.
        if (!decimal.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        var result = value * multiplier;
        mhz = result;
        band = GetBand(result);
        // Worked example: "24" is 24 MHz, which lies between the 15m and 12m ranges. GetBand
        // returns null, so the 12m band is chosen here because its nominal frequency is 24.
        if (band == null)
        {
            band = Bands.FirstOrDefault(b => b.NominalMHz == result || b.HamlogFreq.Equals(raw, StringComparison.OrdinalIgnoreCase));
        }

        return true;
    }

    public static string ToHamlogFrequency(decimal? mhz, string? bandName)
    {
        if (mhz != null)
        {
            var band = GetBand(mhz.Value);
            // Only an exact nominal frequency inside its own range maps to a token. For example,
            // 14 gives "14", while 14.074 is written as "14.074".
            if (band != null && band.NominalMHz == mhz.Value)
            {
                return band.HamlogFreq;
            }

            return mhz.Value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        // When no frequency is given, the band's token is used. An unknown or blank band name
        // gives an empty string.
        return FindByName(bandName)?.HamlogFreq ?? string.Empty;
    }

    public static IReadOnlyList<Band> Bands { get; } =
    [
        new Band("2190m", 0.1357m, 0.1378m, "0.1357", nominalMHz: 0.1357m),
        new Band("630m", 0.472m, 0.479m, "0.475", nominalMHz: 0.475m),
        new Band("160m", 1.8m, 2.0m, "1.9", nominalMHz: 1.9m),
        new Band("80m", 3.5m, 4.0m, "3.5", nominalMHz: 3.5m),
        new Band("60m", 5.0m, 5.5m, "5", nominalMHz: 5m),
        new Band("40m", 7.0m, 7.3m, "7", nominalMHz: 7m),
        new Band("30m", 10.1m, 10.15m, "10", nominalMHz: 10m),
        new Band("20m", 14.0m, 14.35m, "14", nominalMHz: 14m),
        new Band("17m", 18.068m, 18.168m, "18", nominalMHz: 18m),
        new Band("15m", 21.0m, 21.45m, "21", nominalMHz: 21m),
        new Band("12m", 24.89m, 24.99m, "24", nominalMHz: 24m),
        new Band("10m", 28.0m, 29.7m, "28", nominalMHz: 28m),
        new Band("8m", 40.0m, 45.0m, "40", nominalMHz: 40m),
        new Band("6m", 50.0m, 54.0m, "50", nominalMHz: 50m),
        new Band("4m", 70.0m, 71.0m, "70", nominalMHz: 70m),
        new Band("2m", 144.0m, 148.0m, "144", nominalMHz: 144m),
        new Band("1.25m", 222.0m, 225.0m, "222", nominalMHz: 222m),
        new Band("70cm", 420.0m, 450.0m, "430", nominalMHz: 430m),
        new Band("33cm", 902.0m, 928.0m, "900", nominalMHz: 900m),
        new Band("23cm", 1240.0m, 1300.0m, "1200", nominalMHz: 1200m),
        new Band("13cm", 2300.0m, 2450.0m, "2400", nominalMHz: 2400m),
        new Band("9cm", 3300.0m, 3500.0m, "3400", nominalMHz: 3400m),
        new Band("6cm", 5650.0m, 5925.0m, "5600", nominalMHz: 5600m),
        new Band("3cm", 10000.0m, 10500.0m, "10G", nominalMHz: 10000m),
        new Band("1.25cm", 24000.0m, 24250.0m, "24G", nominalMHz: 24000m),
        new Band("6mm", 47000.0m, 47200.0m, "47G", nominalMHz: 47000m),
        new Band("4mm", 75500.0m, 81000.0m, "77G", nominalMHz: 77000m)
    ];

    /// <summary>
    /// This initializer reads Bands, so it must stay below that property's declaration for Bands to
    /// be initialised first.
    /// </summary>
    public static IReadOnlyList<string> BandNames { get; } = Bands.Select(b => b.Name).ToArray();
}
