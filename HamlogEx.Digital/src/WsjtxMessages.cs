namespace HamlogEx.Digital;

/// <summary>Base record for a single WSJT-X UDP datagram payload.</summary>
public abstract record WsjtxMessage(string Id)
{
    /// <summary>Magic number that starts every WSJT-X datagram.</summary>
    internal const uint Magic = 0xADBCCBDA;

    /// <summary>Highest schema this side speaks (QDataStream Qt_5_4, as current WSJT-X).</summary>
    internal const uint HighestSchema = 3;

    /// <summary>
    /// Decodes one datagram (layout of WSJT-X <c>Network/NetworkMessage.hpp</c>).
    /// Returns null for a wrong magic, an unknown schema or a message type this side does not read;
    /// bytes after the known fields are ignored (new fields are only ever appended).
    /// </summary>
    /// <param name="schema">The sender's schema number.</param>
    /// <exception cref="EndOfStreamException">The datagram ends inside a field.</exception>
    internal static WsjtxMessage? Parse(byte[] datagram, out uint schema)
    {
        schema = 0;
        // Magic, schema and type take 4 bytes each, so anything under 12 bytes cannot hold a
        // header and is dropped without throwing.
        if (datagram.Length < 12) return null;
        var r = new QtDataReader(datagram);
        if (r.ReadUInt32() != Magic) return null;
        schema = r.ReadUInt32();
        // Schema 0 and anything above HighestSchema are refused. The out value still carries what
        // the sender wrote.
        if (schema is 0 or > HighestSchema) return null;
        var type = r.ReadUInt32();
        var id = r.ReadUtf8();
        // Fields appended by later senders read as empty when the datagram stops early. This only
        // works for trailing fields, because a missing middle field would shift every later read.
        string Opt() => r.AtEnd ? string.Empty : r.ReadUtf8(); // appended by later WSJT-X versions
        switch (type)
        {
            case 0:
                return new WsjtxHeartbeat(id, r.ReadUInt32(), Opt(), Opt());
            case 1:
            {
                var dialHz = r.ReadUInt64();
                var mode = r.ReadUtf8();
                var dxCall = r.ReadUtf8();
                r.ReadUtf8();  // report
                r.ReadUtf8();  // Tx mode
                r.ReadBool();  // Tx enabled
                // Report, Tx mode and Tx enabled are read only to advance past them; the next bool
                // is Transmitting. Example: 14074000 Hz / 1_000_000m gives exactly 14.074 MHz.
                return new WsjtxStatus(id, dialHz / 1_000_000m, mode, dxCall, r.ReadBool());
            }
            case 2:
                // C# evaluates arguments left to right, so argument order here is wire order. The
                // two trailing flags become false when the datagram ends before them.
                return new WsjtxDecode(id, r.ReadBool(), r.ReadTime(), r.ReadInt32(), r.ReadDouble(), r.ReadUInt32(),
                    r.ReadUtf8(), r.ReadUtf8(), !r.AtEnd && r.ReadBool(), !r.AtEnd && r.ReadBool());
            case 5:
                // As with type 2, argument order must match the wire layout exactly. The last six
                // strings may be absent and then read as empty.
                return new WsjtxQsoLogged(id, r.ReadDateTime(), r.ReadUtf8(), r.ReadUtf8(), r.ReadUInt64(), r.ReadUtf8(),
                    r.ReadUtf8(), r.ReadUtf8(), r.ReadUtf8(), r.ReadUtf8(), r.ReadUtf8(), r.ReadDateTime(),
                    Opt(), Opt(), Opt(), Opt(), Opt(), Opt());
            case 6:
                return new WsjtxClose(id);
            case 12:
                return new WsjtxLoggedAdif(id, r.ReadUtf8());
            // Every other type number yields null, and Dispatch drops it.
            default:
                return null;
        }
    }

    /// <summary>Starts an outgoing datagram: magic, schema, message type and the target client's Id.</summary>
    internal static QtDataWriter Header(uint schema, uint type, string id) =>
        new QtDataWriter().WriteUInt32(Magic).WriteUInt32(schema).WriteUInt32(type).WriteUtf8(id);
}

/// <summary>Periodic liveness announcement (type 0). <paramref name="MaxSchema"/> = highest protocol version supported.</summary>
public sealed record WsjtxHeartbeat(string Id, uint MaxSchema, string Version, string Revision) : WsjtxMessage(Id);

/// <summary>Client state (type 1). <paramref name="DialFrequencyMHz"/> is the wire dial frequency (Hz) in MHz.</summary>
public sealed record WsjtxStatus(string Id, decimal DialFrequencyMHz, string Mode, string DxCall, bool Transmitting)
    : WsjtxMessage(Id);

/// <summary>
/// One decoded message (type 2, fields in wire order). ALL.TXT tails use the Ids
/// <c>"ALL.TXT"</c> and <c>"JTDX ALL.TXT"</c> and add the dial frequency and date the file holds.
/// </summary>
public sealed record WsjtxDecode(
    string Id, bool IsNew, TimeSpan Time, int Snr, double DeltaTime, uint DeltaFrequency,
    string Mode, string Message, bool LowConfidence, bool OffAir) : WsjtxMessage(Id)
{
    /// <summary>Dial frequency (MHz) when the source states it (WSJT-X ALL.TXT); null for UDP decodes.</summary>
    public decimal? DialFrequencyMHz { get; init; }

    /// <summary>UTC date of the decode when the source states it (ALL.TXT).</summary>
    public DateTime? DateUtc { get; init; }

    /// <summary>The message text split into CQ / calls / grid / report.</summary>
    public DecodedText Parsed => DecodedText.Parse(Message);
}

/// <summary>The client is shutting down (type 6).</summary>
public sealed record WsjtxClose(string Id) : WsjtxMessage(Id);
