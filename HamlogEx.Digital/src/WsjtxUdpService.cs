using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace HamlogEx.Digital;

/// <summary>Parsed WSJT-X 'QSO Logged' (type 5) packet.</summary>
public sealed record WsjtxQsoLogged(
	string Id,
	DateTime? TimeOffUtc,        // time_off — when the QSO ended
	string DxCall,
	string DxGrid,
	ulong TxFrequencyHz,
	string Mode,
	string ReportSent,
	string ReportReceived,
	string TxPower,
	string Comments,
	string Name,
	DateTime? TimeOnUtc,         // time_on — when the QSO started
	string OperatorCall,
	string MyCall,
	string MyGrid,
	string ExchangeSent,
	string ExchangeReceived,
	string PropagationMode) : WsjtxMessage(Id);

/// <summary>Parsed WSJT-X 'Logged ADIF' (type 12) packet — the very same QSO log.</summary>
public sealed record WsjtxLoggedAdif(string Id, string Adif) : WsjtxMessage(Id);

/// <summary>
/// The server side of the WSJT-X / JTDX UDP protocol: receives Status, Decode, QSO Logged and Close
/// datagrams, optionally relays every accepted datagram to a forward port, and sends Reply, Halt Tx
/// and Highlight Callsign back to the endpoint each client last sent from.
/// Events are raised on the receive thread.
/// </summary>
public sealed class WsjtxUdpService : IAsyncDisposable
{
    /// <summary>
    /// Endpoint and schema come from the latest datagram of that Id, so replies go to wherever the
    /// client last sent from, in its schema.
    /// </summary>
    private sealed record Client(IPEndPoint EndPoint, uint Schema);

    /// <summary>
    /// Ids are matched exactly, including case.
    /// </summary>
    private readonly ConcurrentDictionary<string, Client> _clients = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _udp;
    private UdpClient? _forward;
    private IPEndPoint? _forwardTo;
    private bool _allowRemote;
    private Task? _loop;

    public event EventHandler<WsjtxStatus>? StatusReceived;
    public event EventHandler<WsjtxDecode>? DecodeReceived;
    public event EventHandler<WsjtxQsoLogged>? QsoLogged;
    /// <summary>A client closed (type 6); the argument is its Id.</summary>
    public event EventHandler<string>? ClientClosed;
    public event EventHandler<Exception>? Error;

