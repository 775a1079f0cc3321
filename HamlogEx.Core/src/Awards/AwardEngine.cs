using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>Which satellite QSOs an award count takes in.</summary>
public enum AwardSatelliteFilter { Include, Exclude, Only }

/// <summary>
/// Count options for an award: a subset of the log (mode, band, satellite,
/// station, date range) and whether entities marked deleted by hand are
/// left out. The station filter compares the base call of the STATION_CALLSIGN field.
/// </summary>
public sealed class AwardOptions
{
    /// <summary>
    /// An empty string turns this filter off, and the same holds for Mode, Band and
    /// StationCallsign.
    /// </summary>
    public string ModeCategory { get; set; } = string.Empty; // PHONE/CW/DIGI
    /// <summary>
    /// Mode and Band may list several values separated by '|', ',' or spaces. They are matched
    /// ignoring case.
    /// </summary>
    public string Mode { get; set; } = string.Empty;         // SSB|CW|FT8|…
    public string Band { get; set; } = string.Empty;         // 2m|20m|…
    public AwardSatelliteFilter Satellite { get; set; } = AwardSatelliteFilter.Include;
    public string StationCallsign { get; set; } = string.Empty; // base call of the current station
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public bool ExcludeDeleted { get; set; }
    /// <summary>How modes are broken down: by CATEGORY (CW/PHONE/DIGI) or by the mode as logged (FT8, FM, CW…).</summary>
    public AwardModeGrouping ModeGrouping { get; set; } = AwardModeGrouping.Category;

    /// <summary>No filters (the default case: nothing needs narrowing).</summary>
    public bool IsDefault => ModeCategory.Length == 0 && Mode.Length == 0 && Band.Length == 0
        && FromUtc is null && ToUtc is null && Satellite == AwardSatelliteFilter.Include
        && StationCallsign.Length == 0 && !ExcludeDeleted;

