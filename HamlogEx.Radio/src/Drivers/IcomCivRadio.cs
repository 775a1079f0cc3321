namespace HamlogEx.Radio.Drivers;

/// <summary>
/// Icom CI-V BCD frame driver.
///
/// Reads and sets the dial frequency and mode, keys PTT, sends CW, and handles the
/// transceive frames (cmd 0x00/0x01) the radio emits when Auto Information is enabled.
///
/// <para>Model-profile knobs (all optional):
/// <c>civAddress</c> — radio address (default 0x94);
/// <c>controllerAddress</c> — host address (default 0xE0);
/// <c>freqBytes</c> — 5 or 6 BCD bytes for the frequency.</para>
/// </summary>
public sealed class IcomCivRadio : RadioBase, IRadioTransmit
{
    public const string DriverId = "icom-civ";

    private const byte Preamble = 0xFE;
    private const byte EndOfMessage = 0xFD;
    private const byte Ok = 0xFB;
    private const byte Ng = 0xFA;

    private const byte CmdTransceiveFreq = 0x00;
    private const byte CmdTransceiveMode = 0x01;
    private const byte CmdReadFreq = 0x03;
    private const byte CmdReadMode = 0x04;
    private const byte CmdSetFreq = 0x05;
    private const byte CmdSetMode = 0x06;

    private readonly byte _radioAddress;
    private readonly byte _controllerAddress;

    public IcomCivRadio(RadioModelInfo model, Transports.ICatTransport transport)
        : base(model, transport)
    {
        // Both addresses fall back to 0x94 and 0xE0 when the profile omits them.
        _radioAddress = model.GetHexByteParameter("civAddress", 0x94);
        _controllerAddress = model.GetHexByteParameter("controllerAddress", 0xE0);
    }

