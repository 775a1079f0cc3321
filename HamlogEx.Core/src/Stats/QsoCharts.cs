/*
 * Groups QSOs into labelled chart points by year, month, band, mode, hour or continent. Each
 * point, built by ToPoint, carries the QSO count and the number of distinct base callsigns. Only
 * the year and month buckets pass through toDisplay. Hours use the raw UTC hour, and the other
 * kinds use text fields.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Stats;

public static class QsoCharts
{
    /// <summary>
    /// Time-zone-aware grouping of QSOs. For the year/month buckets,
    /// <paramref name="toDisplay"/> turns a QSO's UTC start into the time zone the window
    /// expects (default: UTC as is).
    /// </summary>
    public static List<ChartPoint> Compute(IEnumerable<Qso> qsos, ChartKind kind,
        Func<DateTime, DateTime>? toDisplay = null, DateTime? nowUtc = null, string otherLabel = "Other")
    {
        toDisplay ??= t => t; // default: UTC as is
        // Materialised once, because Count and repeated grouping must not re-run the source query.
        var list = qsos as IReadOnlyCollection<Qso> ?? qsos.ToList();
        switch (kind)
        {
            case ChartKind.Year:
            {
                // Min would throw on an empty set.
                if (list.Count == 0) return new List<ChartPoint>();
                var byYear = list.GroupBy(q => toDisplay(q.StartUtc).Year)
                                  .ToDictionary(g => g.Key, g => g.ToList());
                int min = byYear.Keys.Min(), max = byYear.Keys.Max();
                // Gaps are filled with zero points. For example, QSOs in years Y and Y+2 give Y,
                // Y+1 and Y+2.
                return Enumerable.Range(min, max - min + 1)
                    .Select(y => byYear.TryGetValue(y, out var qs)
                        ? ToPoint(y.ToString(System.Globalization.CultureInfo.InvariantCulture), qs)
                        : new ChartPoint(y.ToString(System.Globalization.CultureInfo.InvariantCulture), 0, 0))
                    .ToList();
            }
            case ChartKind.Month:
            {
                var end = toDisplay(nowUtc ?? DateTime.UtcNow);
                // Produces 24 month starts, oldest first, ending at the month of now in the
                // display zone.
                var months = Enumerable.Range(0, 24)
                    .Select(i => new DateTime(end.Year, end.Month, 1).AddMonths(-23 + i))
                    .ToList();
                // Keys are first-of-month values, matching the window list. QSOs outside the 24
                // months are simply left out.
                var byMonth = list.GroupBy(q => { var t = toDisplay(q.StartUtc); return new DateTime(t.Year, t.Month, 1); })
                                   .ToDictionary(g => g.Key, g => g.ToList());
                return months.Select(m => byMonth.TryGetValue(m, out var qs)
                    ? ToPoint(m.ToString("yy/MM", System.Globalization.CultureInfo.InvariantCulture), qs)
                    : new ChartPoint(m.ToString("yy/MM", System.Globalization.CultureInfo.InvariantCulture), 0, 0)).ToList();
            }
            case ChartKind.Band:
            {
                // Bands follow their index in BandPlan.BandNames. Unknown bands sort after them
                // alphabetically. Each label keeps the casing of its group's first QSO.
                var order = BandPlan.BandNames.Select((n, i) => (n, i))
                    .ToDictionary(x => x.n, x => x.i, StringComparer.OrdinalIgnoreCase);
                return list.Where(q => q.Band.Length > 0)
                    .GroupBy(q => q.Band, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => order.TryGetValue(g.Key, out int i) ? i : int.MaxValue)
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => ToPoint(g.Key, g)).ToList();
            }
            case ChartKind.Mode:
            {
                var groups = list.Where(q => q.Mode.Length > 0)
                    .GroupBy(q => q.Mode, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Keeps the 12 most frequent modes, ties broken alphabetically, and merges the
                // rest into one otherLabel point. For example, 15 modes give 13 points.
                var points = groups.Take(12).Select(g => ToPoint(g.Key, g)).ToList();
                if (groups.Count > 12) points.Add(ToPoint(otherLabel, groups.Skip(12).SelectMany(g => g)));
                return points;
            }
            case ChartKind.Hour:
            {
                // Uses StartUtc directly, not toDisplay. Labels run from "00" to "23".
                var byHour = list.GroupBy(q => q.StartUtc.Hour)
                                  .ToDictionary(g => g.Key, g => g.ToList());
                return Enumerable.Range(0, 24)
                    .Select(h => byHour.TryGetValue(h, out var qs)
                        ? ToPoint(h.ToString("00", System.Globalization.CultureInfo.InvariantCulture), qs)
                        : new ChartPoint(h.ToString("00", System.Globalization.CultureInfo.InvariantCulture), 0, 0))
                    .ToList();
            }
            // Also catches any kind not matched above.
            default: // Continent
            {
                var order = new[] { "AS", "EU", "NA", "SA", "AF", "OC", "AN" };
                return list.Where(q => q.Continent.Length > 0)
                    .GroupBy(q => q.Continent, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => { int i = Array.IndexOf(order, g.Key.ToUpperInvariant()); return i >= 0 ? i : 99; })
                    .Select(g => ToPoint(g.Key, g)).ToList();
            }
        }
    }

    internal static ChartPoint ToPoint(string label, IEnumerable<Qso> g)
    {
        // Avoids enumerating g twice. Callsigns are counted without regard to case.
        var list = g as ICollection<Qso> ?? g.ToList();
        return new ChartPoint(label, list.Count,
            list.Select(q => q.BaseCallsign).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }
}
