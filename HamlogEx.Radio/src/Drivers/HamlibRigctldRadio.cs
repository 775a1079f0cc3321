/*
 * Drives a rigctld daemon as line-oriented text: each call takes RadioBase's exclusive channel,
 * drops stale input, writes one newline-terminated command and reads one reply line per field, two
 * for m. Replies go through ThrowIfError before use, and mode names map both ways via DecodeMode
 * and EncodeMode.
 */
using System.Globalization;

namespace HamlogEx.Radio.Drivers;

/// <summary>
/// Drive a radio through a running <c>rigctld</c> daemon over TCP, using Hamlib's
/// <c>F/f/M/m</c> command set.
/// </summary>
public sealed class HamlibRigctldRadio : RadioBase, IRadioTransmit
{
    public const string DriverId = "hamlib-rigctld";

    private const byte Lf = (byte)'\n';

    public HamlibRigctldRadio(RadioModelInfo model, Transports.ICatTransport transport)
        : base(model, transport) {}

    public override Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync<RadioState>(async ct =>
        {
            // Drops leftover bytes so the first line read below answers this f rather than an
            // earlier command.
            Transport.DiscardInput();

            await WriteAsciiAsync("f\n", ct).ConfigureAwait(false);
            var freq = await ReadAsciiAsync(Lf, ct).ConfigureAwait(false);
            ThrowIfError(freq);

            // rigctld's frequency verb nominally returns an integer Hz string. Keep only the
            // integral part if a daemon or proxy ever returns decimal text.
            var hzText = freq.Split('.')[0];
            // A reply like "14074000.000000" parses as 14074000; text that isn't an integer, or a
            // zero or negative value, is reported as a TimeoutException carrying the raw reply.
            if (!long.TryParse(hzText,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var hz) || hz <= 0)
            {
                throw new TimeoutException("Unexpected rigctld reply for 'f': '" + freq + "'.");
            }

            await WriteAsciiAsync("m\n", ct).ConfigureAwait(false);
            var mode = await ReadAsciiAsync(Lf, ct).ConfigureAwait(false);
            ThrowIfError(mode);
            // An empty line passes this check and decodes to Unknown; a purely numeric line such
            // as "2400" is rejected, so a number is never read as a mode name.
            if (mode.Length > 0 && mode.All(char.IsAsciiDigit))
                throw new TimeoutException("Unexpected rigctld reply for 'm': '" + mode + "'.");
            // m also returns the backend passband. Consume it to keep the TCP stream synchronized.
            await ReadAsciiAsync(Lf, ct).ConfigureAwait(false);

            return new RadioState(hz, DecodeMode(mode));
        }, cancellationToken);
    }

    public override Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync(async ct =>
        {
            Transport.DiscardInput();
            await WriteAsciiAsync("F " + frequencyHz.ToString(
                CultureInfo.InvariantCulture) + '\n', ct).ConfigureAwait(false);
            ThrowIfError(await ReadAsciiAsync(Lf, ct).ConfigureAwait(false));
        }, cancellationToken);
    }

    public override Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync(async ct =>
        {
            var hamlibMode = EncodeMode(mode);
            // Modes for which EncodeMode returns null, such as Unknown, send nothing and complete
            // without error.
            if (hamlibMode is null) return; // no rigctld equivalent for this mode

            Transport.DiscardInput();
            await WriteAsciiAsync("M " + hamlibMode + " 0\n", ct).ConfigureAwait(false);
            ThrowIfError(await ReadAsciiAsync(Lf, ct).ConfigureAwait(false));
        }, cancellationToken);
    }

    public bool CanSendCw => true;

    public Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default)
        => CommandAsync(transmit ? "T 1" : "T 0", ResponseTimeout, cancellationToken);

    public Task SendCwAsync(string text, CancellationToken cancellationToken = default)
    {
        var cw = CwText.Normalize(text);
        // Allows 150 ms per normalized character plus 2 s on top of ResponseTimeout, so a
        // 20-character message waits ResponseTimeout plus 5 s for the reply.
        var timeout = ResponseTimeout + TimeSpan.FromMilliseconds(150 * cw.Length + 2_000);
        return CommandAsync("b " + cw, timeout, cancellationToken, retry: false);
    }

    /// <summary>
    /// The C# literal is a single backslash followed by stop_morse, the long-form command name.
    /// </summary>
    public Task StopCwAsync(CancellationToken cancellationToken = default)
        => CommandAsync("\\stop_morse", ResponseTimeout, cancellationToken);

    private Task CommandAsync(string command, TimeSpan timeout, CancellationToken cancellationToken, bool retry = true)
        => ExclusiveAsync(async ct =>
        {
            Transport.DiscardInput();
            await WriteAsciiAsync(command + '\n', ct).ConfigureAwait(false);
            ThrowIfError(await ReadAsciiAsync(Lf, ct, timeout).ConfigureAwait(false));
        }, cancellationToken, retry);

    private static void ThrowIfError(string reply)
    {
        // Only a line starting "RPRT " other than "RPRT 0" counts as an error; data lines and
        // "RPRT 0" pass, and a reply such as "RPRT -1" becomes an InvalidOperationException.
        if (reply.StartsWith("RPRT ", StringComparison.Ordinal) && reply != "RPRT 0")
            throw new InvalidOperationException("rigctld error: " + reply);
    }

    /// <summary>
    /// Trimming and upper-casing make " usb" decode as USB; SAM and WFM fold into AM and FM, and
    /// any unlisted name gives Unknown.
    /// </summary>
    internal static RadioMode DecodeMode(string mode) => mode.Trim().ToUpperInvariant() switch
    {
        "LSB" => RadioMode.LSB,
        "USB" => RadioMode.USB,
        "CW" => RadioMode.CW,
        "CWR" => RadioMode.CWR,
        "AM" or "SAM" => RadioMode.AM,
        "FM" or "WFM" => RadioMode.FM,
        "RTTY" => RadioMode.RTTY,
        "RTTYR" => RadioMode.RTTYR,
        "PKTUSB" => RadioMode.DataUSB,
        "PKTLSB" => RadioMode.DataLSB,
        "PKTFM" => RadioMode.DataFM,
        _ => RadioMode.Unknown,
    };

    /// <summary>
    /// Not the inverse of DecodeMode for every value: AM and FM always encode as plain AM and FM,
    /// and modes with no entry give null, which SetModeAsync treats as nothing to send.
    /// </summary>
    internal static string? EncodeMode(RadioMode mode) => mode switch
    {
        RadioMode.LSB => "LSB",
        RadioMode.USB => "USB",
        RadioMode.CW => "CW",
        RadioMode.CWR => "CWR",
        RadioMode.AM => "AM",
        RadioMode.FM => "FM",
        RadioMode.RTTY => "RTTY",
        RadioMode.RTTYR => "RTTYR",
        RadioMode.DataUSB => "PKTUSB",
        RadioMode.DataLSB => "PKTLSB",
        RadioMode.DataFM => "PKTFM",
        _ => null,
    };
}