    public override Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync<RadioState>(async ct =>
        {
            var freqReply = await TransactAsync([CmdReadFreq], CmdReadFreq, ct).ConfigureAwait(false);

            // Reply layout: FE FE to from cmd data… FD, so BCD data begins at index 5 and the
            // frame ends before FD.
            var freqData = freqReply.AsSpan(5, freqReply.Length - 6);
            // Example: bytes 00 40 07 14 00 decode to 14,074,000 Hz.
            var hz = DecodeFrequency(freqData);

            var modeReply = await TransactAsync([CmdReadMode], CmdReadMode, ct).ConfigureAwait(false);
            // More than 6 bytes means at least one data byte after the command. Any byte after the
            // mode byte is ignored.
            var mode = modeReply.Length > 6 ? DecodeMode(modeReply[5]) : RadioMode.Unknown;

            return new RadioState(hz, mode);
        }, cancellationToken);
    }

    public override Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync(async ct =>
        {
            // The width is limited to 5 or 6 bytes, i.e. 10 or 12 digits. Digits beyond that width
            // are dropped by EncodeFrequency.
            var bytes = Math.Clamp(Model.GetIntParameter("freqBytes", 5), 5, 6);
            var payload = new byte[1 + bytes];
            payload[0] = CmdSetFreq;
            EncodeFrequency(frequencyHz, payload.AsSpan(1, bytes));
            // A set command is answered with FB (OK), not with an echo of its command byte.
            var reply = await TransactAsync(payload, Ok, ct).ConfigureAwait(false);
            EnsureOk(reply);
        }, cancellationToken);
    }

    public override Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default)
    {
        return ExclusiveAsync(async ct =>
        {
            var code = EncodeMode(mode);
            if (code is null) return;
            var reply = await TransactAsync([CmdSetMode, code.Value], Ok, ct).ConfigureAwait(false);
            EnsureOk(reply);
        }, cancellationToken);
    }

    public bool CanSendCw => true;

    public Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default)
        => ExclusiveAsync(async ct =>
        {
            // Command 1C, subcommand 00 with data 01 keys the transmitter and 00 unkeys it.
            var reply = await TransactAsync(
                    [0x1C, 0x00, (byte)(transmit ? 0x01 : 0x00)], Ok, ct)
                .ConfigureAwait(false);
            EnsureOk(reply);
        }, cancellationToken);

    public Task SendCwAsync(string text, CancellationToken cancellationToken = default)
    {
        // CI-V command 0x17 accepts up to 30 CW characters per command.
        var chunks = CwText.Chunks(CwText.Normalize(text), 30).ToList();
        var next = 0;
        return ExclusiveAsync(async ct =>
        {
            // Resume at the first unsent chunk if a send times out and the
            // dispatcher retries — the radio may already have keyed earlier
            // chunks, and resending them would just repeat (and garble) audio.
            for (; next < chunks.Count; next++)
            {
                var chunk = chunks[next];
                // Cancellation is honoured only between chunks; a chunk already sent still plays.
                ct.ThrowIfCancellationRequested();
                var payload = new byte[1 + chunk.Length];
                payload[0] = 0x17;
                // Encoding.ASCII writes '?' for any character outside ASCII.
                System.Text.Encoding.ASCII.GetBytes(chunk, 0, chunk.Length, payload, 1);
                var reply = await TransactAsync(payload, Ok, ct).ConfigureAwait(false);
                EnsureOk(reply);
            }
        }, cancellationToken);
    }

    public Task StopCwAsync(CancellationToken cancellationToken = default)
        => ExclusiveAsync(async ct =>
        {
            // 0x17 FF is Icom's keyer abort.
            var reply = await TransactAsync([0x17, 0xFF], Ok, ct).ConfigureAwait(false);
            EnsureOk(reply);
        }, cancellationToken);

    private async Task<byte[]> TransactAsync(byte[] payload, byte expectedCommand, CancellationToken ct)
    {
        var frame = BuildFrame(_radioAddress, _controllerAddress, payload);

        // Drops earlier frames, including transceive frames still queued, so they are not taken as
        // the reply.
        Transport.DiscardInput();
        await Transport.WriteAsync(frame, ct).ConfigureAwait(false);

        // A single deadline covers every read, so echoes and broadcasts do not extend the wait.
        var deadline = DateTime.UtcNow + ResponseTimeout;
        while (true)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException("CI-V response timeout.");

            var raw = await Transport.ReadFrameAsync(
                    Transports.CatTransportBase.Terminator(EndOfMessage), remaining, ct)
                .ConfigureAwait(false);

            // Checked on the raw frame before trimming, so a collision marker ahead of the
            // preamble still counts.
            if (IsCollision(raw)) throw new CatCollisionException();

            var msg = TrimToPreamble(raw);
            if (msg is null) continue; // keep listening until end-of-message and timeout

            // TrimToPreamble guarantees at least 6 bytes, so indices 2 to 4 exist.
            var to = msg[2];
            var from = msg[3];
            var cmd = msg[4];

            // Ignore our own echo on a shared single-wire bus.
            if (from == _controllerAddress) continue;

            // AI push from the radio (broadcast) — report it and keep waiting for the reply.
            if (to == 0x00 && from == _radioAddress)
            {
                HandleTransceive(msg);
                continue;
            }

            // Frames between other devices on the bus are skipped.
            if (to != _controllerAddress || from != _radioAddress) continue;

            if (cmd == Ng) throw new InvalidOperationException("The radio rejected the command (NG).");
            // For reads the reply repeats the read command byte; for sets expectedCommand is Ok
            // and FB ends the wait.
            if (cmd == expectedCommand || (expectedCommand == Ok && cmd == Ok)) return msg;
        }
    }

    private void HandleTransceive(byte[] msg)
    {
        // 11 bytes means 6 of framing plus at least 5 BCD bytes.
        if (msg[4] == CmdTransceiveFreq && msg.Length >= 11)
        {
            RaiseUnsolicitedState(new RadioState(
                DecodeFrequency(msg.AsSpan(5, msg.Length - 6)), RadioMode.Unknown));
        }
        else if (msg[4] == CmdTransceiveMode && msg.Length >= 7)
        {
            // This frame carries no frequency, so 0 is passed with the mode.
            RaiseUnsolicitedState(new RadioState(0, DecodeMode(msg[5])));
        }
    }

    private static void EnsureOk(byte[] reply)
    {
        // Index 4 is the command byte of the returned frame.
        if (reply[4] != Ok) throw new InvalidOperationException("Unexpected CI-V reply.");
    }

    internal static bool IsCollision(byte[] raw)
    {
        // A FC FC pair anywhere in the frame means a bus collision.
        for (var i = 0; i + 1 < raw.Length; i++)
            if (raw[i] == 0xFC && raw[i + 1] == 0xFC) return true; // 0xFC 0xFC
        return false;
    }

    /// <summary>
    /// Discard any echoed request or stale bytes and return from the real radio preamble onward.
    /// A valid Icom response has at least preamble, preamble, to, from, command,
    /// and end-of-message; anything shorter yields null.
    /// </summary>
    internal static byte[]? TrimToPreamble(byte[] raw)
    {
        for (var i = 0; i + 1 < raw.Length; i++)
        {
            if (raw[i] != Preamble || raw[i + 1] != Preamble) continue;
            // Only the first FE FE pair is examined. If it is too short the result is null, even
            // when a later pair exists.
            var firstPreamble = i;

            // Skip a run of extra preambles so the frame stays aligned.
            while (firstPreamble + 2 < raw.Length && raw[firstPreamble + 2] == Preamble) firstPreamble++;
            var remaining = raw.Length - firstPreamble;
            // At least 6 bytes: two preambles, to, from, command and FD. The result is a new array
            // starting at the preamble.
            return remaining >= 6 ? raw[firstPreamble..] : null;
        }
        return null;
    }

    /// <summary>Build a complete CI-V frame: FE FE to from payload FD.</summary>
    internal static byte[] BuildFrame(byte to, byte from, ReadOnlySpan<byte> payload)
    {
        // The frame is the payload plus 5 bytes: two preambles, to, from and FD.
        var frame = new byte[payload.Length + 5];
        frame[0] = Preamble;
        frame[1] = Preamble;
        frame[2] = to;
        frame[3] = from;
        payload.CopyTo(frame.AsSpan(4));
        frame[^1] = EndOfMessage;
        return frame;
    }

    /// <summary>Decode packed BCD, least-significant byte first, into Hz.</summary>
    internal static long DecodeFrequency(ReadOnlySpan<byte> bcd)
    {
        long hz = 0;
        long scale = 1;
        foreach (var b in bcd)
        {
            // The low nibble is the lower digit. Example: 0x14 at byte 3 adds 4 × 10^6 + 1 × 10^7.
            hz += (b & 0x0F) * scale;
            scale *= 10;
            hz += ((b >> 4) & 0x0F) * scale;
            scale *= 10;
        }
        return hz;
    }

    /// <summary>Encode Hz into packed BCD, least-significant byte first.</summary>
    internal static void EncodeFrequency(long hz, Span<byte> dest)
    {
        for (var i = 0; i < dest.Length; i++)
        {
            // Example: 14074000 into 5 bytes gives 00 40 07 14 00. Digits beyond 2 × dest.Length
            // are lost.
            var lo = (byte)(hz % 10);
            hz /= 10;
            var hi = (byte)(hz % 10);
            hz /= 10;
            dest[i] = (byte)((hi << 4) | lo);
        }
    }

    /// <summary>
    /// 0x06 reads as FM, so writing that mode back sends 0x05.
    /// </summary>
    internal static RadioMode DecodeMode(byte code) => code switch
    {
        0x00 => RadioMode.LSB,
        0x01 => RadioMode.USB,
        0x02 => RadioMode.AM,
        0x03 => RadioMode.CW,
        0x04 => RadioMode.RTTY,
        0x05 => RadioMode.FM,
        0x06 => RadioMode.FM, // WFM
        0x07 => RadioMode.CWR,
        0x08 => RadioMode.RTTYR,
        0x17 => RadioMode.DV,
        _ => RadioMode.Unknown,
    };

    /// <summary>
    /// Data modes send the plain mode code, so reading back returns LSB, USB or FM.
    /// </summary>
    internal static byte? EncodeMode(RadioMode mode) => mode switch
    {
        RadioMode.LSB or RadioMode.DataLSB => 0x00,
        RadioMode.USB or RadioMode.DataUSB => 0x01,
        RadioMode.AM => 0x02,
        RadioMode.CW => 0x03,
        RadioMode.RTTY => 0x04,
        RadioMode.FM or RadioMode.DataFM => 0x05,
        RadioMode.CWR => 0x07,
        RadioMode.RTTYR => 0x08,
        RadioMode.DV => 0x17,
        _ => null,
    };
}
