/*
 * A heard-but-not-worked station record that converts to and from Qso. ToQso maps Rst to
 * RstReceived and Remarks to Remarks1. FromQso takes Remarks1, or Remarks2 when Remarks1 is blank,
 * and uses the current UTC time when StartUtc is unset. Id is not carried either way.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Data;

/// <summary>ワッチした局 1 件（手入力。交信はしていない）。</summary>
public sealed class WatchEntry
{
    /// <summary>
    /// Zero until WatchRepository.Add sets it from the inserted row id.
    /// </summary>
    public long Id { get; set; }

    public DateTime Utc { get; set; }

    public decimal? FrequencyMHz { get; set; }

    /// <summary>サフィックス・接頭辞を除いたコール。</summary>
    public string BaseCallsign => CallsignHelper.GetBaseCallsign(Callsign);

    public Qso ToQso() => new Qso
    {
        Callsign = Callsign,
        StartUtc = Utc,
        Band = Band,
        FrequencyMHz = FrequencyMHz,
        Mode = Mode,
        RstReceived = Rst,
        Name = Name,
        Qth = Qth,
        Code = Code,
        GridLocator = GridLocator,
        Remarks1 = Remarks
    };

    public static WatchEntry FromQso(Qso q) => new WatchEntry
    {
        Callsign = q.Callsign,
        Utc = q.StartUtc == default ? DateTime.UtcNow : q.StartUtc,
        Band = q.Band,
        FrequencyMHz = q.FrequencyMHz,
        Mode = q.Mode,
        Rst = q.RstReceived,
        Name = q.Name,
        Qth = q.Qth,
        Code = q.Code,
        GridLocator = q.GridLocator,
        Remarks = string.IsNullOrWhiteSpace(q.Remarks1) ? q.Remarks2 : q.Remarks1
    };

    public string Callsign { get; set; } = string.Empty;
    public string Band { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string Rst { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Qth { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string GridLocator { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
}
