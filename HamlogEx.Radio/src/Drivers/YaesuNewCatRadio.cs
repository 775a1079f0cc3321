using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio.Drivers;

/// <summary>
/// Yaesu NewCAT — the ASCII command set that mirrors Kenwood's <c>;</c>-terminated grammar,
/// with the differences listed below.
/// </summary>
/// <remarks>
/// Differences from <see cref="KenwoodRadio"/>:
/// <list type="bullet">
/// <item>The frequency field has <b>nine</b> digits by default.</item>
/// <item>The mode is read and set with <c>MD0</c> followed by the mode digit.</item>
/// <item>Transmit is <c>TX1;</c>/<c>TX0;</c>, not Kenwood's <c>TX;</c>/<c>RX;</c>.</item>
/// <item>There is no CW keyer command (<c>KY</c>) — sending CW over CAT isn't supported here; <see cref="CanSendCw"/> is false.</item>
/// <item>Data modes are selected by the same <c>MD0</c> digit (<c>8</c> DATA-LSB, <c>A</c> DATA-FM, <c>C</c> DATA-USB).</item>
/// </list>
/// </remarks>
public sealed class YaesuNewCatRadio : KenwoodRadio
{
    /// <summary>
    /// Hides KenwoodRadio.DriverId rather than overriding it, so code reading the constant through
    /// the base type gets Kenwood's identifier.
    /// </summary>
    public new const string DriverId = "yaesu-newcat";

    public YaesuNewCatRadio(RadioModelInfo model, ICatTransport transport) : base(model, transport)
    {
    }

    /// <summary>
    /// Nine digits unless the model entry sets "freqDigits".
    /// </summary>
    protected override int FrequencyDigits => Model.GetIntParameter("freqDigits", 9);

    /// <summary>NewCAT's <c>MD0</c> command doubles as both the prefix for setting and the query command itself.</summary>
    protected override string ModeQueryCommand => "MD0";

    protected override string ModeSetPrefix => "MD0";

    /// <summary>
    /// Several digits share one mode ('4'/'B' FM, '5'/'D' AM, 'A'/'F' DataFM), so decoding then
    /// encoding can return a different digit; 'E' depends on the model's "modeE" setting.
    /// </summary>
    protected override RadioMode DecodeMode(char c) => c switch
    {
        '1' => RadioMode.LSB,
        '2' => RadioMode.USB,
        '3' => RadioMode.CW,
        '4' => RadioMode.FM,
        '5' => RadioMode.AM,
        '6' => RadioMode.RTTY,
        '7' => RadioMode.CWR,
        '8' => RadioMode.DataLSB,
        '9' => RadioMode.RTTYR,
        'A' => RadioMode.DataFM,
        'B' => RadioMode.FM,
        'C' => RadioMode.DataUSB,
        'D' => RadioMode.AM,
        'E' => string.Equals(Model.GetParameter("modeE"), "DV", StringComparison.OrdinalIgnoreCase)
            ? RadioMode.DV              // digital voice
            : RadioMode.DataUSB,
        'F' => RadioMode.DataFM,
        _ => RadioMode.Unknown
    };

    /// <summary>
    /// Returns null for modes without a digit, such as DV, so a DV read from 'E' cannot be written
    /// back.
    /// </summary>
    protected override char? EncodeMode(RadioMode mode) => mode switch
    {
        RadioMode.LSB => '1',
        RadioMode.USB => '2',
        RadioMode.CW => '3',
        RadioMode.FM => '4',
        RadioMode.AM => '5',
        RadioMode.RTTY => '6',
        RadioMode.CWR => '7',
        RadioMode.DataLSB => '8',
        RadioMode.RTTYR => '9',
        RadioMode.DataFM => 'A',
        RadioMode.DataUSB => 'C',
        _ => null,
    };

    public override bool CanSendCw => false;

    public override Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync(transmit ? "TX1;" : "TX0;", ct), cancellationToken);

    /// <summary>
    /// Throws at the call itself, before any task is returned; check CanSendCw first.
    /// </summary>
    public override Task SendCwAsync(string text, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("This radio cannot send CW text over CAT.");

    /// <summary>
    /// Without a keyer, stopping CW means dropping transmit with TX0.
    /// </summary>
    public override Task StopCwAsync(CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync("TX0;", ct), cancellationToken);
}
