/*
 * Runs a line-oriented TCP session with a DX cluster. ConnectAsync first closes any earlier
 * session, then opens the socket and starts a background read loop. The loop uses TelnetLineBuffer
 * to turn bytes into lines, raises each line and any parsed spot as events, and logs in once when
 * the unfinished text looks like a login prompt. DisconnectAsync shares the socket, stream,
 * cancellation source and reader task with ConnectAsync; it cancels, closes, waits for the reader
 * and clears them. The events are raised on the background reader task, not on the caller's
 * context.
 */
using System.Net.Sockets;
using System.Text;

namespace HamlogEx.Core.Online;

public sealed class DxClusterClient : IAsyncDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _reader;

    public event Action<string>? LineReceived;
    public event Action<DxSpot>? SpotReceived;

    /// <summary>Raised on remote disconnection or a read error (not for explicit DisconnectAsync).</summary>
    public event Action<Exception?>? Disconnected;

    public bool IsConnected => _tcp?.Connected == true;

    /// <summary>
    /// Connects and starts the reader, which sends the callsign and login commands
    /// once a login prompt has been received.
    /// </summary>
    public async Task ConnectAsync(
        string host,
        int port,
        string callsign,
        IEnumerable<string>? loginCommands = null,
        CancellationToken ct = default)
    {
        // Closing the previous session first ensures only one reader task uses these fields at a
        // time.
        await DisconnectAsync().ConfigureAwait(false);

        var tcp = new TcpClient();
        try
        {
            // The connect attempt stops on the caller's cancellation or after 15 seconds,
            // whichever comes first. This source is disposed once the connect finishes, so later
            // reads are not affected.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // If the connect fails, the fields stay null, so IsConnected is false and SendAsync
            // does nothing.
            tcp.Dispose();
            throw;
        }

        _tcp = tcp;
        _stream = tcp.GetStream();
        _cts = new CancellationTokenSource();

        // Blank commands are dropped and the rest are copied into a list. Later changes to the
        // caller's sequence therefore do not change the login.
        var commands = (loginCommands ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToList();

        // The reader runs on the thread pool and gets the stream and token assigned just above.
        _reader = Task.Run(() => ReadLoopAsync(_stream, callsign, commands, _cts.Token));
    }

    public async Task SendAsync(string line, CancellationToken ct = default)
    {
        if (_stream is null)
            return;
        // Every line is sent with a CRLF ending and encoded as ASCII, so non-ASCII characters are
        // sent as '?'.
        var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
        await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    private async Task ReadLoopAsync(
        NetworkStream stream, string callsign, List<string> commands, CancellationToken ct)
    {
        // The buffer keeps any unfinished text from one read to the next.
        var buffer = new TelnetLineBuffer();
        var data = new byte[4096];
        var loggedIn = false;
        Exception? error = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await stream.ReadAsync(data, ct).ConfigureAwait(false);

                // A zero-byte read means the remote side closed. The loop ends and Disconnected is
                // raised with a null exception.
                if (n == 0)
                    break; // remote closed

                foreach (var line in buffer.Append(data.AsSpan(0, n)))
                {
                    LineReceived?.Invoke(line);
                    // Each complete line is raised as text first and then parsed as a spot,
                    // stamped with the current UTC time. Lines that parse to null raise only
                    // LineReceived.
                    var spot = DxSpotParser.Parse(line, DateTime.UtcNow);
                    if (spot is not null)
                        SpotReceived?.Invoke(spot);
                }

                // A prompt usually has no line ending, so it stays in the pending text instead of
                // arriving as a complete line. It is tested only before login, and only when the
                // pending text is 256 characters or fewer.
                if (!loggedIn
                    && buffer.PendingLength <= 256
                    && DxSpotParser.IsLoginPrompt(buffer.Pending))
                {
                    // The prompt is echoed and then cleared, so it does not come out again at the
                    // start of the next line.
                    LineReceived?.Invoke(buffer.Pending); // echo the prompt
                    buffer.ClearPending();
                    loggedIn = true;
                    // The callsign is sent first, then each trimmed command in order, at most once
                    // per connection.
                    await SendAsync(callsign, ct).ConfigureAwait(false);
                    foreach (var c in commands)
                        await SendAsync(c.Trim(), ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // Errors after cancellation come from DisconnectAsync closing the socket, so they are
            // not reported.
            if (!ct.IsCancellationRequested)
                error = e;
        }

        // Disconnected is raised only when the loop ends without cancellation, so an explicit
        // DisconnectAsync never raises it.
        if (!ct.IsCancellationRequested)
            Disconnected?.Invoke(error);
    }

    public async Task DisconnectAsync()
    {
        // Cancelling before the close lets the reader see the cancelled token and skip
        // Disconnected. Closing the socket also ends a pending ReadAsync.
        _cts?.Cancel();
        try
        {
            _tcp?.Close();
        }
        catch (SocketException)
        {
        }

        if (_reader is not null)
        {
            try
            {
                // Every reader exception is swallowed here, so the fields below are always
                // cleared. A second call with nothing connected does nothing.
                await _reader.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        _cts?.Dispose();
        _cts = null;
        _reader = null;
        _stream = null;
        _tcp = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }
}
