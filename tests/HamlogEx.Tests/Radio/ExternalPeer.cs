/*
 * Starts an external program for a test and kills it on Dispose, returning null when the program
 * cannot be launched so callers can fall back or skip. Hamlib finds a free loopback port by
 * binding port 0 and releasing it, then starts the daemon on that port. PtyPair runs socat to link
 * two pseudo-terminals. Start polls readiness every 50 ms for up to 100 tries, about five seconds,
 * and returns the peer even if it never became ready.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace HamlogEx.Tests.Radio;

/// <summary>テストが起こす外部プログラム（Hamlib の rigctld/rotctld、socat）。入っていなければ null。</summary>
internal sealed class ExternalPeer : IDisposable
{
    private readonly Process _process;

    private ExternalPeer(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public int Port { get; }

    /// <summary>Hamlib デーモンのダミー機（model 1）をループバックの空きポートで起こす。</summary>
    public static ExternalPeer? Hamlib(string program)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return Start(program, $"-m 1 -T 127.0.0.1 -t {port}", port, () =>
        {
            try
            {
                // Ready means a TCP connect to the daemon's port succeeds; the probe connection is
                // closed at once.
                using var probe = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
    }

    /// <summary>擬似端末の組を作る（<paramref name="a"/> と <paramref name="b"/> へのリンク）。</summary>
    public static ExternalPeer? PtyPair(string a, string b)
        => Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}", 0, () => File.Exists(a) && File.Exists(b));

    private static ExternalPeer? Start(string program, string arguments, int port, Func<bool> ready)
    {
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        }
        catch (Win32Exception)
        {
            return null;
        }
        for (var i = 0; i < 100 && !ready(); i++) Thread.Sleep(50);
        return new ExternalPeer(process, port);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
