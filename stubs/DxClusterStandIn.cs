// DX クラスタ（DXSpider などの telnet ノード）の代役。ループバックの TCP ポートで待ち受ける。
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace HamlogEx.Stubs;

/// <summary>
/// 接続した局に telnet のネゴシエーション（IAC WILL ECHO と端末種別のサブネゴシエーション）と
/// "login: " を送り、最初の行をコールサインとして挨拶を返す。以降の行はコマンドとして記録する。
/// <see cref="SpotAsync"/> で言われたスポットをログイン済みの局へ流す。
/// </summary>
public sealed class DxClusterStandIn : IAsyncDisposable
{
    private static readonly byte[] Negotiation = [255, 251, 1, 255, 250, 24, 1, 255, 240];

    private sealed record Session(TcpClient Tcp, NetworkStream Stream)
    {
        public string? Call { get; set; }
    }

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<Session> _sessions = [];
    private readonly Channel<string> _received = Channel.CreateUnbounded<string>();
    private readonly CancellationTokenSource _cts = new();
    private readonly string _node;

    public DxClusterStandIn(string node)
    {
        _node = node;
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>局から届いた行（コールサイン、コマンド）を届いた順に読む。</summary>
    public ChannelReader<string> Received => _received.Reader;

    /// <summary>ログイン済みの局へ DX スポット行を送る。</summary>
    public async Task SpotAsync(string spotter, decimal khz, string call, string comment, DateTime utc)
    {
        var line = $"DX de {spotter}:".PadRight(16)
                   + khz.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(8) + "  "
                   + call.PadRight(13) + comment.PadRight(31) + utc.ToString("HHmm", CultureInfo.InvariantCulture) + "Z";
        foreach (var s in Snapshot().Where(s => s.Call is not null))
            await WriteAsync(s, line + "\r\n");
    }

    /// <summary>すべての接続を切る。<paramref name="reset"/> なら RST で落とす。</summary>
    public void Drop(bool reset)
    {
        foreach (var s in Snapshot())
        {
            if (reset) s.Tcp.Client.Close(0);
            else s.Tcp.Close();
        }
    }

    private List<Session> Snapshot()
    {
        lock (_sessions) return [.. _sessions];
    }

    private static Task WriteAsync(Session s, string text) =>
        s.Stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
                var s = new Session(tcp, tcp.GetStream());
                lock (_sessions) _sessions.Add(s);
                _ = ServeAsync(s);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(Session s)
    {
        try
        {
            await s.Stream.WriteAsync(Negotiation);
            await WriteAsync(s, $"Welcome to {_node}\r\nlogin: ");
            using var reader = new StreamReader(s.Stream, Encoding.ASCII);
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                await _received.Writer.WriteAsync(line);
                if (s.Call is null)
                {
                    s.Call = line.Trim().ToUpperInvariant();
                    await WriteAsync(s, $"Hello {s.Call}, this is {_node}\r\n{s.Call} de {_node} >\r\n");
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        lock (_sessions) _sessions.Remove(s);
        s.Tcp.Close();
    }

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        foreach (var s in Snapshot()) s.Tcp.Close();
        _cts.Dispose();
        return ValueTask.CompletedTask;
    }
}
