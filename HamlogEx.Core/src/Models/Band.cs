namespace HamlogEx.Core.Models;

/// <summary>
/// One amateur band: its name, range in MHz, the token Hamlog writes for it and
/// the nominal frequency used when only the band is known.
/// </summary>
public sealed class Band(string name, decimal lowerMHz, decimal upperMHz, string hamlogFreq, decimal nominalMHz)
{
    public string Name { get; } = name;
    public decimal LowerMHz { get; } = lowerMHz;
    public decimal UpperMHz { get; } = upperMHz;
    public string HamlogFreq { get; } = hamlogFreq;
    public decimal NominalMHz { get; } = nominalMHz;

    /// <summary>
    /// Both limits are inclusive, so a frequency exactly on a band edge belongs to that band.
    /// </summary>
    public bool Contains(decimal mhz) => LowerMHz <= mhz && mhz <= UpperMHz;
}
