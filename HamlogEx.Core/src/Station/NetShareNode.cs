/*
 * Shares QSOs and chat between stations over TCP, as either a host accepting many peers or a
 * client holding one server connection. Each connection runs a read loop that parses one message
 * per line and hands it to HandleAsync. A mutual handshake comes first: the host sends a challenge
 * nonce, the client answers hello with its own nonce and a passphrase-keyed proof, and the host
 * replies welcome with its own proof. Until that finishes, lines are capped at the handshake
 * length and the whole exchange must end within 10 s. After that, the host raises events, relays
 * traffic to the other peers and pushes the peer list, while a client only raises events. _gate
 * guards the peer list and names, and StopCoreAsync tears everything down once.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Station;

public sealed class NetShareNode : IAsyncDisposable
{
    /// <summary>
    /// Caps on connections still in the handshake: 8 unaccepted peers in total and 4 from one
    /// address; any extra connection is closed right after accept.
    /// </summary>
    private const int MaxPendingPeers = 8;
    private const int MaxPendingPerAddress = 4;

    /// <summary>
    /// Used only when a client stores a received peer list, which it trims to MaxPeers + 1 names.
    /// </summary>
    private const int MaxPeers = 32;

    public string Operator { get; set; } = string.Empty;

    /// <summary>
    /// A send that does not finish within this time counts as a failed peer.
    /// </summary>
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    private readonly bool _isHost;
    private readonly string _host;
    private readonly int _port;
    private readonly string _station;
    /// <summary>
    /// Derived from the passphrase; it is the only input both sides share for creating and checking
    /// proofs.
    /// </summary>
    private readonly byte[] _key;
    private readonly List<Peer> _peers = [];
    /// <summary>
    /// Guards _peers and _peerNames; sends and event calls happen after the lock is released.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// On the host there is one Peer per client, and Accepted turns true only after a valid hello.
    /// A client's single server Peer uses the nonce fields and never sets Accepted.
    /// </summary>
    private sealed class Peer
    {
        public required TcpClient Tcp { get; init; }
        public required StreamWriter Writer { get; init; }
        /// <summary>
        /// Volatile because the read loop checks it outside _gate while broadcasts and accept
        /// counting read it under the lock.
        /// </summary>
        private volatile bool _accepted;
        public bool Accepted { get => _accepted; set => _accepted = value; }
        public BoundedLineReader? Reader { get; set; }
        public IPAddress? Address { get; init; }
        public string Station { get; set; } = "?";
        public string Operator { get; set; } = string.Empty;
        public string ServerNonce { get; set; } = string.Empty;
        public string ClientNonce { get; set; } = string.Empty;
        /// <summary>
        /// Serializes writes to this peer, so concurrent broadcasts cannot interleave lines on the
        /// stream.
        /// </summary>
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
    }

    private TcpListener? _listener;
    private Peer? _server;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Client only: stays false until the host's welcome proof checks out, and BroadcastAsync sends
    /// nothing before then.
    /// </summary>
    private volatile bool _serverVerified;
    private IPAddress _bind = IPAddress.Any;
    /// <summary>
    /// The operator name sent in the handshake hello; after welcome it is compared with Operator to
    /// catch changes made meanwhile.
    /// </summary>
    private string _helloOperator = string.Empty;

    private NetShareNode(bool isHost, string host, int port, string station, string passphrase)
    {
        // A null passphrase counts as empty, so it fails this length check.
        if ((passphrase ?? string.Empty).Length < NetShareProtocol.MinPassphraseLength)
            throw new ArgumentException($"The passphrase must be at least {NetShareProtocol.MinPassphraseLength} characters.", nameof(passphrase));
        _isHost = isHost;
        _host = host;
        _port = port;
        var stationName = NetShareProtocol.Limit(station, NetShareProtocol.MaxNameLength);
        // An empty or all-trimmed station name falls back to the machine name, capped to the same
        // length.
        _station = stationName.Length == 0 ? NetShareProtocol.Limit(Environment.MachineName, NetShareProtocol.MaxNameLength) : stationName;
        _key = NetShareProtocol.KeyOf(passphrase);
    }

    public static NetShareNode CreateHost(int port, string station, string passphrase, IPAddress? bind = null) => new(true, string.Empty, port, station, passphrase) { _bind = bind ?? IPAddress.Any };

    public static NetShareNode CreateClient(string host, int port, string station, string passphrase) => new(false, host, port, station, passphrase);

    public bool IsHost => _isHost;

    public string Station => _station;

    /// <summary>
    /// The host rebuilds this in UpdatePeers, and a client replaces it from "peers" messages. Peers
    /// returns a copy taken under the lock.
    /// </summary>
    private List<string> _peerNames = [];

    public IReadOnlyList<string> Peers
    {
        get
        {
            lock (_gate)
                return [.. _peerNames];
        }
    }

    public bool IsRunning => _cts is not null;

    public event Action<Qso, string>? QsoReceived;
    public event Action<string, string>? ChatReceived;
    public event Action<IReadOnlyList<string>>? PeersChanged;
    public event Action<string>? Stopped;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // _cts doubles as the running flag, so a second start is a no-op.
        if (_cts is not null)
            return;
        var cts = new CancellationTokenSource();
        if (_isHost)
        {
            var listener = new TcpListener(_bind, _port);
            // If the listener cannot start, the exception propagates and the node stays stopped
            // with no token source kept.
            try { listener.Start(); } catch { cts.Dispose(); throw; }
            _listener = listener;
            _cts = cts;
            UpdatePeers();
            // The accept loop runs in the background, and StartAsync returns once listening has
            // begun.
            _ = Task.Run(() => AcceptLoopAsync(listener, cts.Token));
        }
        else
        {
            var tcp = new TcpClient();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The connect must finish within 10 s or before the caller cancels, whichever
                // comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await tcp.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
            }
            catch { tcp.Dispose(); cts.Dispose(); throw; }
            var stream = tcp.GetStream();
            var peer = new Peer
            {
                Tcp = tcp,
                Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true }
            };
            _server = peer;
            // The read loop drives the handshake from here, starting when the host's challenge
            // arrives.
            _serverVerified = false;
            _cts = cts;
            _ = Task.Run(() => ReadLoopAsync(peer, cts.Token));
        }
    }

    public Task SendQsoAsync(Qso q) => BroadcastAsync(new NetShareMessage
    {
        Type = "qso",
        From = _station,
        Operator = OperatorLimited,
        Adif = NetShareProtocol.ToAdif(q)
    }, null);

    public Task SendChatAsync(string text) => BroadcastAsync(
        new NetShareMessage { Type = "chat", From = _station, Text = NetShareProtocol.LimitText(text, NetShareProtocol.MaxChatLength) }, null);

    private string OperatorLimited => NetShareProtocol.Limit(Operator, NetShareProtocol.MaxNameLength);

    /// <summary>
    /// A client sends only to its server, and only once verified. The host snapshots its accepted
    /// peers under the lock, skips the originator and sends to all of them in parallel.
    /// </summary>
    private async Task BroadcastAsync(NetShareMessage m, Peer? except)
    {
        if (!_isHost)
        {
            var s = _server;
            if (s is not null && _serverVerified) await SendToAsync(s, m).ConfigureAwait(false);
            return;
        }
        Peer[] targets;
        lock (_gate)
            targets = [.. _peers.Where(p => p.Accepted && !ReferenceEquals(p, except))];
        await Task.WhenAll(targets.Select(p => SendToAsync(p, m))).ConfigureAwait(false);
    }

    private async Task SendToAsync(Peer p, NetShareMessage m)
    {
        await p.WriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A peer that stops draining its socket surfaces here as TimeoutException after 10 s.
            await p.Writer.WriteLineAsync(m.ToLine()).WaitAsync(WriteTimeout).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidOperationException or TimeoutException)
        {
            // A failed server connection is only closed, which makes the client's read loop fail
            // and stop the node. A failed host peer is removed from the list.
            if (ReferenceEquals(p, _server))
                try { p.Tcp.Dispose(); } catch (SocketException) { }
            else
                Drop(p);
        }
        finally { p.WriteLock.Release(); }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { break; }
            Peer? peer = null;
            lock (_gate)
            {
                var remote = ((IPEndPoint)c.Client.RemoteEndPoint!).Address;
                int total = _peers.Count(p => !p.Accepted);
                int perAddress = _peers.Count(p => !p.Accepted && remote.Equals(p.Address));
                // Only handshaking connections count toward the caps, so accepted peers never
                // block new ones.
                if (total < MaxPendingPeers && perAddress < MaxPendingPerAddress)
                {
                    peer = new Peer { Tcp = c, Address = remote, ServerNonce = NetShareProtocol.NewNonce(), Writer = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true } };
                    _peers.Add(peer);
                }
            }
            if (peer is null) { c.Dispose(); continue; }
            // The challenge and read loop run in their own task, so accepting continues while this
            // peer handshakes.
            _ = Task.Run(async () =>
            {
                await SendToAsync(peer, new NetShareMessage
                {
                    Type = "challenge",
                    From = _station,
                    Nonce = peer.ServerNonce
                }).ConfigureAwait(false);
                await ReadLoopAsync(peer, ct).ConfigureAwait(false);
            });
        }
    }

    private async Task ReadLoopAsync(Peer peer, CancellationToken ct)
    {
        string? error = null;
        try
        {
            // Starts at the small handshake limit; HandleAsync raises it to MaxLineLength only
            // after verification.
            var reader = new BoundedLineReader(peer.Tcp.GetStream(), NetShareProtocol.MaxHandshakeLineLength);
            peer.Reader = reader;
            // Created once per connection, so the whole handshake must finish in 10 s, not each
            // line.
            using var helloTimeout = new CancellationTokenSource(HandshakeTimeout);
            while (!ct.IsCancellationRequested)
            {
                bool verified = _isHost ? peer.Accepted : _serverVerified;
                string? line;
                if (!verified)
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, helloTimeout.Token);
                    try { line = await reader.ReadLineAsync(linked.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { error = _isHost || peer.ServerNonce.Length != 0 ? "handshake timeout" : "version"; break; }
                }
                else line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // Null means end of stream or an over-long line, and either one ends the
                // connection.
                if (line is null) break;
                var m = NetShareMessage.Parse(line);
                // Unparseable lines are skipped without closing the connection.
                if (m is null) continue;
                if (!await HandleAsync(peer, m).ConfigureAwait(false)) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { error = ex.Message; }
        // Cancellation means StopCoreAsync already ran the teardown, so nothing is left to clean
        // up.
        if (ct.IsCancellationRequested) return;
        // A lost host peer drops only that peer, but a client losing its server stops the whole
        // node with the reason.
        if (_isHost) Drop(peer);
        else await StopCoreAsync(error ?? "disconnected").ConfigureAwait(false);
    }

    private async Task<bool> HandleAsync(Peer peer, NetShareMessage m)
    {
        if (_isHost && !peer.Accepted)
        {
            // Before acceptance the host takes only a hello; anything else closes the connection.
            if (m.Type != "hello") return false;
            if (m.Version != NetShareProtocol.Version)
            {
                await SendToAsync(peer, new NetShareMessage { Type = "error", Text = "version" }).ConfigureAwait(false);
                return false;
            }
            var clientNonce = m.Nonce ?? string.Empty;
            // The client nonce must be 8 to 64 characters, and the proof must match label "c" over
            // the server's nonce and this client nonce.
            if (clientNonce.Length is < 8 or > 64 ||
                !NetShareProtocol.CheckProof(_key, "c", peer.ServerNonce, clientNonce, m.Proof))
            {
                await SendToAsync(peer, new NetShareMessage { Type = "error", Text = "passphrase" }).ConfigureAwait(false);
                return false;
            }
            var station = NetShareProtocol.Limit(m.From, NetShareProtocol.MaxNameLength);
            peer.Station = station.Length == 0 ? "?" : station;
            peer.Operator = NetShareProtocol.Limit(m.Operator, NetShareProtocol.MaxNameLength);
            peer.ClientNonce = clientNonce;
            peer.Reader?.SetMaxLineBytes(NetShareProtocol.MaxLineLength);
            // The host's proof uses label "s" over the same two nonces, so the client can check
            // the host also holds the passphrase.
            await SendToAsync(peer, new NetShareMessage { Type = "welcome", From = _station, Proof = NetShareProtocol.ProofOf(_key, "s", peer.ServerNonce, clientNonce) }).ConfigureAwait(false);
            // Set only after welcome is queued, so no broadcast snapshot can reach this peer
            // before its welcome.
            peer.Accepted = true;
            // The new peer is now counted as accepted, so this rebuild lists it and sends the list
            // to every accepted peer, including it.
            UpdatePeers();
            return true;
        }

        if (!_isHost && !_serverVerified)
        {
            switch (m.Type)
            {
                // The when guards fix the order: a challenge is taken only while no client nonce
                // exists, and a welcome only after hello has set one.
                case "challenge" when peer.ClientNonce.Length == 0:
                {
                    var serverNonce = m.Nonce ?? string.Empty;
                    if (serverNonce.Length is < 8 or > 64)
                        return false;
                    peer.ServerNonce = serverNonce;
                    peer.ClientNonce = NetShareProtocol.NewNonce();
                    _helloOperator = OperatorLimited;
                    await SendToAsync(peer, new NetShareMessage
                    {
                        Type = "hello",
                        From = _station,
                        Operator = OperatorLimited,
                        Nonce = peer.ClientNonce,
                        Proof = NetShareProtocol.ProofOf(_key, "c", serverNonce, peer.ClientNonce)
                    }).ConfigureAwait(false);
                    return true;
                }
                case "welcome" when peer.ClientNonce.Length > 0:
                    if (!NetShareProtocol.CheckProof(_key, "s", peer.ServerNonce, peer.ClientNonce, m.Proof))
                    {
                        await StopCoreAsync("passphrase").ConfigureAwait(false);
                        return false;
                    }
                    _serverVerified = true;
                    peer.Reader?.SetMaxLineBytes(NetShareProtocol.MaxLineLength);
                    // UpdateOperatorAsync sends nothing before verification, so an operator change
                    // made during the handshake is sent here.
                    if (OperatorLimited != _helloOperator)
                        await SendToAsync(peer, new NetShareMessage { Type = "hello", From = _station, Operator = OperatorLimited }).ConfigureAwait(false);
                    return true;
                // Known reasons pass through verbatim; any other error text is cut to 100
                // characters.
                case "error" when m.Text is "passphrase" or "version":
                    await StopCoreAsync(m.Text).ConfigureAwait(false);
                    return false;
                case "error":
                    await StopCoreAsync(NetShareProtocol.Limit(m.Text, 100)).ConfigureAwait(false);
                    return false;
                // Other messages before verification are ignored but keep the connection open.
                default:
                    return true;
            }
        }

        var from = NetShareProtocol.Limit(m.From, NetShareProtocol.MaxNameLength);
        if (from.Length == 0) from = "?";
        switch (m.Type)
        {
            case "qso":
                var q = NetShareProtocol.FromAdif(m.Adif);
                if (q is not null) QsoReceived?.Invoke(q, from);
                // Only the host relays, forwarding the original message to every accepted peer
                // except its sender.
                if (_isHost) await BroadcastAsync(m, peer).ConfigureAwait(false);
                break;
            case "chat":
                var text = NetShareProtocol.LimitText(m.Text, NetShareProtocol.MaxChatLength);
                ChatReceived?.Invoke(from, text);
                // The chat is rebuilt with the checked sender and shortened text before relaying,
                // not forwarded as received.
                if (_isHost) await BroadcastAsync(new NetShareMessage { Type = "chat", From = from, Text = text }, peer).ConfigureAwait(false);
                break;
            // Only clients take peer lists; a host ignores any it receives.
            case "peers" when !_isHost:
                lock (_gate)
                    _peerNames = (m.Peers ?? []).Take(MaxPeers + 1).Select(p => NetShareProtocol.Limit(p, 72)).ToList();
                PeersChanged?.Invoke(Peers);
                break;
            case "error" when !_isHost:
                await StopCoreAsync(m.Text is "passphrase" or "version" ? m.Text! : NetShareProtocol.Limit(m.Text, 100)).ConfigureAwait(false);
                return false;
            // A hello after acceptance carries only an operator change, as sent after welcome or
            // by UpdateOperatorAsync.
            case "hello" when _isHost:
                peer.Operator = NetShareProtocol.Limit(m.Operator, NetShareProtocol.MaxNameLength);
                UpdatePeers();
                break;
        }
        return true;
    }

    private void Drop(Peer p)
    {
        bool removed;
        lock (_gate) removed = _peers.Remove(p);
        try { p.Tcp.Dispose(); } catch (SocketException) { }
        // The list is rebuilt only if the peer was still listed, so repeated drops of one peer
        // broadcast once.
        if (removed && _isHost) UpdatePeers();
    }

    private void UpdatePeers()
    {
        if (!_isHost) return;
        List<string> names;
        lock (_gate)
        {
            // The host's own entry comes first with " *": station "ST1" and operator "OP1" give
            // "ST1 (OP1) *", followed by accepted peers only.
            names = [Label(_station, Operator) + " *", .. _peers.Where(p => p.Accepted).Select(p => Label(p.Station, p.Operator))];
            _peerNames = names;
        }
        PeersChanged?.Invoke(names);
        // Not awaited; a failed send drops that peer through SendToAsync.
        _ = BroadcastAsync(new NetShareMessage { Type = "peers", From = _station, Peers = names }, null);
    }

    /// <summary>
    /// A blank operator gives the bare station, so "ST1" with "" stays "ST1".
    /// </summary>
    private static string Label(string station, string op) => string.IsNullOrWhiteSpace(op) ? station : $"{station} ({op})";

    public async Task UpdateOperatorAsync(string op)
    {
        Operator = op;
        if (_isHost) UpdatePeers();
        else
        {
            var s = _server;
            // A verified client sends a nonce-less hello, which the host handles as an operator
            // update.
            if (s is not null && _serverVerified) await SendToAsync(s, new NetShareMessage { Type = "hello", From = _station, Operator = OperatorLimited }).ConfigureAwait(false);
        }
    }

    private async Task StopCoreAsync(string? reason)
    {
        // Swapping _cts to null lets only the first caller run the teardown; later or concurrent
        // calls return at once.
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts is null) return;
        cts.Cancel();
        _listener?.Stop(); _listener = null;
        List<Peer> all;
        lock (_gate) { all = [.. _peers]; _peers.Clear(); _peerNames = []; }
        // The server connection is held outside _gate, so it is added after the locked snapshot.
        if (_server is { } s) all.Add(s);
        _server = null;
        foreach (var p in all) { try { p.Tcp.Dispose(); } catch (SocketException) { } }
        cts.Dispose();
        // After this yield, Stopped handlers run outside the caller's synchronous part of the stop
        // call.
        await Task.Yield();
        // The reason is null for StopAsync and DisposeAsync.
        Stopped?.Invoke(reason!);
    }

    public Task StopAsync() => StopCoreAsync(null);

    public async ValueTask DisposeAsync() => await StopCoreAsync(null).ConfigureAwait(false);
}
