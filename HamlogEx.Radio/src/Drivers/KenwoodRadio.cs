using System.Globalization;
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio.Drivers;

/// <summary>
/// Kenwood-style CAT protocol: commands are two letters plus parameter, terminated by <c>;</c>.
/// </summary>
/// <remarks>
/// Commands used: <c>FA;</c>/<c>FA0000014200;</c> (frequency Hz), <c>MD;</c>/<c>MD3;</c> (mode, 1=LSB 2=USB 3=CW…),
/// <c>AI0;</c> (auto-info off so unsolicited status doesn't collide with replies), <c>TX;</c>/<c>RX;</c> (PTT),
/// <c>KY …              ;</c> (keyer: 24-char buffer).
/// </remarks>
public class KenwoodRadio : RadioBase, IRadioTransmit
{
    public const string DriverId = "kenwood";

    private readonly SemaphoreSlim _cwLock = new(1, 1);

    public KenwoodRadio(RadioModelInfo model, ICatTransport transport) : base(model, transport)
    {
    }

    /// <summary>Number of digits in the CAT frequency field (model parameter <c>freqDigits</c>, default 11).</summary>
    protected virtual int FrequencyDigits => Model.GetIntParameter("freqDigits", 11);

    /// <summary>
    /// Input is dropped before AI0 and again 50 ms after it. This keeps auto-info frames already
    /// sent before the radio switched reporting off from being read as the first query's reply.
    /// </summary>
    protected override Task OnConnectedAsync(CancellationToken ct) => ExclusiveAsync(async c =>
    {
        Transport.DiscardInput();
        await WriteAsciiAsync("AI0;", c).ConfigureAwait(false);   // no unsolicited replies
        await Task.Delay(50, c).ConfigureAwait(false);
        Transport.DiscardInput();
    }, ct);

