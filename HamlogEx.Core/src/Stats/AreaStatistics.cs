using HamlogEx.Core.Awards;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Stats;

/// <summary>集計の 1 行: 交信数と局数 (ベースコールの数)。</summary>
public sealed record AreaCount(string Key, int Qsos, int Stations);

/// <summary>エリア別集計の結果。</summary>
public sealed class AreaStatisticsResult
{
    /// <summary>国内のコールエリア "0"〜"9" (交信の無いエリアも含む)。エリアが分からない交信があれば最後に "?"。</summary>
    public required IReadOnlyList<AreaCount> Domestic { get; init; }
    public required AreaCount DomesticTotal { get; init; }
    public required AreaCount Dx { get; init; }
    public int TotalQsos { get; init; }
    public int TotalStations { get; init; }
    /// <summary>衛星経由の交信数。</summary>
    public int Satellite { get; init; }
}

/// <summary>JA のコールエリア別・国内/DX 別の交信数と局数。</summary>
public static class AreaStatistics
{
    /// <param name="modes">対象のモード (大文字小文字を問わない)。空ならすべてのモード。</param>
    public static AreaStatisticsResult Compute(IEnumerable<Qso> qsos, IReadOnlyList<string> modes)
    {
        // An empty mode list means every mode is counted.
        var modeSet = modes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var list = qsos.Where(q => modeSet.Count == 0 || modeSet.Contains(q.Mode)).ToList();
        var domestic = list.Where(q => CallsignHelper.IsJapanese(q.Callsign)).ToList();
        // A lookup returns an empty sequence for a missing key, so every area digit gets a row,
        // with zeros if there are no QSOs.
        var byArea = domestic.ToLookup(q => AreaOf(q.Callsign));
        var areas = Enumerable.Range(0, 10).Select(d => (char)('0' + d))
            .Select(d => Count(d.ToString(), byArea[d])).ToList();
        if (byArea['?'].Any()) areas.Add(Count("?", byArea['?']));
        // "ALL" covers domestic and DX QSOs after the mode filter. Satellite is counted over the
        // same filtered list.
        var all = Count("ALL", list);
        return new AreaStatisticsResult
        {
            Domestic = areas,
            DomesticTotal = Count("JA", domestic),
            Dx = Count("DX", list.Where(q => !CallsignHelper.IsJapanese(q.Callsign))),
            TotalQsos = all.Qsos,
            TotalStations = all.Stations,
            Satellite = list.Count(AwardOptions.IsSatellite),
        };
    }

    /// <summary>
    /// コールエリアの数字。移動先の "/3" のような 1 桁があればそれ、無ければベースコールの
    /// プリフィックスの後の最初の数字 (JA1ABC → 1、7K4XYZ → 4)。見つからなければ '?'。
    /// </summary>
    private static char AreaOf(string callsign)
    {
        var parts = callsign.Trim().Split('/');
        // A single digit after a slash overrides the home area: JA1ABC/3 gives 3. Only parts after
        // the first slash are checked.
        var portable = parts.Skip(1).FirstOrDefault(p => p.Length == 1 && char.IsAsciiDigit(p[0]));
        if (portable is not null) return portable[0];
        var baseCall = CallsignHelper.GetBaseCallsign(callsign);
        // The search starts at index 1, so a leading digit of the prefix is skipped: 7K4XYZ gives
        // 4, not 7.
        for (int i = 1; i < baseCall.Length; i++)
            if (char.IsAsciiDigit(baseCall[i])) return baseCall[i];
        return '?';
    }

    private static AreaCount Count(string key, IEnumerable<Qso> qsos)
    {
        // Stations are distinct Qso.BaseCallsign values, case-insensitive. This may differ from
        // the CallsignHelper result used by AreaOf.
        var list = qsos as IReadOnlyCollection<Qso> ?? qsos.ToList();
        return new AreaCount(key, list.Count,
            list.Select(q => q.BaseCallsign).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }
}
