/*
 * Drives the DX cluster screen. ConnectAsync creates a client, routes its line, spot and
 * disconnect events through a session-checked UI post, and logs in with the configured callsign
 * and commands. Each spot is evaluated against the worked index into a SpotRow kept newest-first
 * in _all, replacing any earlier spot of the same call and band. Refilter then copies the rows
 * that pass the band and new-only filters into Spots and raises BandMapChanged. ReevaluateSpots
 * re-rates every row and RefreshBandMap drops spots older than an hour; _client doubles as the
 * connected flag for the commands.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// DX クラスターの画面。設定のノードへ telnet で接続し、受けたスポットを DX 状態つきの一覧と
/// バンドマップに出す。選んだスポットは <see cref="SpotSelected"/> で入力欄・無線機へ渡す。
/// </summary>
public sealed class DxClusterViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>バンドマップと一覧に残すスポットの時間。</summary>
    private static readonly TimeSpan SpotLifetime = TimeSpan.FromMinutes(60);
    /// <summary>
    /// The console keeps only its last 30,000 characters.
    /// </summary>
    private const int MaxConsoleChars = 30_000;

    private readonly AppServices _services;
    private readonly SynchronizationContext _ui;
    private readonly List<SpotRow> _all = [];
    private DxClusterClient? _client;
    /// <summary>
    /// Bumped on every connect, disconnect, drop, failure and dispose; posted callbacks run only
    /// while their captured value still matches.
    /// </summary>
    private int _session;
    private string _consoleText = string.Empty;
    private string _commandText = string.Empty;
    private string _statusText = string.Empty;
    private string _bandFilter = string.Empty;
    private bool _newOnly;
    private SpotRow? _selectedSpot;
    private decimal _rigFrequencyKHz;

    public DxClusterViewModel(AppServices services)
    {
        _services = services;
        // Client events are posted here; without a current context, Post runs on the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => !IsConnected);
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => IsConnected);
        // Blank or whitespace-only input cannot be sent.
        SendCommand = new AsyncRelayCommand(SendAsync, () => IsConnected && CommandText.Trim().Length > 0);
        UseSpotCommand = new RelayCommand(() => UseSpot(SelectedSpot!), () => SelectedSpot is not null);
    }

    /// <summary>バンドマップを描き直すとき（スポットの増減、無線機の周波数）。</summary>
    public event EventHandler? BandMapChanged;

    /// <summary>スポットが選ばれた（入力欄と無線機へ）。</summary>
    public event EventHandler<DxSpot>? SpotSelected;

    /// <summary>表示中のスポット（新しい順、フィルター後）。</summary>
    public ObservableCollection<SpotRow> Spots { get; } = [];
    /// <summary>
    /// The leading empty string is the all-bands choice, matching BandFilter's empty value.
    /// </summary>
    public IReadOnlyList<string> BandOptions { get; } = [string.Empty, .. BandPlan.BandNames];

    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public RelayCommand UseSpotCommand { get; }

    public bool IsConnected => _client is not null;

    public SpotRow? SelectedSpot
    {
        get => _selectedSpot;
        set
        {
            if (SetProperty(ref _selectedSpot, value)) UseSpotCommand.RaiseCanExecuteChanged();
        }
    }

    public string ConsoleText
    {
        get => _consoleText;
        private set => SetProperty(ref _consoleText, value);
    }

    public string CommandText
    {
        get => _commandText;
        set
        {
            if (SetProperty(ref _commandText, value ?? string.Empty)) SendCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>このバンドのスポットだけ表示する（空はすべて）。</summary>
    public string BandFilter
    {
        get => _bandFilter;
        set
        {
            if (SetProperty(ref _bandFilter, value ?? string.Empty)) Refilter();
        }
    }

    /// <summary>新規（要対応）のスポットだけ表示する。</summary>
    public bool NewOnly
    {
        get => _newOnly;
        set
        {
            if (SetProperty(ref _newOnly, value)) Refilter();
        }
    }

    /// <summary>無線機の周波数（kHz）。バンドマップの中心。</summary>
    public decimal RigFrequencyKHz
    {
        get => _rigFrequencyKHz;
        set
        {
            // A new rig frequency only redraws the band map; the spot list is left as it is.
            if (SetProperty(ref _rigFrequencyKHz, value)) BandMapChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>設定のクラスターへ接続する。</summary>
    public async Task ConnectAsync()
    {
        var cfg = _services.Settings.Cluster;
        var lm = LocalizationManager.Instance;
        if (IsConnected) return;
        if (string.IsNullOrWhiteSpace(cfg.Host))
        {
            StatusText = lm["Cluster_NotConfigured"];
            return;
        }
        // Falls back to the station callsign when the cluster-specific one is empty.
        string call = cfg.Callsign.Length > 0 ? cfg.Callsign : _services.Settings.MyCallsign;
        int session = ++_session;
        void Post(Action a) => _ui.Post(_ =>
        {
            if (session == _session) a();
        }, null);
        var client = new DxClusterClient();
        client.LineReceived += line => Post(() => AppendConsole(line));
        client.SpotReceived += spot => Post(() => AddSpot(spot));
        client.Disconnected += ex => Post(() =>
        {
            // A drop or server close bumps the session so later posts from this client are
            // ignored, and the client is disposed without awaiting.
            _session++;
            _client = null;
            _ = client.DisposeAsync().AsTask();
            StatusText = ex is null ? lm["Cluster_Disconnected"] : lm.Format("Cluster_Failed", ex.Message);
            RaiseConnection();
        });
        // _client is set before the attempt, so the screen counts as connected while connecting
        // and Disconnect is enabled during that time.
        _client = client;
        StatusText = lm.Format("Cluster_Connecting", cfg.Host);
        RaiseConnection();
        try
        {
            // Login commands are one per line; TrimEntries strips surrounding whitespace,
            // including a trailing carriage return, while empty lines are kept.
            await client.ConnectAsync(cfg.Host.Trim(), cfg.Port, call, cfg.LoginCommands.Split('\n', StringSplitOptions.TrimEntries));
            // If DisconnectAsync ran during the await, the session no longer matches and the
            // connected text is not shown.
            if (session == _session) StatusText = lm.Format("Cluster_Connected", cfg.Host);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or ArgumentException)
        {
            // Only the attempt that is still current resets state, but the client is disposed
            // after any caught failure.
            if (session == _session)
            {
                _session++;
                _client = null;
                // A cancellation is reported as "timeout" rather than its exception message.
                StatusText = lm.Format("Cluster_Failed", ex is OperationCanceledException ? "timeout" : ex.Message);
                RaiseConnection();
            }
            await client.DisposeAsync();
        }
    }

    public async Task DisconnectAsync()
    {
        _session++;
        var client = _client;
        _client = null;
        if (client is not null) await client.DisposeAsync();
        StatusText = LocalizationManager.Instance["Cluster_Disconnected"];
        RaiseConnection();
    }

    /// <summary>入力したコマンドをクラスターへ送る。</summary>
    private async Task SendAsync()
    {
        if (_client is not { } client) return;
        string line = CommandText.Trim();
        try
        {
            await client.SendAsync(line);
            // The command is echoed and cleared only after the send succeeds, so a failed command
            // stays in the box.
            AppendConsole("> " + line);
            CommandText = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            StatusText = LocalizationManager.Instance.Format("Cluster_Failed", ex.Message);
        }
    }

    private void AppendConsole(string line)
    {
        var text = ConsoleText + line + Environment.NewLine;
        // The combined text is cut to its last 30,000 characters, dropping the oldest output from
        // the front.
        ConsoleText = text.Length > MaxConsoleChars ? text[^MaxConsoleChars..] : text;
    }

    /// <summary>スポットを一覧へ加える。同じバンドの同じ局の古いスポットは置き換える。</summary>
    private void AddSpot(DxSpot spot)
    {
        // Matching uses exact DxCall and Band strings, so a respot on another band adds a separate
        // row.
        _all.RemoveAll(r => r.Spot.DxCall == spot.DxCall && r.Spot.Band == spot.Band);
        _all.Insert(0, Evaluate(spot));
        // The setting is clamped: e.g. 10 becomes 50 and 9000 becomes 5000.
        int max = Math.Clamp(_services.Settings.Cluster.MaxSpots, 50, 5000);
        if (_all.Count > max) _all.RemoveRange(max, _all.Count - max);
        Refilter();
    }

    /// <summary>交信済みの索引で DX 状態と国名を付けた行。</summary>
    private SpotRow Evaluate(DxSpot spot)
    {
        string mode = SpotRow.ModeOf(spot);
        var ev = _services.WorkedIndex?.Evaluate(spot.DxCall, spot.Band, mode);
        return new SpotRow { Spot = spot, Status = ev?.Status, Mode = mode, Country = ev?.Info?.Entity.Name ?? string.Empty };
    }

    /// <summary>交信済みの索引が変わったら（記録・取込・再構築）状態を付け直す。</summary>
    public void ReevaluateSpots()
    {
        // Every row is rebuilt from its spot, so status, mode and country all reflect the current
        // index.
        for (int i = 0; i < _all.Count; i++) _all[i] = Evaluate(_all[i].Spot);
        Refilter();
    }

    /// <summary>古いスポットを捨てて一覧とバンドマップを作り直す。</summary>
    public void RefreshBandMap()
    {
        var limit = DateTime.UtcNow - SpotLifetime;
        // Removes spots whose UTC time is more than 60 minutes old.
        _all.RemoveAll(r => r.Spot.TimeUtc < limit);
        Refilter();
    }

    /// <summary>スポットを使う（入力欄へ入れて無線機を合わせる）。</summary>
    public void UseSpot(SpotRow row) => SpotSelected?.Invoke(this, row.Spot);

    private void Refilter()
    {
        // After the rebuild, the selection moves to the row with the same spot; if that row was
        // filtered out, the selection clears, which also updates UseSpotCommand.
        var selected = SelectedSpot?.Spot;
        Spots.Clear();
        foreach (var r in _all.Where(r => (BandFilter.Length == 0 || r.Band == BandFilter) && (!NewOnly || r.IsNew)))
            Spots.Add(r);
        SelectedSpot = Spots.FirstOrDefault(r => r.Spot == selected);
        BandMapChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseConnection()
    {
        OnPropertyChanged(nameof(IsConnected));
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        SendCommand.RaiseCanExecuteChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Unlike DisconnectAsync, this leaves the status text and command states unchanged.
        _session++;
        if (_client is not null) await _client.DisposeAsync();
        _client = null;
    }
}