    public override Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            // Both queries run under one exclusive hold, so no other command falls between the
            // frequency and mode reads. A timeout retries the whole pair.
            var fa = await QueryAsync("FA", ct).ConfigureAwait(false);
            var hz = ParseFrequency(fa);
            var md = await QueryAsync(ModeQueryCommand, ct).ConfigureAwait(false);
            return new RadioState(hz, DecodeMode(ParseModeChar(md)));
        }, cancellationToken);

    /// <summary>
    /// The field is zero-padded to FrequencyDigits. With the default 11, 14,200,000 Hz is sent as
    /// FA00014200000;.
    /// </summary>
    public override Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync(
            $"FA{frequencyHz.ToString(new string('0', FrequencyDigits), CultureInfo.InvariantCulture)};", ct),
            cancellationToken);

    public override Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(async ct =>
        {
            // A mode with no code sends nothing and returns without error.
            var code = EncodeMode(mode);
            if (code is null)
                return;
            await WriteAsciiAsync($"{ModeSetPrefix}{code.Value};", ct).ConfigureAwait(false);
            // Some sets need a data-mode flag after the mode (OM uses mode C/D/E instead).
            if (!UsesOmCommand && Model.GetParameter("dataCommand") is { Length: > 0 } dataCommand)
            {
                // Without OM, data modes share the plain mode code (DataUSB is 2, like USB), so
                // this flag alone marks them. Every non-data mode writes 0 to clear it.
                var data = mode is RadioMode.DataFM or RadioMode.DataLSB or RadioMode.DataUSB;
                await WriteAsciiAsync($"{dataCommand}{(data ? '1' : '0')};", ct).ConfigureAwait(false);
            }
        }, cancellationToken);

    public virtual bool CanSendCw => true;

    public virtual Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync(transmit ? "TX;" : "RX;", ct), cancellationToken);

    public virtual async Task SendCwAsync(string text, CancellationToken cancellationToken = default)
    {
        // Held for the whole message so chunks of two messages never interleave. The per-chunk
        // ExclusiveAsync still lets polling run between chunks.
        await _cwLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var chunk in CwText.Chunks(CwText.Normalize(text), 24))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // This wait can last up to 30 s, so cancellation is checked again after it.
                await WaitCwBufferAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Each KY command carries exactly 24 characters; a short final chunk is padded
                // with spaces.
                await ExclusiveAsync(ct => WriteAsciiAsync($"KY {chunk.PadRight(24)};", ct),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _cwLock.Release();
        }
    }

    /// <summary>Polls <c>KY;</c> until the keyer buffer is empty (with a safety timeout).</summary>
    private async Task WaitCwBufferAsync(CancellationToken ct)
    {
        // Capped at 30 s so a radio that keeps answering KY1 cannot block sending forever. The
        // next chunk is then sent anyway.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            string reply;
            try
            {
                // ExclusiveAsync retries timeouts first; if they still fail, the wait ends and
                // sending goes on.
                reply = await ExclusiveAsync(c => QueryAsync("KY", c), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return;
            }
            // Only KY1 keeps waiting; any other reply ends the wait.
            if (!reply.StartsWith("KY1", StringComparison.Ordinal))
                return;
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
    }

    public virtual Task StopCwAsync(CancellationToken cancellationToken = default) =>
        ExclusiveAsync(ct => WriteAsciiAsync("RX;", ct), cancellationToken);

    // ---------------------------------------------------------- protocol -----

    protected virtual string ModeQueryCommand => Model.GetParameter("modeCommand") ?? "MD";

    /// <summary>
    /// Shares the modeCommand parameter with the query, so "OM0" both reads and sets modes with OM,
    /// e.g. OM0D; for DataUSB.
    /// </summary>
    protected virtual string ModeSetPrefix => Model.GetParameter("modeCommand") ?? "MD";

    /// <summary>True when the mode is set with the OM command.</summary>
    private bool UsesOmCommand => ModeSetPrefix.StartsWith("OM", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sends a command and returns the reply that starts with its two-letter prefix, without <c>;</c>.</summary>
    protected async Task<string> QueryAsync(string command, CancellationToken ct)
    {
        // Stale input is dropped first so an earlier reply is not matched to this command.
        Transport.DiscardInput();
        await WriteAsciiAsync(command + ";", ct).ConfigureAwait(false);
        // Only the first two letters are matched, so "OM0" expects a reply starting with OM.
        var prefix = command[..2];
        var deadline = DateTime.UtcNow + ResponseTimeout;
        // Each read has its own ResponseTimeout, and the deadline is only checked between reads.
        // The total wait can therefore exceed it by up to one read.
        while (DateTime.UtcNow < deadline)
        {
            var reply = await ReadAsciiAsync((byte)';', ct).ConfigureAwait(false);
            // '?' is raised as TimeoutException so ExclusiveAsync retries it like a missing reply.
            if (reply.StartsWith('?'))
                throw new TimeoutException($"The radio returned '?' for '{command};' (busy).");
            if (reply.StartsWith(prefix, StringComparison.Ordinal))
                return reply.TrimEnd(';');
            // Otherwise it was something else (e.g. an unsolicited status echo); keep reading.
        }
        throw new TimeoutException($"No reply for '{command};'.");
    }

    /// <summary>"FA00014200000" → 14200000 Hz (digits after the 2-letter command, leading zeros dropped).</summary>
    protected static long ParseFrequency(string reply)
    {
        // Digits stop at the first non-digit. No digits, or a value too large for long, gives 0
        // rather than an exception.
        var digits = new string(reply.Skip(2).TakeWhile(char.IsDigit).ToArray());
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var hz) ? hz : 0;
    }

    /// <summary>Last character of a "MD3" style reply.</summary>
    protected static char ParseModeChar(string reply) => reply.Length > 0 ? reply[^1] : '\0';

    /// <summary>Mode code → <see cref="RadioMode"/> (Kenwood table; overridden by Yaesu).</summary>
    protected virtual RadioMode DecodeMode(char c) => c switch
    {
        '1' => RadioMode.LSB,
        '2' => RadioMode.USB,
        '3' => RadioMode.CW,
        '4' => RadioMode.FM,
        '5' => RadioMode.AM,
        '6' => RadioMode.RTTY,
        '7' => RadioMode.CWR,
        '9' => RadioMode.RTTYR,
        'C' => RadioMode.DataLSB,   // OM-style data modes
        'D' => RadioMode.DataUSB,
        'E' => RadioMode.DataFM,
        _ => RadioMode.Unknown
    };

    /// <summary>
    /// C/D/E are used only with the OM command. Otherwise DataLSB and DataUSB fall back to 1 and 2
    /// and DataFM to 4, and SetModeAsync sends the data flag separately. Unlisted modes such as DV
    /// give null.
    /// </summary>
    protected virtual char? EncodeMode(RadioMode mode) => UsesOmCommand && mode is RadioMode.DataFM or RadioMode.DataLSB or RadioMode.DataUSB
        ? mode switch { RadioMode.DataLSB => 'C', RadioMode.DataUSB => 'D', _ => 'E' }
        : mode switch
        {
            RadioMode.LSB or RadioMode.DataLSB => '1',
            RadioMode.USB or RadioMode.DataUSB => '2',
            RadioMode.CW => '3',
            RadioMode.FM => '4',
            RadioMode.AM => '5',
            RadioMode.RTTY => '6',
            RadioMode.CWR => '7',
            RadioMode.RTTYR => '9',
            RadioMode.DataFM => '4',
            _ => null
        };
}
