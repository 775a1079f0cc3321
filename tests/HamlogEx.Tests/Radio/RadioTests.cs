/*
 * Tests radio control: RadioMonitor polling and setting state, reconnection, the CW keyer,
 * rotators, the model catalog, plugin drivers, text and mode helpers, and retries and timeouts.
 * Radios are built the way the app builds them, from a catalog model and a TCP connection to
 * 127.0.0.1. The port belongs to a CatRigStandIn or to a Hamlib daemon started by ExternalPeer.
 * State and status events are collected in concurrent queues and awaited with Eventually. The
 * rotctld case falls back to RotatorStandIn when the daemon cannot start, while the gs232 case
 * ends early when socat cannot be started.
 */
using System.Collections.Concurrent;
using HamlogEx.Radio;
using HamlogEx.Radio.Drivers;
using HamlogEx.Radio.Keyers;
using HamlogEx.Radio.Transports;
using HamlogEx.Stubs.Radio;

namespace HamlogEx.Tests.Radio;

public sealed class RadioTests
{
    private const string Hamlib = "hamlib-rigctld-(tcp-4532)";
    /// <summary>
    /// Shared by every test; the catalog takes its driver models from this registry.
    /// </summary>
    private static readonly RadioDriverRegistry Registry = new();
    private static readonly RadioModelCatalog Catalog = new(Registry);

    /// <summary>App と同じく、カタログの機種と接続設定から無線機を作る。</summary>
    private static IRadio Create(string modelId, int port) => RadioFactory.Create(Registry, Catalog.Find(modelId)!,
        new RadioConnectionOptions { TransportKind = CatTransportKind.Tcp, Host = "127.0.0.1", Port = port });

    /// <summary>
    /// Polls every 20 ms for up to 600 tries, about 12 seconds, then asserts once more so a
    /// condition never met fails the test.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Subscribe before Start so the first state is not missed; the test reads the queue while
    /// events are still being added.
    /// </summary>
    private static ConcurrentQueue<RadioState> States(RadioMonitor monitor)
    {
        var states = new ConcurrentQueue<RadioState>();
        monitor.StateChanged += (_, s) => states.Enqueue(s);
        return states;
    }

    [Theory]
    [InlineData("kenwood-ts-590sg", "kenwood", "2", 14_200_000, RadioMode.USB)]
    [InlineData("yaesu-ftdx101d", "yaesu-newcat", "2", 14_200_000, RadioMode.USB)]
    [InlineData("yaesu-ft-817nd", "yaesu-legacy", "01", 14_200_000, RadioMode.USB)]
    [InlineData("icom-ic-7300", "icom-civ", "01", 14_200_000, RadioMode.USB)]
    [InlineData("jrc-jst-245", "jrc-jst", "2", 14_200_000, RadioMode.USB)]
    [InlineData(Hamlib, "hamlib-rigctld", "FM", 145_000_000, RadioMode.FM)] // rigctld のダミー機の初期値
    public async Task Monitor_polls_and_sets_frequency_and_mode(string modelId, string protocol, string code, long hz, RadioMode mode)
    {
        using IDisposable peer = (protocol == "hamlib-rigctld" ? ExternalPeer.Hamlib("rigctld") : null)
            ?? (IDisposable)new CatRigStandIn(protocol, hz, code);
        // The rigctld case uses the real daemon when ExternalPeer can start it and otherwise a
        // CatRigStandIn speaking rigctld; either way the radio connects to that port.
        var port = peer is ExternalPeer daemon ? daemon.Port : ((CatRigStandIn)peer).Port;
        // Polls every 50 ms; the factory builds a fresh radio from the catalog model each time the
        // monitor asks for one.
        await using var monitor = new RadioMonitor(() => Create(modelId, port), TimeSpan.FromMilliseconds(50));
        var states = States(monitor);
        monitor.Start();
        // Waits for a polled state equal to the rig's starting frequency and mode before changing
        // them.
        await Eventually(() => states.Any(s => s.FrequencyHz == hz && s.Mode == mode));

        await monitor.SetFrequencyAsync(7_025_000);
        await monitor.SetModeAsync(RadioMode.CW);
        await Eventually(() => states.Any(s => s.FrequencyHz == 7_025_000 && s.Mode == RadioMode.CW));
    }

