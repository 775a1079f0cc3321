namespace HamlogEx.Core.Stats;

/// <summary>Chart groupings (the order is the one shown).</summary>
public enum ChartKind
{
    /// <summary>
    /// QsoCharts.Compute handles any value other than the first five as Continent.
    /// </summary>
    Year,
    Month,
    Band,
    Mode,
    Hour,
    Continent
}

/// <summary>One chart bar: QSO count and number of distinct stations (base calls).</summary>
public sealed record ChartPoint(string Label, int Qsos, int Stations);
