/*
 * Tests NetShareNode as host and client over loopback TCP. It covers the passphrase check, the
 * peer list, exchange of QSOs and chat, and the Stopped reason on each side.
 */
using System.Net;
using System.Net.Sockets;
using HamlogEx.Core.Models;
using HamlogEx.Core.Station;

namespace HamlogEx.Tests.Net;

public sealed class NetShareTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Asynchronous continuations keep test code from running inside the node's event call.
    /// </summary>
    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static async Task<(NetShareNode Host, int Port)> StartHostAsync()
    {
        // The probe asks the OS for a free port and releases it so the host can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The host binds only to loopback and admits clients that present "passphrase1".
        var host = NetShareNode.CreateHost(port, "HOST", "passphrase1", IPAddress.Loopback);
        await host.StartAsync();
        return (host, port);
    }

    [Fact]
    public async Task HostAndClientShareAQsoAndChatListPeersAndReportTheStop()
    {
        var (host, port) = await StartHostAsync();
        await using var _ = host;
        await using var client = NetShareNode.CreateClient("127.0.0.1", port, "CLIENT", "passphrase1");
        client.Operator = "Taro";
        var peers = Signal<IReadOnlyList<string>>();
        var qso = Signal<(Qso, string)>();
        var chat = Signal<(string, string)>();
        var hostStopped = Signal<string?>();
        var clientStopped = Signal<string?>();
        client.PeersChanged += p => peers.TrySetResult(p);
        host.QsoReceived += (q, from) => qso.TrySetResult((q, from));
        client.ChatReceived += (from, text) => chat.TrySetResult((from, text));
        host.Stopped += r => hostStopped.TrySetResult(r);
        client.Stopped += r => clientStopped.TrySetResult(r);

        await client.StartAsync();
        // The host is marked with " *" and a client's operator is shown in parentheses. The host's
        // list is the same.
        Assert.Equal(["HOST *", "CLIENT (Taro)"], await peers.Task.WaitAsync(Timeout));
        Assert.Equal(["HOST *", "CLIENT (Taro)"], host.Peers);

        var start = new DateTime(2024, 5, 3, 10, 0, 0, DateTimeKind.Utc);
        // The QSO is sent with Id 7.
        await client.SendQsoAsync(new Qso { Id = 7, Callsign = "JA3CCC", StartUtc = start, FrequencyMHz = 7.01m, Mode = "CW" });
        var (got, sender) = await qso.Task.WaitAsync(Timeout);
        // The received QSO has Id 0, its band is derived from 7.01 MHz as 40m, and the sender is
        // "CLIENT".
        Assert.Equal(("JA3CCC", start, "40m", "CW", 0L, "CLIENT"), (got.Callsign, got.StartUtc, got.Band, got.Mode, got.Id, sender));
        await host.SendChatAsync("QRV on 7010\nCW");
        // The newline inside the chat text survives the trip.
        Assert.Equal(("HOST", "QRV on 7010\nCW"), await chat.Task.WaitAsync(Timeout));

        await host.StopAsync();
        // Stopping the host reports a null reason. The client reports "disconnected" and stops
        // running.
        Assert.Null(await hostStopped.Task.WaitAsync(Timeout));
        Assert.Equal("disconnected", await clientStopped.Task.WaitAsync(Timeout));
        Assert.False(client.IsRunning);
    }

    [Fact]
    public async Task WrongPassphraseIsRefused()
    {
        var (host, port) = await StartHostAsync();
        await using var _ = host;
        await using var client = NetShareNode.CreateClient("127.0.0.1", port, "CLIENT", "passphrase2");
        var stopped = Signal<string?>();
        client.Stopped += r => stopped.TrySetResult(r);

        await client.StartAsync();
        // A passphrase mismatch stops the client with the reason "passphrase". The host's peer
        // list still holds only itself.
        Assert.Equal("passphrase", await stopped.Task.WaitAsync(Timeout));
        Assert.Equal(["HOST *"], host.Peers);
    }
}
