using System.Globalization;
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio.Drivers;

/// <summary>
/// JRC JST protocol CAT driver (JST-245 etc.). ASCII, commands end with CR (0x0D).
/// <code>
/// H1 / H0   remote control on / off
/// I         read status                 ->  mode code at index 3, frequency in Hz (8 digits) from index 4
///                                       M: 0=RTTY 1=CW 2=USB 3=LSB 4=AM 5=FM
/// F<8 digits>A   set frequency in Hz    (no reply)
/// D{0..5}        set mode directly      (no reply)
/// </code>
/// </summary>
public sealed class JrcJstRadio : RadioBase
{
    public const string DriverId = "jrc-jst";
    private const byte Cr = 13;

    public JrcJstRadio(RadioModelInfo model, ICatTransport transport) : base(model, transport)
    {
    }

    protected override Task OnConnectedAsync(CancellationToken ct) => ExclusiveAsync(async c =>
    {
        // The 100 ms wait followed by a discard keeps anything the radio says after H1 from being
        // read as a status reply.
        await WriteAsciiAsync("H1\r", c).ConfigureAwait(false);   // enter remote-control mode
        await Task.Delay(100, c).ConfigureAwait(false);
        Transport.DiscardInput();
    }, ct);

    /// <summary>
    /// H0 hands control back to the front panel. No reply is read.
    /// </summary>
    protected override Task OnDisconnectingAsync(CancellationToken ct) =>
        ExclusiveAsync(c => WriteAsciiAsync("H0\r", c), ct);

    public override Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            Transport.DiscardInput();
            await WriteAsciiAsync("I\r", ct).ConfigureAwait(false);
            // Lines that do not parse as status are skipped. The deadline is checked only between
            // reads, so one slow read can run past it.
            var deadline = DateTime.UtcNow + ResponseTimeout;
            while (DateTime.UtcNow < deadline)
            {
                var reply = await ReadAsciiAsync(Cr, ct).ConfigureAwait(false);
                if (TryParseStatus(reply, out var state))
                    return state;
            }
            throw new TimeoutException("No status reply from JRC radio.");
        }, cancellationToken);

    /// <summary>Parses a status reply starting with 'I': mode code at index 3, frequency in Hz as 8 digits from index 4.</summary>
    internal static bool TryParseStatus(string reply, out RadioState state)
    {
        state = new RadioState(0, RadioMode.Unknown);
        // 12 characters means 'I', three more characters, then 8 digits. Example: '2' at index 3
        // and 14074000 at 4 to 11 give USB at 14,074,000 Hz.
        if (reply.Length < 12 || reply[0] != 'I')
            return false;
        // NumberStyles.None accepts digits only, with no sign or spaces.
        if (!long.TryParse(reply.AsSpan(4, 8), NumberStyles.None, CultureInfo.InvariantCulture, out var hz))
            return false;
        state = new RadioState(hz, DecodeMode(reply[3]));
        return true;
    }

    /// <summary>
    /// Zero-padded to 8 digits: 7074000 is sent as F07074000A. The radio sends no reply, so an
    /// error cannot be detected.
    /// </summary>
    public override Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync($"F{frequencyHz.ToString("00000000", CultureInfo.InvariantCulture)}A\r", ct),
            cancellationToken);

    public override Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            var code = EncodeMode(mode);
            if (code is null)
                return;
            // No reply is read; an unsupported mode is skipped above.
            await WriteAsciiAsync($"D{code.Value}\r", ct).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>JRC mode code → <see cref="RadioMode"/> (1=CW, 2=USB, 3=LSB, 4=AM, 5=FM).</summary>
    internal static RadioMode DecodeMode(char c) => c switch
    {
        '0' => RadioMode.RTTY,
        '1' => RadioMode.CW,
        '2' => RadioMode.USB,
        '3' => RadioMode.LSB,
        '4' => RadioMode.AM,
        '5' => RadioMode.FM,
        _ => RadioMode.Unknown
    };

    /// <summary>
    /// Reversed and data modes fold into their base codes, so reading back returns the base mode.
    /// </summary>
    internal static char? EncodeMode(RadioMode mode) => mode switch
    {
        RadioMode.RTTY or RadioMode.RTTYR => '0',
        RadioMode.CW or RadioMode.CWR => '1',
        RadioMode.USB or RadioMode.DataUSB => '2',
        RadioMode.LSB or RadioMode.DataLSB => '3',
        RadioMode.AM => '4',
        RadioMode.FM or RadioMode.DataFM => '5',
        _ => null
    };
}
