/*
 * Controls a radio with fixed 5-byte binary frames: the last byte is the opcode and the first four
 * carry parameters. Setting frequency or mode is a write with no reply awaited. Reading state
 * sends the read opcode, then frames a fixed 5-byte reply holding packed-BCD frequency and a mode
 * byte. Each radio operation runs inside ExclusiveAsync. CW text is refused, and stopping CW only
 * releases PTT.
 */
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio.Drivers;

/// <summary>
/// Yaesu "classic" 5-byte CAT protocol (FT-817, FT-857, FT-897 …): commands are 5 bytes,
/// with no replies for frequency/mode set commands. Reads use the dedicated 5-byte read commands.
/// </summary>
public sealed class YaesuLegacyCatRadio : RadioBase, IRadioTransmit
{
    public const string DriverId = "yaesu-legacy";
    private const byte OpSetFrequency = 0x01;
    private const byte OpReadFreqMode = 0x03;
    private const byte OpSetMode = 0x07;

    public YaesuLegacyCatRadio(RadioModelInfo model, ICatTransport transport) : base(model, transport)
    {
    }

    public override Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            // Stale bytes are dropped first so the 5-byte frame read next is the reply to this
            // request rather than leftover input.
            Transport.DiscardInput();
            await Transport.WriteAsync(new byte[] { 0, 0, 0, 0, OpReadFreqMode }, ct).ConfigureAwait(false);
            var reply = await Transport.ReadFrameAsync(CatTransportBase.FixedLength(5), ResponseTimeout, ct)
                .ConfigureAwait(false);
            // Bytes 0 to 3 hold the frequency as BCD and byte 4 holds the mode code.
            return new RadioState(DecodeFrequency(reply.AsSpan(0, 4)), DecodeMode(reply[4]));
        }, cancellationToken);

    public override Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct =>
        {
            var cmd = new byte[5];
            EncodeFrequency(frequencyHz, cmd.AsSpan(0, 4));
            cmd[4] = OpSetFrequency;
            return Transport.WriteAsync(cmd, ct);
        }, cancellationToken);

    public override Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            var code = EncodeMode(mode);
            if (code is null)
                return;
            // The mode code goes in the first parameter byte and the other three stay zero.
            await Transport.WriteAsync(new[] { code.Value, (byte)0, (byte)0, (byte)0, OpSetMode }, ct)
                .ConfigureAwait(false);
        }, cancellationToken);

    public bool CanSendCw => false;

    public Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            Transport.DiscardInput();
            await Transport.WriteAsync(new[]
            {
                (byte)0, (byte)0, (byte)0, (byte)0,
                (byte)(transmit ? 0x08 : 0x88)   // 0x08 = PTT on, 0x88 = PTT off
            }, ct).ConfigureAwait(false);
            // After a short pause, anything the radio sent back is discarded so it cannot be
            // framed as the reply to a later read.
            await Task.Delay(30, ct).ConfigureAwait(false);
            Transport.DiscardInput();
        }, cancellationToken);

    public Task SendCwAsync(string text, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("This radio cannot send CW text over CAT.");

    public Task StopCwAsync(CancellationToken cancellationToken = default) => SetPttAsync(false, cancellationToken);

    // ---------------------------------------------------------- encoding -----

    /// <summary>4 BCD bytes, MSB first, in units of 10 Hz ("01420000" → 14200 kHz → 14200000 Hz).</summary>
    internal static long DecodeFrequency(ReadOnlySpan<byte> bcd)
    {
        // Each byte adds two decimal digits in tens of Hz: bytes 01 42 00 00 give 1, 142, 14200,
        // then 1420000, and multiplying by 10 gives 14200000 Hz.
        long tens = 0;
        foreach (var b in bcd)
            tens = tens * 100 + (b >> 4 & 0x0F) * 10 + (b & 0x0F);
        return tens * 10;
    }

    internal static void EncodeFrequency(long hz, Span<byte> dest)
    {
        // Digits fill from the last byte backward, two per byte, and the remainder below 10 Hz is
        // dropped. For example, 14200000 Hz becomes 1420000 tens, encoded as 01 42 00 00. Four
        // bytes hold only eight digits, so higher digits are not written.
        var tens = hz / 10;
        for (var i = dest.Length - 1; i >= 0; i--)
        {
            var lo = (byte)(tens % 10);
            tens /= 10;
            var hi = (byte)(tens % 10);
            tens /= 10;
            dest[i] = (byte)(hi << 4 | lo);
        }
    }

    /// <summary>
    /// The high bit is masked off before matching, so 0x82 decodes like 0x02. Both 0x06 and 0x08
    /// read back as FM.
    /// </summary>
    internal static RadioMode DecodeMode(byte code) => (code & 0x7F) switch
    {
        0x00 => RadioMode.LSB,
        0x01 => RadioMode.USB,
        0x02 => RadioMode.CW,
        0x03 => RadioMode.CWR,
        0x04 => RadioMode.AM,
        0x06 => RadioMode.FM,
        0x08 => RadioMode.FM,
        0x0A => RadioMode.DataUSB,
        0x0C => RadioMode.DataFM,
        _ => RadioMode.Unknown
    };

    /// <summary>
    /// RTTY, RTTYR, DataLSB and DataUSB all write 0x0A, which reads back as DataUSB. FM is written
    /// as 0x08.
    /// </summary>
    internal static byte? EncodeMode(RadioMode mode) => mode switch
    {
        RadioMode.LSB => 0x00,
        RadioMode.USB => 0x01,
        RadioMode.CW => 0x02,
        RadioMode.CWR => 0x03,
        RadioMode.AM => 0x04,
        RadioMode.FM => 0x08,
        RadioMode.RTTY or RadioMode.RTTYR or RadioMode.DataLSB or RadioMode.DataUSB => 0x0A,
        RadioMode.DataFM => 0x0C,
        _ => null
    };
}