    [Fact]
    public async Task Monitor_merges_icom_transceive_pushes_into_the_last_state()
    {
        using var rig = new CatRigStandIn("icom-civ", 14_200_000, "01");
        // With a one-hour poll interval, after the first read only the transceive push and the
        // reply to SetModeAsync can produce new states.
        await using var monitor = new RadioMonitor(() => Create("icom-ic-7300", rig.Port), TimeSpan.FromHours(1));
        var states = States(monitor);
        monitor.Start();
        await Eventually(() => !states.IsEmpty);

        rig.Turn(21_074_000, "03"); // 前面パネルで周波数と CW を選ぶ：次の返事の前に 00 宛てで知らせる
        await monitor.SetModeAsync(RadioMode.CW);

        // The pushed frequency is merged into the last state while its USB mode is kept; CW
        // appears only after SetModeAsync.
        Assert.Equal([(14_200_000L, RadioMode.USB), (21_074_000L, RadioMode.USB), (21_074_000L, RadioMode.CW)],
            states.Select(s => (s.FrequencyHz, s.Mode)));
    }

    [Fact]
    public async Task Monitor_reconnects_with_a_new_radio_after_the_link_drops()
    {
        using var rig = new CatRigStandIn("kenwood", 14_200_000, "2");
        var created = 0;
        var statuses = new ConcurrentQueue<RadioConnectionStatus>();
        await using var monitor = new RadioMonitor(() =>
        {
            created++;
            // The elecraft-k3 model talks to a CatRigStandIn set to the kenwood protocol; created
            // counts the factory calls.
            return Create("elecraft-k3", rig.Port);
        }, TimeSpan.FromMilliseconds(50));
        monitor.StatusChanged += (_, e) => statuses.Enqueue(e.Status);
        monitor.Start();
        await Eventually(() => statuses.Contains(RadioConnectionStatus.Connected));

        // After the links drop, the monitor must report Error, build a second radio and report
        // Connected a second time.
        rig.DropLinks();

        await Eventually(() => statuses.Count(s => s == RadioConnectionStatus.Connected) == 2);
        Assert.Contains(RadioConnectionStatus.Error, statuses);
        Assert.Equal(2, created);
    }

    [Fact]
    public async Task RadioCwKeyer_sends_and_stops_cw_through_the_rig()
    {
        using var rig = new CatRigStandIn("kenwood", 7_010_000, "3");
        await using var monitor = new RadioMonitor(() => Create("kenwood-ts-890s", rig.Port), TimeSpan.FromMilliseconds(50));
        var states = States(monitor);
        monitor.Start();
        await Eventually(() => !states.IsEmpty);
        var keyer = new RadioCwKeyer(() => monitor);

        await keyer.SendAsync("cq de ja1zzz k");
        // The text reaches the rig upper-cased and the rig must be transmitting; StopAsync must
        // then end transmission.
        await Eventually(() => rig is { CwKeyed: "CQ DE JA1ZZZ K", Transmitting: true });

        await keyer.StopAsync();
        await Eventually(() => !rig.Transmitting);
    }

