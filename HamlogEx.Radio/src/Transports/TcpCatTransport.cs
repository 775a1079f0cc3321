/*
 * Connects one TcpClient with a bounded wait; a background loop then hands every received chunk to
 * the base class through OnBytesReceived, while writes go straight to the stream and are flushed.
 * Open reconnects after the remote side drops by tearing down the old client first. Close cancels
 * the reader before disposing the stream and client, and it can be called repeatedly.
 */
using System.Net.Sockets;

namespace HamlogEx.Radio.Transports;

/// <summary>
/// CAT over TCP — used by rigctld (Hamlib's network daemon). One instance owns one socket.
/// </summary>
public sealed class TcpCatTransport : CatTransportBase
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _readCts;

    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public TcpCatTransport(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public override bool IsOpen => _client?.Connected ?? false;

    public override string Description => $"{_host}:{_port}";

    public override void Open()
    {
        if (IsOpen) return;
        Close(); // the remote end closed: release the old socket and reader before reconnecting

        var client = new TcpClient { NoDelay = true };
        try
        {
            // The token cancels a connect still pending after ConnectTimeout; the blocking
            // GetResult surfaces that as OperationCanceledException, rethrown below as
            // TimeoutException.
            using var cts = new CancellationTokenSource(ConnectTimeout);
            client.ConnectAsync(_host, _port, cts.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw new TimeoutException($"Connection to {_host}:{_port} timed out.");
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _client = client;
        _stream = _client.GetStream();
        _readCts = new CancellationTokenSource();

        // Fire-and-forget reader loop; ends when the socket closes or Close() is called.
        _ = Task.Run(() => ReadLoopAsync(_stream, _readCts.Token));
    }

    /// <summary>
    /// Takes the stream and token as arguments, so after a reconnect a loop from an earlier
    /// connection stays bound to its own, already cancelled, stream.
    /// </summary>
    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                // A zero-byte read ends the loop without calling Close.
                if (read == 0) break; // remote closed
                OnBytesReceived(buffer.AsSpan(0, read));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
                                        or OperationCanceledException or SocketException)
        {
            // Connection closed or torn down — the reader simply stops.
        }
    }

    public override async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Fails before Open or after Close, since both leave _stream null.
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");
        await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public override void Close()
    {
        _readCts?.Cancel();
        _readCts?.Dispose();
        _readCts = null;

        _stream?.Dispose();
        _stream = null;

        _client?.Dispose();
        _client = null;
    }
}
