namespace HamlogEx.Core.Models;

/// <summary>
/// One logged contact. String members are never null; Mode and ContestId are kept
/// trimmed and upper-case because the dupe and contest look-ups compare them so.
/// </summary>
public sealed class Qso
{
    /// <summary>
    /// A backing field is needed because setting the frequency also updates Band.
    /// </summary>
    private decimal? _frequencyMHz;
    private string _mode = string.Empty;
    private string _contestId = string.Empty;

    /// <summary>0 until the repository has stored the QSO.</summary>
    public long Id { get; set; }
    public string Callsign { get; set; } = string.Empty;
    /// <summary>
    /// This is computed from Callsign on every read and is never stored.
    /// </summary>
    public string BaseCallsign => CallsignHelper.GetBaseCallsign(Callsign);
    public DateTime StartUtc { get; set; }
    public string RstSent { get; set; } = string.Empty;
    public string RstReceived { get; set; } = string.Empty;

    /// <summary>Setting a frequency inside a band also sets <see cref="Band"/>; otherwise the band is kept.</summary>
    public decimal? FrequencyMHz
    {
        get => _frequencyMHz;
        set
        {
            _frequencyMHz = value;
            // Only an in-band frequency overwrites Band. Null or an out-of-plan frequency leaves
            // the previous Band unchanged.
            if (value is { } mhz && BandPlan.GetBand(mhz) is { } band)
            {
                Band = band.Name;
            }
        }
    }

    /// <summary>
    /// Assigning Band after FrequencyMHz can leave the two disagreeing.
    /// </summary>
    public string Band { get; set; } = string.Empty;

    public string Mode
    {
        get => _mode;
        // Null becomes empty, and " ft8 " is stored as "FT8".
        set => _mode = (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    public string Code { get; set; } = string.Empty;
    public string GridLocator { get; set; } = string.Empty;
    public QslInfo Qsl { get; set; } = QslInfo.Default;
    public string Name { get; set; } = string.Empty;
    public string Qth { get; set; } = string.Empty;
    public string Remarks1 { get; set; } = string.Empty;
    public string Remarks2 { get; set; } = string.Empty;
    public string StationCallsign { get; set; } = string.Empty;
    public string TxPower { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }

    public string Country { get; set; } = string.Empty;
    public int Dxcc { get; set; }
    public string DxccPrefix { get; set; } = string.Empty;
    public string Continent { get; set; } = string.Empty;
    public int CqZone { get; set; }
    public int ItuZone { get; set; }
    public string State { get; set; } = string.Empty;
    public string WpxPrefix { get; set; } = string.Empty;

    public bool EqslSent { get; set; }
    public bool EqslReceived { get; set; }
    public bool LotwSent { get; set; }
    public bool LotwReceived { get; set; }
    public bool HqslSent { get; set; }
    public DateTime? HqslSentDate { get; set; }
    public bool HqslReceived { get; set; }
    public DateTime? HqslReceivedDate { get; set; }
    public bool ClublogSent { get; set; }
    public bool QrzSent { get; set; }

    /// <summary>Where the QSO came from, e.g. "WSJT-X" or "JTDX".</summary>
    public string Source { get; set; } = string.Empty;

    public string PotaRef { get; set; } = string.Empty;
    public string SotaRef { get; set; } = string.Empty;
    public string WwffRef { get; set; } = string.Empty;
    public string Iota { get; set; } = string.Empty;
    public string MyPotaRef { get; set; } = string.Empty;
    public string MySotaRef { get; set; } = string.Empty;
    public string MyWwffRef { get; set; } = string.Empty;

    public string ContestId
    {
        get => _contestId;
        // Uses the same null, trim and upper-case handling as Mode.
        set => _contestId = (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>ADIF STX.</summary>
    public string SerialSent { get; set; } = string.Empty;
    /// <summary>ADIF SRX.</summary>
    public string SerialReceived { get; set; } = string.Empty;
    /// <summary>ADIF STX_STRING.</summary>
    public string ExchangeSent { get; set; } = string.Empty;
    /// <summary>ADIF SRX_STRING.</summary>
    public string ExchangeReceived { get; set; } = string.Empty;

    /// <summary>Confirmed by any QSL kind the policy counts.</summary>
    public bool IsConfirmed(ConfirmationPolicy policy)
        => (policy.HasFlag(ConfirmationPolicy.Paper) && Qsl.Received)
           || (policy.HasFlag(ConfirmationPolicy.Hqsl) && HqslReceived)
           || (policy.HasFlag(ConfirmationPolicy.Eqsl) && EqslReceived)
           || (policy.HasFlag(ConfirmationPolicy.Lotw) && LotwReceived);

    /// <summary>A detached copy with every field, the id included.</summary>
    public Qso Clone() => (Qso)MemberwiseClone();

    /// <summary>Overwrites every field, the id included, with <paramref name="other"/>'s.</summary>
    public void CopyFrom(Qso other)
    {
        // Private instance fields include the backing fields of auto-properties, so new
        // auto-properties are copied without changes here. References are copied, not the objects
        // they point to.
        foreach (var field in typeof(Qso).GetFields(System.Reflection.BindingFlags.Instance
                     | System.Reflection.BindingFlags.NonPublic))
        {
            field.SetValue(this, field.GetValue(other));
        }
    }
}
