// Stand-in for WSJT-X / JTDX on UDP: sends the datagrams it is told to (Qt QDataStream, big-endian, its own writer)
// and decodes and records the Reply, Halt Tx and Highlight Callsign datagrams the logger sends back.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace HamlogEx.Stubs;

/// <summary>A datagram the peer received: header plus its fields decoded in wire order.</summary>
public sealed record WsjtxPeerMessage(uint Schema, uint Type, string Id, IReadOnlyList<object?> Fields);

/// <summary>A WSJT-X client on a UDP socket (loopback unless another local address is given).</summary>
public sealed class WsjtxPeer : IDisposable
{
    // field layouts of the messages a server sends: t QTime, i qint32, d double, u quint32, s utf8,
    // b bool, y quint8, c QColor ("#RRGGBB", null when invalid)
    private static readonly Dictionary<uint, string> Layouts = new() { [4] = "tidussby", [8] = "b", [13] = "sccb" };

    private readonly UdpClient _udp;
    private readonly Channel<WsjtxPeerMessage> _received = Channel.CreateUnbounded<WsjtxPeerMessage>();
    private readonly CancellationTokenSource _cts = new();

    public WsjtxPeer(string id, IPAddress? bindAddress = null)
    {
        Id = id;
        _udp = new UdpClient(new IPEndPoint(bindAddress ?? IPAddress.Loopback, 0));
        _ = Task.Run(ReceiveLoopAsync);
    }

    public string Id { get; }
    public uint Magic { get; set; } = 0xADBCCBDA;
    public uint Schema { get; set; } = 3;
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Sends one message to 127.0.0.1:<paramref name="port"/>. Field types map to the wire:
    /// string → utf8 (null = null QByteArray), bool, byte, int → qint32, uint → quint32, ulong → quint64,
    /// double, TimeSpan → QTime, DateTime → QDateTime (UTC).
    /// </summary>
    public void Send(int port, uint type, params object?[] fields)
    {
        var w = new MemoryStream();
        void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); w.Write(b); }
        void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); w.Write(b); }
        void Str(string? s)
        {
            if (s is null) { U32(uint.MaxValue); return; }
            var bytes = Encoding.UTF8.GetBytes(s);
            U32((uint)bytes.Length);
            w.Write(bytes);
        }
        U32(Magic); U32(Schema); U32(type); Str(Id);
        foreach (var f in fields)
        {
            switch (f)
            {
                case null or string: Str((string?)f); break;
                case bool b: w.WriteByte(b ? (byte)1 : (byte)0); break;
                case byte y: w.WriteByte(y); break;
                case int i: U32(unchecked((uint)i)); break;
                case uint u: U32(u); break;
                case ulong l: U64(l); break;
                case double d: U64(unchecked((ulong)BitConverter.DoubleToInt64Bits(d))); break;
                case TimeSpan t: U32((uint)t.TotalMilliseconds); break;
                case DateTime dt:
                    U64((ulong)(dt.Date - DateTime.UnixEpoch.Date).Days + 2440588UL); // julian day
                    U32((uint)dt.TimeOfDay.TotalMilliseconds);
                    w.WriteByte(1); // Qt::UTC
                    break;
                default: throw new ArgumentException($"No QDataStream form for {f.GetType()}.");
            }
        }
        var datagram = w.ToArray();
        _udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>The next datagram received, or a <see cref="TimeoutException"/> after <paramref name="timeout"/>.</summary>
    public async Task<WsjtxPeerMessage> NextAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try { return await _received.Reader.ReadAsync(cts.Token); }
        catch (OperationCanceledException) { throw new TimeoutException("Nothing received from the logger."); }
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_cts.Token); }
            catch (Exception) { return; }
            _received.Writer.TryWrite(Decode(r.Buffer));
        }
    }

    private static WsjtxPeerMessage Decode(byte[] data)
    {
        var pos = 0;
        uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos)); pos += 4; return v; }
        ushort U16() { var v = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos)); pos += 2; return v; }
        string? Str()
        {
            var len = U32();
            if (len == uint.MaxValue) return null;
            var s = Encoding.UTF8.GetString(data, pos, (int)len);
            pos += (int)len;
            return s;
        }
        if (U32() != 0xADBCCBDA) throw new InvalidDataException("Bad magic from the logger.");
        var schema = U32();
        var type = U32();
        var id = Str() ?? string.Empty;
        var fields = new List<object?>();
        foreach (var kind in Layouts.GetValueOrDefault(type, string.Empty))
        {
            fields.Add(kind switch
            {
                't' => TimeSpan.FromMilliseconds(U32()),
                'i' => unchecked((int)U32()),
                'd' => BitConverter.Int64BitsToDouble(unchecked((long)((ulong)U32() << 32 | U32()))),
                'u' => U32(),
                's' => Str(),
                'b' => data[pos++] != 0,
                'y' => data[pos++],
                _ => Color(data[pos++], U16(), U16(), U16(), U16(), U16()),
            });
        }
        return new WsjtxPeerMessage(schema, type, id, fields);
    }

    private static string? Color(byte spec, ushort alpha, ushort r, ushort g, ushort b, ushort pad) =>
        spec == 1 ? $"#{r >> 8:X2}{g >> 8:X2}{b >> 8:X2}" : null; // 1 = QColor::Rgb, 0 = invalid

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}