    [Theory]
    [InlineData("rotctld")]
    [InlineData("gs232")]
    public async Task Rotator_turns_reports_and_stops(string kind)
    {
        using var stand = new RotatorStandIn(kind);
        IDisposable? peer;
        IRotator rotator;
        if (kind == "rotctld")
        {
            peer = ExternalPeer.Hamlib("rotctld");
            // When rotctld cannot be started, RotatorStandIn listens on its own port instead.
            if (peer is null) stand.Listen();
            rotator = new RotctldRotator("127.0.0.1", (peer as ExternalPeer)?.Port ?? stand.Port);
        }
        else
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            peer = ExternalPeer.PtyPair(Path.Combine(dir, "rotator"), Path.Combine(dir, "controller"));
            if (peer is null) return; // socat がない
            // RotatorStandIn serves the controller end of the pty pair with a one-byte buffer,
            // while Gs232Rotator opens the other end at 9600 baud.
            stand.Serve(new FileStream(Path.Combine(dir, "controller"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));
            rotator = new Gs232Rotator(Path.Combine(dir, "rotator"), 9600);
        }
        using (peer)
        await using (rotator)
        {
            await rotator.ConnectAsync();
            await rotator.SetAzimuthAsync(180);
            await Task.Delay(400);
            await rotator.StopAsync();
            var stopped = await rotator.GetAzimuthAsync();
            await Task.Delay(300);

            // The turn to 180 is stopped after 400 ms, so the azimuth must lie between 1 and 179
            // and read the same 300 ms later.
            Assert.InRange(stopped!.Value, 1, 179);
            Assert.Equal(stopped, await rotator.GetAzimuthAsync());
        }
    }

    [Fact]
    public void Catalog_adds_user_rigs_and_reads_its_own_template()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var user = Path.Combine(dir, "rigs.json");
        // The lookups below use the upper-case id MY-K3 and the parameter name freqDigits, so both
        // must match regardless of case.
        File.WriteAllText(user, """[{"id":"my-k3","manufacturer":"Elecraft","model":"K3 (mine)","driverId":"kenwood","parameters":{"FreqDigits":"8"}}]""");
        var template = Path.Combine(dir, "new", "template.json");
        var catalog = new RadioModelCatalog(new RadioDriverRegistry());

        // The template goes into a folder that does not exist yet, and loading it must yield one
        // model, custom-icom-example.
        RadioModelCatalog.WriteTemplate(template);