    /// <summary>
    /// A band written with '/' or the mode SAT marks a satellite QSO.
    /// </summary>
    public static bool IsSatellite(Qso q) => q.Band.Contains('/') || q.Mode.Equals("SAT", StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> Set(string list)
        => list.Split(['|', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Applies the filter to a sequence (lazily).</summary>
    public IEnumerable<Qso> Apply(IEnumerable<Qso> qsos)
    {
        // The sets are built once per call, not once per QSO.
        var modes = Set(Mode);
        var bands = Set(Band);
        // An empty StationCallsign gives an empty base call, which turns the station filter off.
        var station = CallsignHelper.GetBaseCallsign(StationCallsign);
        foreach (var q in qsos)
        {
            if (ModeCategory.Length > 0 && !string.Equals(Dx.ModeCategory.Of(q.Mode), ModeCategory, StringComparison.OrdinalIgnoreCase)) continue;
            if (modes.Count > 0 && !modes.Contains(q.Mode)) continue;
            if (bands.Count > 0 && !bands.Contains(q.Band)) continue;
            // FromUtc is inclusive and ToUtc exclusive, so back-to-back ranges never share a QSO.
            if (FromUtc is { } from && q.StartUtc < from) continue;
            if (ToUtc is { } to && q.StartUtc >= to) continue;
            var sat = IsSatellite(q);
            if (Satellite == AwardSatelliteFilter.Exclude && sat) continue;
            if (Satellite == AwardSatelliteFilter.Only && !sat) continue;
            if (station.Length > 0 && !string.Equals(CallsignHelper.GetBaseCallsign(q.StationCallsign), station, StringComparison.OrdinalIgnoreCase)) continue;
            yield return q;
        }
    }
}

/// <summary>Result for one award entity: overall status and marks per band and mode ('W' worked, 'C' confirmed).</summary>
public sealed class AwardEntityResult
{
    public required string Key { get; init; }
    /// <summary>Description of the entity (e.g. the country name for DXCC).</summary>
    public required string Name { get; init; }
    public int QsoCount { get; set; }
    /// <summary>
    /// Entities added only from AllKeys keep a QsoCount of 0 and are not worked.
    /// </summary>
    public bool Worked => QsoCount > 0;
    public bool Confirmed { get; set; }
    public DateTime? FirstWorkedUtc { get; set; }
    public DateTime? FirstConfirmedUtc { get; set; }
    /// <summary>The QSO that confirmed it (the oldest confirmed one).</summary>
    public Qso? ConfirmingQso { get; set; }

    /// <summary>Band → mark ('W'/'C'); only the bands this entity was worked on.</summary>
    public Dictionary<string, char> Bands { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Mode/category → mark ('W'/'C').</summary>
    public Dictionary<string, char> Modes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Overall status in the award: 'C' (confirmed) or 'W' (worked), or "" if not worked.</summary>
    public string StatusText => Confirmed ? "C" : Worked ? "W" : string.Empty;
}

/// <summary>Result of an award count: sorted entities + canonical order of bands and modes.</summary>
public sealed class AwardResult
{
    public required IAwardDefinition Award { get; init; }
    public required IReadOnlyList<AwardEntityResult> Entities { get; init; }
    /// <summary>Bands that appear in the log (BandPlan order).</summary>
    public required IReadOnlyList<string> Bands { get; init; }
    /// <summary>Mode columns to show (CW/PHONE/DIGI by default).</summary>
    public IReadOnlyList<string> ModeColumns { get; init; } = [Dx.ModeCategory.Cw, Dx.ModeCategory.Phone, Dx.ModeCategory.Digital];
    public int QsoCount { get; init; } // QSOs within the filter that counted towards some award entity
    public int Worked => Entities.Count(e => e.Worked);
    public int Confirmed => Entities.Count(e => e.Confirmed);
    /// <summary>Award total when all its entities are known; <c>null</c> = no target.</summary>
    public int? Total => Award.AllKeys?.Count;

    /// <summary>Totals per band (worked, confirmed).</summary>
    public IEnumerable<(string Band, int Worked, int Confirmed)> BandTotals
        => Bands.Select(b => (b,
            Entities.Count(e => e.Bands.TryGetValue(b, out var m) && m != 0),
            Entities.Count(e => e.Bands.TryGetValue(b, out var m) && m == 'C')));
}

/// <summary>
/// Adds to the entities the QSOs that fall into them, with a "worked/confirmed"
/// status per entity and a mark per band and mode (W/C). The
/// confirmation rule is <see cref="Qso.IsConfirmed"/> under the
/// active policy, so WAS/DXCC work the same with QSL, LoTW or eQSL.
/// </summary>
public static class AwardEngine
{
    /// <summary>
    /// Counts the award. <paramref name="options"/> narrows it to a subset of the log
    /// (mode/band/satellite/station/dates) and/or leaves out the entities marked deleted.
    /// <see cref="AwardResult.QsoCount"/> counts the QSOs of the <i>subset</i>, before
    /// the merge with the award's full catalogue.
    /// </summary>
    public static AwardResult Compute(IAwardDefinition award, IEnumerable<Qso> qsos,
        ConfirmationPolicy policy, bool includeUnworked = false, AwardOptions? options = null)
    {
        // Null options mean no filtering.
        options ??= new();
        var entities = new Dictionary<string, AwardEntityResult>(StringComparer.OrdinalIgnoreCase);
        var seenBands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A QSO is counted once, even when it falls into several entities.
        var counted = 0;

        foreach (var q in options.Apply(qsos))
        {
            bool isCounted = false;
            foreach (var k in award.GetKeys(q))
            {
                if (string.IsNullOrEmpty(k)) continue;
                // Deleted entities are skipped before the QSO is counted. A QSO whose only keys
                // are deleted adds nothing to QsoCount.
                if (options.ExcludeDeleted && award.IsDeleted(k)) continue; // left out by hand

                if (!isCounted) { counted++; isCounted = true; }
                if (!entities.TryGetValue(k, out var res))
                {
                    res = new AwardEntityResult { Key = k, Name = award.DescribeKey(k) };
                    entities[k] = res;
                }

                var confirmed = q.IsConfirmed(policy);
                res.QsoCount++;
                // Strict comparisons keep the earliest QSO. On equal times the first one seen
                // stays, including as ConfirmingQso.
                if (res.FirstWorkedUtc is null || q.StartUtc < res.FirstWorkedUtc)
                    res.FirstWorkedUtc = q.StartUtc;
                if (confirmed)
                {
                    res.Confirmed = true;
                    if (res.FirstConfirmedUtc is null || q.StartUtc < res.FirstConfirmedUtc)
                    {
                        res.FirstConfirmedUtc = q.StartUtc;
                        res.ConfirmingQso = q;
                    }
                }

                // A QSO with no band still counts for the entity but adds no band mark or band
                // column.
                if (!string.IsNullOrEmpty(q.Band))
                {
                    seenBands.Add(q.Band);
                    Upgrade(res.Bands, q.Band, confirmed);
                }
                // Mode grouping uses the raw mode as the column; otherwise the column is its
                // category.
                var m = options.ModeGrouping == AwardModeGrouping.Mode ? q.Mode : Dx.ModeCategory.Of(q.Mode);
                if (m.Length > 0)
                {
                    seenModes.Add(m);
                    Upgrade(res.Modes, m, confirmed);
                }
            }
        }
        // Catalogue entities missing from the log are added blank only on request, and only when
        // the award knows its full list.
        if (includeUnworked && award.AllKeys is { } all)
            foreach (var k in all)
                if (!entities.ContainsKey(k))
                    entities[k] = new AwardEntityResult { Key = k, Name = award.DescribeKey(k) };

        // Bands outside BandPlan sort after the known ones, then by name.
        var bandOrder = BandPlan.BandNames.ToList();
        // In Mode grouping, a mode whose category is none of these three gets index -1 and sorts
        // ahead of them.
        string[] categories = [Dx.ModeCategory.Cw, Dx.ModeCategory.Phone, Dx.ModeCategory.Digital];
        return new AwardResult
        {
            Award = award,
            Entities = entities.Values
                .OrderBy(e => e.Key, KeyComparer.Instance)
                .ToList(),
            Bands = seenBands
                .OrderBy(b => { var i = bandOrder.IndexOf(b); return i < 0 ? int.MaxValue : i; })
                .ThenBy(b => b, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            // By category (CW/PHONE/DIGI) or by single mode, sorted by its category and then by name.
            ModeColumns = options.ModeGrouping == AwardModeGrouping.Mode
                ? seenModes.OrderBy(m => Array.IndexOf(categories, Dx.ModeCategory.Of(m))).ThenBy(m => m, StringComparer.OrdinalIgnoreCase).ToList()
                : categories,
            QsoCount = counted,
        };
    }

    /// <summary>
    /// A 'C' is never downgraded to 'W'. An unconfirmed QSO only adds 'W' where no mark exists yet.
    /// </summary>
    private static void Upgrade(Dictionary<string, char> map, string key, bool confirmed)
    {
        if (confirmed) map[key] = 'C';
        else if (!map.ContainsKey(key)) map[key] = 'W';
    }

    /// <summary>
    /// All-digit keys come first, ordered by numeric value; all other keys follow in
    /// case-insensitive text order.
    /// </summary>
    private sealed class KeyComparer : IComparer<string>
    {
        public static readonly KeyComparer Instance = new();
        public int Compare(string? x, string? y)
        {
            // Null compares as empty, and empty counts as alphanumeric.
            x ??= string.Empty; y ??= string.Empty;
            // Numeric keys by value; alphanumeric ones by text.
            bool xn = x.Length > 0 && x.All(char.IsAsciiDigit);
            bool yn = y.Length > 0 && y.All(char.IsAsciiDigit);
            if (xn && yn)
            {
                // Comparing length first and then ordinal text avoids parsing, so digit strings
                // too long for any integer still sort by value. For example "9" sorts before "10",
                // while "7" and "007" tie on value and the shorter comes first.
                var a = x.TrimStart('0'); var b = y.TrimStart('0');   // ignore leading zeros
                var c = a.Length.CompareTo(b.Length); if (c == 0) c = string.CompareOrdinal(a, b);
                return c != 0 ? c : x.Length.CompareTo(y.Length);
            }
            if (xn != yn) return xn ? -1 : 1;
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
