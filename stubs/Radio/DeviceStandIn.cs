// Shared plumbing of the device stand-ins beside it (CAT rig, rotator): serves a byte protocol on a loopback TCP port or on one end of a pseudo-terminal.
using System.Net;
using System.Net.Sockets;

namespace HamlogEx.Stubs.Radio;

/// <summary>
/// 機器の代役の土台。受けたバイトを <see cref="Handle"/> でフレームごとに処理し、返事は同じ接続へ返す。
/// 状態は <see cref="Gate"/> の下で読み書きする。
/// </summary>
public abstract class DeviceStandIn : IDisposable
{
    private readonly List<Stream> _links = [];
    private readonly List<string> _log = [];
    private TcpListener? _listener;

    protected object Gate { get; } = new();

    /// <summary>待ち受け中のループバック TCP ポート。</summary>
    public int Port => ((IPEndPoint)_listener!.LocalEndpoint).Port;

    /// <summary>ループバックの空きポートで接続を待ち受ける。</summary>
    public void Listen()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true) Serve((await _listener.AcceptTcpClientAsync().ConfigureAwait(false)).GetStream());
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>ストリーム（TCP 接続や擬似端末の片側）1 本を相手にする。</summary>
    public void Serve(Stream link)
    {
        lock (_links) _links.Add(link);
        new Thread(() =>
        {
            var input = new List<byte>();
            var buffer = new byte[1024];
            try
            {
                for (int read; (read = link.Read(buffer)) > 0;)
                {
                    input.AddRange(buffer.AsSpan(0, read));
                    lock (Gate)
                    {
                        for (int used; input.Count > 0 && (used = Handle(input, link)) > 0;)
                            input.RemoveRange(0, used);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>入力の先頭 1 フレームを処理して使ったバイト数を返す。未完なら 0。</summary>
    protected abstract int Handle(List<byte> input, Stream link);

    /// <summary>受けたコマンドの記録（テキストか 16 進）。</summary>
    protected void Log(string command) => _log.Add(command);

    /// <summary>そのコマンドを受けた回数。</summary>
    public int Count(string command)
    {
        lock (Gate) return _log.Count(c => c == command);
    }

    /// <summary>終端までの長さ（終端込み）。なければ 0。</summary>
    protected static int FrameEnd(List<byte> input, byte terminator) => input.IndexOf(terminator) + 1;

    protected static void Send(Stream link, ReadOnlySpan<byte> data)
    {
        link.Write(data);
        link.Flush();
    }

    protected static void Send(Stream link, string text) => Send(link, System.Text.Encoding.ASCII.GetBytes(text));

    /// <summary>今つながっている接続をすべて切る（待ち受けは続ける）。</summary>
    public void DropLinks()
    {
        lock (_links)
        {
            foreach (var link in _links) link.Dispose();
            _links.Clear();
        }
    }

    public void Dispose()
    {
        _listener?.Stop();
        DropLinks();
        GC.SuppressFinalize(this);
    }
}