        Assert.Equal(1, catalog.LoadFromFile(user));
        Assert.Equal(1, catalog.LoadFromFile(template));
        Assert.Equal(8, catalog.Find("MY-K3")!.GetIntParameter("freqDigits", 11));
        Assert.Equal(0x94, catalog.Find("custom-icom-example")!.GetHexByteParameter("civAddress", 0));
        // The total includes the driver-provided models as well as the two loaded from files.
        Assert.Equal(57, catalog.Models.Count());
    }

    [Fact]
    public void Registry_loads_plugin_drivers_and_reports_bad_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The test assembly, which holds PluginFactory, is copied in as a plugin. broken.dll is
        // plain text, so exactly one plugin loads and LoadErrors gains an entry starting with that
        // file name.
        File.Copy(typeof(PluginFactory).Assembly.Location, Path.Combine(dir, "plugin.dll"));
        File.WriteAllText(Path.Combine(dir, "broken.dll"), "not an assembly");
        var registry = new RadioDriverRegistry();

        Assert.Equal(1, registry.LoadPlugins(dir));
        Assert.Contains(registry.LoadErrors, e => e.StartsWith("broken.dll", StringComparison.Ordinal));
        var model = new RadioModelInfo { Id = "plug", DriverId = "test-plugin" };
        // A model whose DriverId names the plugin must be built by PluginFactory; nothing connects
        // on port 1 here.
        Assert.IsType<KenwoodRadio>(registry.Create(model, new TcpCatTransport("127.0.0.1", 1)));
    }

    [Fact]
    public void CwText_normalizes_and_chunks_at_word_boundaries()
    {
        // Full-width letters, full-width and tab spaces, and doubled spaces become single ASCII
        // spaces in upper case; the full-width question mark becomes ? and the exclamation mark is
        // dropped.
        Assert.Equal("CQ DE JA1ZZZ K?", CwText.Normalize("ｃｑ　de\tja1zzz  k？！"));
        // Chunks joins words while they fit in 6 characters (CQ CQ is 5) and splits the longer
        // word ABCDEFGHIJ into 6 and 4.
        Assert.Equal(["CQ CQ", "DE", "JA1ZZZ", "ABCDEF", "GHIJ"], CwText.Chunks("CQ CQ DE JA1ZZZ ABCDEFGHIJ", 6));
    }

    [Fact]
    public void Log_modes_map_to_rig_modes_and_back()
    {
        // SSB gives LSB at 7.1 MHz and USB at 14.2 MHz, case-insensitively; FT8 maps to DataUSB,
        // an unknown mode to Unknown, and DataUSB has no log mode.
        Assert.Equal(RadioMode.LSB, RadioModeExtensions.FromLogMode("SSB", 7_100_000));
        Assert.Equal(RadioMode.USB, RadioModeExtensions.FromLogMode("ssb", 14_200_000));
        Assert.Equal(RadioMode.DataUSB, RadioModeExtensions.FromLogMode("FT8", 7_074_000));
        Assert.Equal(RadioMode.Unknown, RadioModeExtensions.FromLogMode("SSTV?", 14_230_000));
        Assert.Equal("SSB", RadioMode.USB.ToLogMode());
        Assert.Null(RadioMode.DataUSB.ToLogMode());
        // Frequencies format as MHz, kHz and Hz groups separated by dots.
        Assert.Equal("7.074.000", new RadioState(7_074_000, RadioMode.DataUSB).FormatFrequency());
    }

    [Theory]
    [InlineData("kenwood-ts-590sg", "kenwood", "2", "FA")] // ビジーの "?;"
    [InlineData("icom-ic-7300", "icom-civ", "01", "FEFE94E003FD")] // CI-V の衝突
    public async Task Busy_or_colliding_reply_is_retried(string modelId, string protocol, string usb, string query)
    {
        // Garbled = 1, together with the expected count of 2, means one bad reply followed by one
        // retry of the query.
        using var rig = new CatRigStandIn(protocol, 14_200_000, usb) { Garbled = 1 };
        await using var radio = Create(modelId, rig.Port);
        await radio.ConnectAsync();

        var state = await radio.ReadStateAsync();

        Assert.Equal((14_200_000L, RadioMode.USB), (state.FrequencyHz, state.Mode));
        Assert.Equal(2, rig.Count(query));
    }

    [Fact]
    public async Task Silent_rig_times_out_after_retries_but_hamlib_cw_is_sent_once()
    {
        using var kenwood = new CatRigStandIn("kenwood", 14_200_000, "2") { Silent = true };
        using var rigctld = new CatRigStandIn("hamlib-rigctld", 14_200_000, "CW") { Silent = true };
        await using var radio = Create("kenwood-ts-480", kenwood.Port);
        await using var hamlib = Create(Hamlib, rigctld.Port);
        ((RadioBase)radio).ResponseTimeout = ((RadioBase)hamlib).ResponseTimeout = TimeSpan.FromMilliseconds(200);
        // Both radios use the 200 ms response timeout set just above, which keeps the timeout
        // cases short.
        await radio.ConnectAsync();
        await hamlib.ConnectAsync();

        await Assert.ThrowsAsync<TimeoutException>(() => radio.ReadStateAsync());
        await Assert.ThrowsAsync<TimeoutException>(() => ((IRadioTransmit)hamlib).SendCwAsync("cq"));

        // The silent Kenwood gets FA three times, the first send plus retries, while the rigctld
        // CW text goes out once, upper-cased, as b CQ.
        Assert.Equal(3, kenwood.Count("FA"));
        Assert.Equal(1, rigctld.Count("b CQ"));
    }
}

/// <summary>プラグイン DLL に入っているドライバ。</summary>
public sealed class PluginFactory : IRadioDriverFactory
{
    public string DriverId => "test-plugin";
    public string DisplayName => "Test plugin";
    public IEnumerable<RadioModelInfo> GetModels() => [];
    /// <summary>
    /// Returns a KenwoodRadio so the registry test can check the type it gets back.
    /// </summary>
    public IRadio Create(RadioModelInfo model, ICatTransport transport) => new KenwoodRadio(model, transport);
}