    /// <summary>Binds <paramref name="port"/> on every interface and starts receiving.</summary>
    /// <param name="multicastGroup">Group to join (empty = unicast only).</param>
    /// <param name="forwardPort">When above 0, every accepted datagram is relayed to this port on this machine.</param>
    /// <param name="allowRemote">Accept datagrams from other machines (otherwise loopback senders only).</param>
    /// <exception cref="SocketException">The port cannot be bound or the group joined.</exception>
    /// <exception cref="ArgumentException">The port or the group address is invalid.</exception>
    public void Start(int port, string? multicastGroup, int forwardPort, bool allowRemote)
    {
        IPAddress? group = null;
        // A null or blank group means unicast. An unparsable group throws before any socket
        // exists, so nothing has to be released.
        if (!string.IsNullOrWhiteSpace(multicastGroup) && !IPAddress.TryParse(multicastGroup.Trim(), out group))
            throw new ArgumentException($"Invalid multicast group: {multicastGroup}", nameof(multicastGroup));
        // IPv4 only; an IPv6 group would fail at the join.
        var udp = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            // other listeners (GridTracker, loggers) share a multicast port
            if (group is not null) udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // ReuseAddress only takes effect when set before Bind.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            if (group is not null) udp.JoinMulticastGroup(group);
        }
        catch
        {
            // Releases the port if the bind or join fails. Nothing has been stored in the fields
            // yet, so Start can be called again.
            udp.Dispose();
            throw;
        }
        if (forwardPort > 0)
        {
            // Relayed datagrams always go to loopback, whatever the sender was.
            _forwardTo = new IPEndPoint(IPAddress.Loopback, forwardPort);
            _forward = new UdpClient(AddressFamily.InterNetwork);
        }
        _allowRemote = allowRemote;
        _udp = udp;
        // The loop receives the local socket, so clearing _udp in DisposeAsync does not affect the
        // running loop.
        _loop = Task.Run(() => ReceiveLoopAsync(udp, _cts.Token));
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; } // Windows: ICMP from an earlier send
            catch (Exception ex)
            {
                // Cancellation from DisposeAsync ends the loop quietly. Any other receive failure
                // is reported once and then receiving stops for good.
                if (!ct.IsCancellationRequested) Error?.Invoke(this, ex);
                return;
            }
            // Remote senders are dropped before parsing and before relaying.
            if (!_allowRemote && !IPAddress.IsLoopback(received.RemoteEndPoint.Address)) continue;
            try
            {
                // Dispatch runs first, so a handler exception skips the relay for that datagram.
                // Datagrams that Parse rejects are still relayed.
                Dispatch(received.Buffer, received.RemoteEndPoint);
                if (_forward is not null) await _forward.SendAsync(received.Buffer, _forwardTo, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Error?.Invoke(this, ex); }
        }
    }

    private void Dispatch(byte[] datagram, IPEndPoint sender)
    {
        var message = WsjtxMessage.Parse(datagram, out var schema);
        if (message is null) return;
        // After Close the Id is forgotten and sends to it do nothing. Any other message adds or
        // refreshes the client.
        if (message is WsjtxClose) _clients.TryRemove(message.Id, out _);
        else _clients[message.Id] = new Client(sender, schema);
        switch (message)
        {
            case WsjtxStatus status: StatusReceived?.Invoke(this, status); break;
            case WsjtxDecode decode: DecodeReceived?.Invoke(this, decode); break;
            case WsjtxQsoLogged logged: QsoLogged?.Invoke(this, logged); break;
            case WsjtxClose: ClientClosed?.Invoke(this, message.Id); break;
        }
    }

    /// <summary>Halt Tx (type 8) to one client: stops transmitting now.</summary>
    public Task HaltTxAsync(string clientId) =>
        SendAsync(clientId, schema => WsjtxMessage.Header(schema, 8, clientId).WriteBool(false));

    /// <summary>Reply (type 4): answers a CQ/QRZ decode as a double-click on it would; echoes the decode's fields.</summary>
    public Task ReplyAsync(WsjtxDecode decode) =>
        SendAsync(decode.Id, schema => WsjtxMessage.Header(schema, 4, decode.Id)
            .WriteTime(decode.Time).WriteInt32(decode.Snr).WriteDouble(decode.DeltaTime).WriteUInt32(decode.DeltaFrequency)
            .WriteUtf8(decode.Mode).WriteUtf8(decode.Message).WriteBool(decode.LowConfidence).WriteByte(0)); // no modifier keys

    /// <summary>Highlight Callsign (type 13) to every known client; a null colour clears the highlight.</summary>
    public Task HighlightAsync(string call, (byte R, byte G, byte B)? background, (byte R, byte G, byte B)? foreground) =>
        Task.WhenAll(_clients.Keys.Select(id => SendAsync(id, schema => WsjtxMessage.Header(schema, 13, id)
            .WriteUtf8(call)
            .WriteColor(background?.R, background?.G, background?.B)
            .WriteColor(foreground?.R, foreground?.G, foreground?.B)
            .WriteBool(false)))); // every occurrence, not only the last

    /// <summary>Sends to the client's last endpoint with the schema it uses; nothing when the client is unknown.</summary>
    private async Task SendAsync(string clientId, Func<uint, QtDataWriter> build)
    {
        // Before Start, after dispose, or for an Id never heard from, this returns without
        // sending.
        if (_udp is not { } udp || !_clients.TryGetValue(clientId, out var client)) return;
        // The header uses the schema the client itself sent, not HighestSchema.
        await udp.SendAsync(build(client.Schema).ToArray(), client.EndPoint).ConfigureAwait(false);
    }

    /// <summary>Stops the receive loop and closes the sockets.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        // Closing the socket ends a pending ReceiveAsync. Awaiting the loop afterwards ensures no
        // event fires once this method returns.
        _udp?.Dispose();
        _forward?.Dispose();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _udp = null;
        _cts.Dispose();
    }
}
