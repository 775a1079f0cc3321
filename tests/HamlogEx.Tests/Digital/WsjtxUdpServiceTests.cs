using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using HamlogEx.Digital;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Digital;

public sealed class WsjtxUdpServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Binding port 0 lets the OS pick a free port. The probe releases it on dispose, so the
    /// service can bind it.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>First event argument that matches, within <see cref="Wait"/>.</summary>
    private static Task<T> First<T>(Action<EventHandler<T>> subscribe, Func<T, bool>? match = null)
    {
        // Asynchronous continuations keep the awaiting test from resuming inside the service's
        // event call.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without a match, the first event wins. TrySetResult ignores any later events.
        subscribe((_, e) => { if (match?.Invoke(e) ?? true) tcs.TrySetResult(e); });
        // Throws a TimeoutException if nothing matches within Wait.
        return tcs.Task.WaitAsync(Wait);
    }

    /// <summary>
    /// Message type 1 (status) with a dial of 7 074 000 Hz and FT8. The values follow the field
    /// order expected by WsjtxPeer.Send.
    /// </summary>
    private static void SendStatus(WsjtxPeer peer, int port) =>
        peer.Send(port, 1, 7_074_000UL, "FT8", "", "", "FT8", false, false);

    [Fact]
    public async Task StatusDecodeLoggedQsoAndCloseArriveAndAreForwarded()
    {
        using var wsjtx = new WsjtxPeer("WSJT-X");
        using var relay = new WsjtxPeer("relay");
        await using var service = new WsjtxUdpService();
        var status = First<WsjtxStatus>(h => service.StatusReceived += h);
        var decode = First<WsjtxDecode>(h => service.DecodeReceived += h);
        var logged = First<WsjtxQsoLogged>(h => service.QsoLogged += h);
        var closed = First<string>(h => service.ClientClosed += h);
        var port = FreePort();
        // relay.Port is the port the service forwards incoming datagrams to.
        service.Start(port, null, relay.Port, allowRemote: false);

        // Type 1 status: a dial of 14 074 000 Hz should read back as 14.074 MHz.
        wsjtx.Send(port, 1, 14_074_000UL, "FT8", "JA1ABC", "-10", "FT8", true, true, false, 1200u, 1500u, "JH1XYZ", "PM95", "PM96");
        // Type 2 decode carrying the time, SNR, DT, delta frequency, mode and message.
        wsjtx.Send(port, 2, true, new TimeSpan(12, 30, 15), -12, 0.2, 1234u, "~", "CQ W1AW FN31", false, false);
        var on = new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc);
        // Type 5 logged QSO. It carries JH1XYZ as its own station call.
        wsjtx.Send(port, 5, on.AddMinutes(1), "W1AW", "FN31", 14_075_234UL, "FT8", "-10", "-12", "100", "", "Hiram", on,
            "JH1XYZ", "JH1XYZ", "PM95", "599 13", "599 05", "");
        // Type 6 close carries only the client id.
        wsjtx.Send(port, 6);

        var st = await status;
        Assert.Equal(("WSJT-X", 14.074m, "FT8", "JA1ABC", true), (st.Id, st.DialFrequencyMHz, st.Mode, st.DxCall, st.Transmitting));
        var d = await decode;
        Assert.Equal(("W1AW", "FN31", -12, 1234u, "~"), (d.Parsed.Caller, d.Parsed.Grid, d.Snr, d.DeltaFrequency, d.Mode));
        // The QSO keeps JH1XYZ from the message rather than the "JA0DEF" passed in. 14 075 234 Hz
        // becomes 14.075234 MHz, which maps to 20m.
        var qso = WsjtxLogMapper.ToQso(await logged, "JA0DEF");
        Assert.Equal(("W1AW", "JH1XYZ", "20m", (decimal?)14.075234m, on), (qso.Callsign, qso.StationCallsign, qso.Band, qso.FrequencyMHz, qso.StartUtc));
        Assert.Equal(("599 13", "599 05", ""), (qso.ExchangeSent, qso.ExchangeReceived, qso.Remarks2));
        Assert.Equal("WSJT-X", await closed);
        var relayed = await relay.NextAsync(Wait);
        // The relay receives the status as type 1, with the original client id intact.
        Assert.Equal((1u, "WSJT-X"), (relayed.Type, relayed.Id));
    }

    [Fact]
    public async Task ReplyHaltTxAndHighlightReachTheSenderInItsSchema()
    {
        // Schema 2 checks that replies are written back in the sender's schema.
        using var jtdx = new WsjtxPeer("JTDX") { Schema = 2 };
        await using var service = new WsjtxUdpService();
        var decode = First<WsjtxDecode>(h => service.DecodeReceived += h);
        var port = FreePort();
        // A relay port of 0 is passed, so these tests expect nothing to be forwarded.
        service.Start(port, null, 0, allowRemote: false);
        jtdx.Send(port, 2, true, new TimeSpan(8, 0, 30), -5, -0.3, 850u, "~", "CQ DX JA1ABC PM95", true, false);
        var d = await decode;

        // The reply goes to the peer whose id is on the decode, here JTDX.
        await service.ReplyAsync(d);
        await service.HaltTxAsync("JTDX");
        await service.HighlightAsync("JA1ABC", (220, 38, 38), (255, 255, 255));
        await service.HighlightAsync("JA1ABC", null, null);

        var reply = await jtdx.NextAsync(Wait);
        Assert.Equal((2u, 4u, "JTDX"), (reply.Schema, reply.Type, reply.Id));
        // The reply repeats the decode's fields and ends with a byte of 0.
        Assert.Equal<object?>([new TimeSpan(8, 0, 30), -5, -0.3, 850u, "~", "CQ DX JA1ABC PM95", true, (byte)0], reply.Fields);
        // Halt TX arrives as type 8.
        Assert.Equal(8u, (await jtdx.NextAsync(Wait)).Type);
        // RGB (220, 38, 38) is written as #DC2626 and white as #FFFFFF.
        Assert.Equal<object?>(["JA1ABC", "#DC2626", "#FFFFFF", false], (await jtdx.NextAsync(Wait)).Fields);
        // Null colours are sent as null fields.
        Assert.Equal<object?>(["JA1ABC", null, null, false], (await jtdx.NextAsync(Wait)).Fields);
    }

    [Fact]
    public async Task DatagramWithWrongMagicOrSchemaIsIgnored()
    {
        using var badMagic = new WsjtxPeer("bad magic") { Magic = 0xCAFEBABE };
        using var future = new WsjtxPeer("schema 4") { Schema = 4 };
        using var good = new WsjtxPeer("good");
        await using var service = new WsjtxUdpService();
        var ids = new ConcurrentQueue<string>();
        // ids records every status raised, so an accepted bad datagram would appear next to
        // "good".
        service.StatusReceived += (_, s) => ids.Enqueue(s.Id);
        var arrived = First<WsjtxStatus>(h => service.StatusReceived += h);
        var port = FreePort();
        service.Start(port, null, 0, allowRemote: false);

        foreach (var peer in new[] { badMagic, future, good }) SendStatus(peer, port);

        await arrived;
        Assert.Equal(["good"], ids);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoteSenderIsAcceptedOnlyWhenAllowed(bool allowRemote)
    {
        // Picks the first IPv4, non-loopback address on an interface that is up.
        var lan = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        if (lan is null) return; // this machine has no other address to send from
        // The peer binds that address, so its datagrams arrive from a non-loopback source.
        using var remote = new WsjtxPeer("remote", lan);
        using var local = new WsjtxPeer("local");
        await using var service = new WsjtxUdpService();
        var ids = new ConcurrentQueue<string>();
        service.StatusReceived += (_, s) => ids.Enqueue(s.Id);
        // Waits for "local", which is sent after "remote".
        var localArrived = First<WsjtxStatus>(h => service.StatusReceived += h, s => s.Id == "local");
        var port = FreePort();
        service.Start(port, null, 0, allowRemote);

        SendStatus(remote, port);
        SendStatus(local, port);

        await localArrived;
        // With allowRemote off, only the loopback sender's status is raised.
        Assert.Equal(allowRemote ? ["remote", "local"] : ["local"], ids);
    }
}
