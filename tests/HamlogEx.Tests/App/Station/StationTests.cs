/*
 * Starts complete MainViewModel instances on a private single-thread synchronization context and
 * connects them over loopback to CatRigStandIn, RotatorStandIn, WsjtxPeer, DxClusterStandIn and a
 * second app for network sharing. View-model state is read and written only through _ui.Run. Until
 * polls a probe on that thread until it yields a value, giving network-driven updates up to Wait
 * to arrive. Each started window and its services are recorded in _open, disposed on that thread
 * in DisposeAsync, and only then is the data folder deleted and the variable restored.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;
using HamlogEx.Radio;
using HamlogEx.Stubs;
using HamlogEx.Stubs.Radio;
using HamlogEx.Tests.Settings;

namespace HamlogEx.Tests.App.Station;

/// <summary>メイン画面の局設備（無線機・キーヤー・ローテーター・デジタル・クラスター・共有）を代役相手に動かす。</summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class StationTests : IAsyncLifetime
{
    /// <summary>
    /// Upper bound for each Until wait.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-station-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);
    private readonly UiThread _ui = new();
    /// <summary>
    /// Every started window paired with its services, so DisposeAsync can shut each one down.
    /// </summary>
    private readonly List<(MainViewModel Main, AppServices Services)> _open = [];

    public StationTests() => Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var (main, services) in _open)
        {
            // The window is disposed on the UI thread, where its other calls run.
            await _ui.Run(async () => await main.DisposeAsync());
            services.Dispose();
        }
        // Completing the queue lets the UI thread finish the callbacks already posted and then
        // exit.
        _ui.Dispose();
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, true);
    }

    /// <summary>設定を整え、画面スレッドでメイン画面を作ってログ <paramref name="log"/> を開く。</summary>
    private Task<MainViewModel> StartAsync(string log, Action<AppSettings> configure) => _ui.Run(() =>
    {
        var settings = new AppSettings { MyCallsign = "JA1ZZZ" };
        settings.Dx.CtyFilePath = Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat");
        // The grid supplies the home position used for station bearings.
        settings.Dx.MyGrid = "PM95";
        configure(settings);
        var services = new AppServices(settings, new TestDialogs(), new TestDialogs());
        var main = new MainViewModel(services);
        _open.Add((main, services));
        // Opening and closing once creates the log file before Initialize opens it.
        LogDatabase.Open(Path.Combine(_root, log)).Dispose();
        main.Initialize(Path.Combine(_root, log));
        return main;
    });

    /// <summary>
    /// Connects over TCP to the rig's listening port and polls every 100 ms, so entry updates
    /// arrive quickly.
    /// </summary>
    private static RigSettings Kenwood(CatRigStandIn rig) => new()
    {
        Enabled = true, ModelId = "kenwood-ts-590sg", Transport = "tcp", Host = "127.0.0.1", TcpPort = rig.Port, PollIntervalMs = 100,
    };

    /// <summary>画面スレッドで調べて、値が出るまで待つ。</summary>
    private async Task<T> Until<T>(Func<T?> probe)
    {
        var end = DateTime.UtcNow + Wait;
        while (true)
        {
            // null and a boolean false both mean not yet. Any other value, including true, is
            // returned.
            if (await _ui.Run(probe) is { } value && value is not false) return value;
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    private List<Qso> Logged(string log, string call)
    {
        // Opens its own connection on each call, so it sees what the running app has written.
        using var db = LogDatabase.Open(Path.Combine(_root, log));
        return db.Qsos.Query(new QsoFilter { Callsign = call });
    }

    [Fact]
    public async Task Rig_frequency_and_mode_reach_the_entry()
    {
        using var rig = new CatRigStandIn("kenwood", 7_012_000, "3");
        var main = await StartAsync("rig.hxlog", s => s.Rig = Kenwood(rig));
        // The rig reports 7,012,000 Hz and mode "3", which the entry shows as "7.012" and CW.
        await Until(() => main.Entry.FrequencyText == "7.012" && main.Entry.Mode == "CW");
        Assert.Throws<InvalidOperationException>(() => _open[0].Services.CreateRadio(new RigSettings { ModelId = "no-such-rig" }));
    }

    [Fact]
    public async Task Keyer_sends_a_message_with_the_call_filled_in_through_the_rig()
    {
        using var rig = new CatRigStandIn("kenwood", 7_012_000, "3");
        var main = await StartAsync("keyer.hxlog", s =>
        {
            s.Rig = Kenwood(rig);
            s.Keyer.Type = KeyerType.Radio;
            // With cut numbers, the report 599 is keyed as "5NN".
            s.Keyer.CutNumbers = true;
        });
        await Until(() => main.ActiveRig.IsConnected);
        await _ui.Run(async () =>
        {
            main.Entry.Callsign = "JA1ABC";
            main.Entry.RstSent = "599";
            await main.Keyer.SendByKeyAsync(voice: false, index: 1); // F2 "{Call} {Rst} {Exch}"
        });
        await Until(() => rig.CwKeyed.Trim() == "JA1ABC 5NN");
    }

    [Fact]
    public async Task Keyer_repeats_cq_up_to_the_limit_and_stop_ends_the_repeat()
    {
        using var rig = new CatRigStandIn("kenwood", 7_012_000, "3");
        var main = await StartAsync("cq.hxlog", s =>
        {
            s.Rig = Kenwood(rig);
            s.Keyer.Type = KeyerType.Radio;
            s.Keyer.CqIntervalSeconds = 0.5;
            s.Keyer.CqMaxRepeats = 2;
        });
        await Until(() => main.ActiveRig.IsConnected);
        // Counts whole CQ messages keyed so far: splitting on the message gives one more piece
        // than it has occurrences.
        int Cqs() => rig.CwKeyed.Split("CQ CQ DE JA1ZZZ JA1ZZZ K").Length - 1;
        await _ui.Run(() =>
        {
            main.Keyer.CqRepeat = true;
            return main.Keyer.SendByKeyAsync(voice: false, index: 0);
        });
        // With a 2-repeat limit, the awaited send returns after the first CQ plus two repeats,
        // which is 3.
        Assert.Equal(3, Cqs());

        // The second run's task is kept, so the test can stop the repeat while it is still
        // running.
        var repeating = await _ui.Run<Task>(() => main.Keyer.SendByKeyAsync(voice: false, index: 0));
        await Until(() => Cqs() == 4);
        await _ui.Run(main.Keyer.StopAsync);
        await repeating;
        // Waits longer than the 0.5 s interval, so any further repeat would show in the count.
        await Task.Delay(700);
        Assert.Equal(4, Cqs());

        // 画面のキー (KeyerSendCommand) でも、CQ 繰り返し中に F2 を押せば繰り返しを止めて F2 を送る
        _open[^1].Services.Settings.Keyer.CqMaxRepeats = 100;
        await _ui.Run(() =>
        {
            main.Entry.Callsign = "JA1ABC";
            main.KeyerSendCommand.Execute(0);
        });
        await Until(() => Cqs() >= 5);
        await _ui.Run(() => main.KeyerSendCommand.Execute(1));
        await Until(() => rig.CwKeyed.Contains("JA1ABC"));
        int cqs = Cqs();
        await Task.Delay(700);
        // No CQ is keyed after F2 interrupted the repeat.
        Assert.Equal(cqs, Cqs());
    }

    [Fact]
    public async Task Rotator_turns_to_the_entry_bearing_with_the_offset()
    {
        using var rotator = new RotatorStandIn("rotctld");
        rotator.Listen();
        var main = await StartAsync("rotator.hxlog", s =>
        {
            s.Rotator.Type = RotatorType.Rotctld;
            s.Rotator.Host = "127.0.0.1";
            s.Rotator.TcpPort = rotator.Port;
            // The command sent to the rotator is the bearing plus 10°. The displayed azimuth is
            // the bearing without the offset.
            s.Rotator.Offset = 10;
        });
        var bearing = await _ui.Run(() =>
        {
            main.Entry.Callsign = "W1AW";
            main.RotateToStationCommand.Execute(null);
            return main.Entry.BearingDegrees;
        });
        Assert.InRange(bearing, 1, 359);
        await Until(() => Math.Abs(rotator.Azimuth - RotatorMath.Normalize(bearing + 10)) < 0.5);
        await Until(() => main.Rotator.Azimuth is { } shown && Math.Abs(shown - bearing) < 0.5);
    }

    [Fact]
    public async Task Digital_shows_decodes_and_logs_the_qso_wsjtx_reports()
    {
        int port;
        // Binding to port 0 and closing again picks a free loopback port for the app's UDP
        // listener.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var main = await StartAsync("ft8.hxlog", s =>
        {
            s.Digital.Enabled = true;
            s.Digital.UdpPort = port;
        });
        // Status classification needs the worked index, so decodes are sent only after it exists.
        await Until(() => _open[0].Services.WorkedIndex is not null);
        using var wsjtx = new WsjtxPeer("WSJT-X");
        // Message type 1 reports the dial frequency. 14,074,000 Hz shows as "14.074".
        wsjtx.Send(port, 1, 14_074_000UL, "FT8", "", "", "FT8", false, false);
        await Until(() => main.Digital.DialText.StartsWith("14.074"));
        // Message type 2 carries a decode. The log is empty, so the decoded station's entity is
        // new.
        wsjtx.Send(port, 2, true, new TimeSpan(12, 30, 15), -12, 0.2, 1234u, "~", "CQ W1AW FN31", false, false);
        var row = await Until(() => main.Digital.Decodes.FirstOrDefault(d => d.Call == "W1AW"));
        Assert.Equal(("20m", "FT8", true, DxStatus.NewEntity), (row.Band, row.Mode, row.IsCq, row.Status));

        var on = DateTime.UtcNow.AddMinutes(-2);
        // Message type 5 reports a finished QSO, which the app writes into the log.
        wsjtx.Send(port, 5, on.AddMinutes(1), "W1AW", "FN31", 14_075_234UL, "FT8", "-10", "-12", "100", "", "Hiram", on,
            "JA1ZZZ", "JA1ZZZ", "PM95", "", "", "");
        var qso = (await Until(() => Logged("ft8.hxlog", "W1AW").FirstOrDefault()));
        Assert.Equal(("20m", "FT8", "FN31"), (qso.Band, qso.Mode, qso.GridLocator));
    }

    [Fact]
    public async Task Cluster_lists_a_spot_and_tunes_the_rig_with_the_spots_mode()
    {
        using var rig = new CatRigStandIn("kenwood", 14_200_000, "2");
        await using var node = new DxClusterStandIn("JA-NODE");
        var main = await StartAsync("spot.hxlog", s =>
        {
            s.Rig = Kenwood(rig);
            s.Cluster.Host = "127.0.0.1";
            s.Cluster.Port = node.Port;
            s.Cluster.Callsign = "JA1ZZZ";
        });
        await _ui.Run(() => main.Cluster.ConnectAsync());
        // Spots are sent only after the login greeting, the rig connection and the worked index
        // are all in place.
        await Until(() => main.Cluster.ConsoleText.Contains("Hello JA1ZZZ") && main.ActiveRig.IsConnected
                          && _open[0].Services.WorkedIndex is not null);
        // A 7,025.0 kHz spot maps to 40m, and the "CW" comment gives its mode.
        await node.SpotAsync("JA1XYZ", 7_025.0m, "W1AW", "CW 25 WPM", DateTime.UtcNow);
        var row = await Until(() => main.Cluster.Spots.FirstOrDefault(r => r.DxCall == "W1AW"));
        Assert.Equal(("40m", "CW", DxStatus.NewEntity), (row.Band, row.Mode, row.Status));

        await _ui.Run(() => main.Cluster.UseSpot(row));
        // Using the spot tunes the rig to 7,025,000 Hz in mode "3" (CW) and fills in the entry's
        // callsign.
        await Until(() => rig.FrequencyHz == 7_025_000 && rig.Mode == "3");
        Assert.Equal("W1AW", await _ui.Run(() => main.Entry.Callsign));
    }

    [Fact]
    public async Task NetShare_host_and_client_exchange_qsos_into_both_logs()
    {
        // Starting and stopping a listener on port 0 picks a free TCP port for the host.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        void Share(AppSettings s, NetShareMode mode, string station)
        {
            s.NetShare.Mode = mode;
            s.NetShare.AutoStart = true;
            s.NetShare.Host = "127.0.0.1";
            s.NetShare.Port = port;
            s.NetShare.StationName = station;
            // Both sides use the same passphrase, so the client is accepted.
            s.NetShare.Passphrase = "shared-secret";
        }
        var host = await StartAsync("host.hxlog", s => Share(s, NetShareMode.Host, "HOST"));
        var client = await StartAsync("client.hxlog", s => Share(s, NetShareMode.Client, "OP2"));
        await Until(() => host.NetShare.Peers.Count == 2 && client.NetShare.Peers.Count == 2);

        // Each side saves one contact, which must then reach both logs.
        foreach (var (main, call) in new[] { (host, "W1AW"), (client, "K1ABC") })
        {
            await _ui.Run(() =>
            {
                main.Entry.Callsign = call;
                main.Entry.FrequencyText = "14.025";
                main.Entry.Mode = "CW";
                main.Entry.SaveCommand.Execute(null);
            });
        }
        foreach (var log in new[] { "host.hxlog", "client.hxlog" })
        {
            await Until(() => Logged(log, "W1AW").Count == 1);
            await Until(() => Logged(log, "K1ABC").Count == 1);
        }
    }

    /// <summary>画面スレッドの代わり。投げられた処理を 1 本のスレッドで順に実行する。</summary>
    private sealed class UiThread : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Callbacks waiting to run on the UI thread, in posting order.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        /// <summary>
        /// The thread installs this context, so awaits inside posted work continue here. As a
        /// background thread, it cannot keep the process alive.
        /// </summary>
        public UiThread() => new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();

        public override void Post(SendOrPostCallback d, object? state)
        {
            // Posts arriving after Dispose are dropped, because Add would throw once adding is
            // completed.
            if (!_queue.IsAddingCompleted) _queue.Add((d, state));
        }

        public Task<T> Run<T>(Func<T> f)
        {
            // Continuations run asynchronously, so code awaiting a result never resumes inline on
            // the UI thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                // A failing function faults the returned task, which surfaces the exception to the
                // awaiting test.
                try { done.SetResult(f()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task;
        }

        /// <summary>
        /// Returns a task that completes when the async function itself finishes, not just when it
        /// starts.
        /// </summary>
        public Task Run(Func<Task> f) => Run<Task>(f).Unwrap();

        public Task Run(Action a) => Run(() => { a(); return true; });

        public void Dispose() => _queue.CompleteAdding();
    }
}
