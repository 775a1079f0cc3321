/*
 * Runs the digital-mode decode screen. Start opens a UDP listener and, when an ALL.TXT path is
 * set, a file watcher; every callback is posted to the UI context tagged with a session number, so
 * events from a stopped or failed run are dropped. Decodes come from the watcher when one exists,
 * otherwise from UDP. Each decode becomes a DecodeRow evaluated against the worked index and kept
 * newest-first in _all, while Decodes holds the filtered view. Rows judged new can be coloured in
 * the client over UDP once per call and band, tracked in _highlighted. ReevaluateDecodes and
 * OnQsoLogged rebuild statuses and reconcile those colours when the worked data changes.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;
using HamlogEx.Digital;

namespace HamlogEx.App.ViewModels;

/// <summary>JTDX / WSJT-X デジタル画面の ViewModel。UDP デコードを表示し、コールサインを DxCC マスターで新規判定、 HighlightCallsign で色付けする。</summary>
public sealed class DigitalViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Caps both _all and Decodes; on each new decode the oldest rows beyond 500 are dropped.
    /// </summary>
    private const int MaxRows = 500;

    private readonly AppServices _services;
    private readonly SynchronizationContext _ui;
    private WsjtxUdpService? _udp;
    private AllTxtWatcher? _watcher;
    private WsjtxStatus? _status;
    private string _statusText = string.Empty;
    private bool _cqOnly;
    private bool _newOnly;
    private DecodeRow? _selected;
    /// <summary>
    /// Start, StopAsync and a failed Start each increment this; UI posts carry the value captured
    /// at Start and run only while it still matches.
    /// </summary>
    private int _session;
    /// <summary>全デコード (新規判定の再計算に使う。Decodes はフィルター後の表示用)。</summary>
    private readonly List<DecodeRow> _all = new();
    /// <summary>JTDX へ色付けコマンドを送信済みのキー (Call|Band) — 再送・ちらつき抑止用。</summary>
    private readonly HashSet<string> _highlighted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>クライアント (JTDX/WSJT-X) ごとの最新状態 — デコードの周波数・モード判定に使う。</summary>
    private readonly Dictionary<string, WsjtxStatus> _statusById = new(StringComparer.Ordinal);

    public DigitalViewModel(AppServices services)
    {
        _services = services;
        // Service callbacks arrive off the UI thread and are posted here. Without a current
        // context, a plain SynchronizationContext is used, whose Post runs on the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        StartStopCommand = new AsyncRelayCommand(async () => { if (IsRunning) await StopAsync(); else Start(); });
        ClearCommand = new RelayCommand(ClearDecodes);
        CallCommand = new AsyncRelayCommand(CallSelectedAsync, () => Selected is not null);
        ImportLatestCommand = new RelayCommand(ImportLatest);
        // Halt goes to the client of the current _status, and does nothing until some status has
        // arrived.
        HaltTxCommand = new AsyncRelayCommand(async () =>
        {
            if (_udp is not null && _status is not null)
                await _udp.HaltTxAsync(_status.Id);
        });
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    /// <summary>デコード表示と新規ハイライトをクリアする。UDP 接続中は、付けた色付けも戻す。</summary>
    private void ClearDecodes()
    {
        // Resets are sent only while UDP is up, but the key set and both lists are emptied either
        // way.
        if (_udp is not null)
        {
            // highlighted はコール(大文字化済み)|バンドキー。重複コールは 1 度だけ戻す
            foreach (string call in _highlighted.Select(k => k.Split('|')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                _ = _udp.HighlightAsync(call, null, null);
        }
        _highlighted.Clear();
        _all.Clear();
        Decodes.Clear();
    }

    /// <summary>表示言語変更で状態のローカライズ文を更新する。</summary>
    private void OnCultureChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(StatusText));

    /// <summary>QSO を受信した (記録は呼び出し側)。</summary>
    public event EventHandler<Qso>? QsoLogged;
    /// <summary>JTDX の状態が更新された。</summary>
    public event EventHandler<WsjtxStatus>? StatusChanged;
    /// <summary>ログ取込した QSO をログ入力画面へ渡す。</summary>
    public event EventHandler<Qso>? TransferToEntry;
    /// <summary>コールサインが選択された (コール履歴へ表示)。</summary>
    public event EventHandler<string>? CallsignSelected;

    public ObservableCollection<DecodeRow> Decodes { get; } = new();

    public AsyncRelayCommand StartStopCommand { get; }
    public RelayCommand ClearCommand { get; }
    public AsyncRelayCommand CallCommand { get; }
    public RelayCommand ImportLatestCommand { get; }
    public AsyncRelayCommand HaltTxCommand { get; }

    /// <summary>UDP 受信または ALL.TXT 監視が動作中か。</summary>
    public bool IsRunning => _udp is not null || _watcher is not null;
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }
    public string DialText => _status is { } s ? $"{s.DialFrequencyMHz:0.000###} MHz  {s.Mode}" : "---";
    public string DxCallText => _status?.DxCall ?? string.Empty;
    /// <summary>現在受信しているソフト (状態未受信で ALL.TXT 監視中なら ALL.TXT)。</summary>
    public string ClientText => _status?.Id ?? (_watcher is not null ? "ALL.TXT" : string.Empty);
    public bool Transmitting => _status?.Transmitting ?? false;

    /// <summary>CQ だけを表示するか。</summary>
    public bool CqOnly
    {
        get => _cqOnly;
        set { if (SetProperty(ref _cqOnly, value)) Refilter(); }
    }
    /// <summary>新規 (要対応) のみを表示するか。</summary>
    public bool NewOnly
    {
        get => _newOnly;
        set { if (SetProperty(ref _newOnly, value)) Refilter(); }
    }

    public DecodeRow? Selected
    {
        get => _selected;
        set
        {
            // Returning on an unchanged value means re-selecting the same row does not raise
            // CallsignSelected again.
            if (!SetProperty(ref _selected, value)) return;
            CallCommand.RaiseCanExecuteChanged();
            // デコードをクリックでコール履歴へ表示 (コール入力には自動で入れない)
            if (value is not null && value.Call.Length > 0) CallsignSelected?.Invoke(this, value.Call);
        }
    }

    public void Start()
    {
        // A second Start while running is ignored, so changed settings take effect only after a
        // stop.
        if (IsRunning) return;
        var cfg = _services.Settings.Digital;
        // PostToUi compares against this captured number, so it discards events once StopAsync or
        // the failure path bumps _session.
        int session = ++_session;
        void PostToUi(Action a) =>
            _ui.Post(_ =>
            {
                if (session == _session) a();
            }, null);
        AllTxtWatcher? watcher = null;
        WsjtxUdpService? service = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(cfg.AllTxtPath))
            {
                watcher = new AllTxtWatcher(cfg.AllTxtPath);
                watcher.DecodeReceived += (_, d) => PostToUi(() => OnDecode(d));
                watcher.Error += (_, ex) => PostToUi(() => StatusText = ex.Message);
            }
            // When a watcher exists, UDP decodes are ignored so each decode is shown once; status,
            // QSO-logged and close events still come over UDP.
            bool useUdpDecodes = watcher is null;
            service = new WsjtxUdpService();
            service.StatusReceived += (_, st) => PostToUi(() => OnStatus(st));
            service.DecodeReceived += (_, d) =>
            {
                if (useUdpDecodes) PostToUi(() => OnDecode(d));
            };
            service.QsoLogged += (_, q) => PostToUi(() => OnQsoLogged(q));
            service.ClientClosed += (_, id) => PostToUi(() =>
            {
                _statusById.Remove(id);
                // If the closed client was the current one, another remaining client's status
                // takes over, or null when none remain.
                if (_status is null || _status.Id == id) _status = _statusById.Values.LastOrDefault();
                RaiseStatus();
            });
            service.Error += (_, ex) => PostToUi(() => StatusText = ex.Message);
            // Socket, IO, permission or argument errors from here or from the watcher's
            // constructor go to the catch below; the fields are assigned only after this call
            // succeeds.
            service.Start(cfg.UdpPort, cfg.MulticastGroup, cfg.ForwardPort, cfg.AllowRemote);
            _watcher = watcher;
            _udp = service;
            StatusText = LocalizationManager.Instance.Format("Digital_Listening", cfg.UdpPort);
        }
        catch (Exception ex) when (ex is SocketException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Bumping the session drops anything either object already posted before it is
            // disposed.
            _session++;
            watcher?.Dispose();
            _ = service?.DisposeAsync().AsTask();
            _watcher = null;
            _udp = null;
            StatusText = ex.Message;
        }
        // Runs after both success and failure so IsRunning, the dial text and the command states
        // reflect the outcome.
        RaiseStatus();
    }

    public async Task StopAsync()
    {
        // Bumping first means events queued by the old service are ignored even if they run during
        // the await below.
        _session++;
        _watcher?.Dispose();
        _watcher = null;
        if (_udp is not null) await _udp.DisposeAsync();
        _udp = null;
        _status = null;
        _statusById.Clear();
        // Only the key set is emptied and no reset is sent, so a later session colours the same
        // call and band again.
        _highlighted.Clear();
        StatusText = LocalizationManager.Instance["Digital_Stopped"];
        RaiseStatus();
    }

    private void OnStatus(WsjtxStatus st)
    {
        // Kept per client id so OnDecode can use the sending client's frequency and mode, while
        // _status follows the latest status message.
        _statusById[st.Id] = st;
        _status = st;
        RaiseStatus();
        StatusChanged?.Invoke(this, st);
    }

    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(DialText));
        OnPropertyChanged(nameof(DxCallText));
        OnPropertyChanged(nameof(ClientText));
        OnPropertyChanged(nameof(Transmitting));
        CommandManagerHub.Invalidate();
    }

    /// <summary>JTDX のモード記号を表示名へ。</summary>
    private static string ModeFromSymbol(string symbol) => symbol switch
    {
        "~" => "FT8",
        "+" => "FT4",
        "#" => "JT65",
        "@" => "JT9",
        "&" => "MSK144",
        ":" => "Q65",
        "`" => "FST4",
        _ => symbol
    };

    private void OnDecode(WsjtxDecode d)
    {
        var parsed = d.Parsed;
        // A caller shorter than three characters, or not shaped like a callsign, leaves Call
        // empty, which skips evaluation and highlighting.
        string call = (parsed.Caller is { Length: >= 3 } c && DecodedText.LooksLikeCall(c)) ? c : string.Empty;
        WsjtxStatus? st = _statusById.TryGetValue(d.Id, out var ss) ? ss : _status;
        // The decode's own dial frequency comes first, then the client's status; failing both it
        // is 0, which yields an empty band.
        decimal mhz = d.DialFrequencyMHz ?? st?.DialFrequencyMHz ?? 0;
        string band = mhz > 0 ? BandPlan.GetBand(mhz)?.Name ?? string.Empty : string.Empty;
        // A status mode of two or more characters wins; otherwise the symbol is mapped, e.g. with
        // no status the symbol "~" gives "FT8", and an unknown symbol passes through unchanged.
        string mode = st?.Mode is { Length: > 1 } sm ? sm : ModeFromSymbol(d.Mode);
        DxEvaluation? ev = null;
        if (call.Length > 0)
            ev = _services.WorkedIndex?.Evaluate(call, band, mode);
        var row = new DecodeRow
        {
            Source = d,
            Call = call,
            Grid = parsed.Grid ?? string.Empty,
            IsCq = parsed.IsCq,
            Country = ev?.Info?.Entity.Name ?? string.Empty,
            Band = band,
            Mode = mode,
            Status = ev?.Status
        };
        // Inserting at 0 and trimming from the end keeps the 500 most recent rows, newest first,
        // in each list.
        _all.Insert(0, row);
        if (_all.Count > MaxRows) _all.RemoveRange(MaxRows, _all.Count - MaxRows);
        if (PassesFilter(row))
        {
            Decodes.Insert(0, row);
            while (Decodes.Count > MaxRows) Decodes.RemoveAt(Decodes.Count - 1);
        }

        // 新規局は JTDX / WSJT-X 側でも状態色の背景・白文字で色付けする (コール|バンドごとに 1 度)。
        if (row.IsNew
            && _services.Settings.Digital.HighlightInWsjtx
            && _udp is not null
            && _highlighted.Add(call + "|" + band))
        {
            // _highlighted.Add is tested last, so a key is recorded only when a colour is actually
            // sent; a later decode of the same call on the same band finds the key and sends
            // nothing.
            _ = _udp.HighlightAsync(call, ColorFor(row.Status), (255, 255, 255));
        }
    }

    /// <summary>状態に応じた JTDX バンドアクティビティの背景色 (該当しなければ null)。</summary>
    private static (byte R, byte G, byte B)? ColorFor(DxStatus? status) => status switch
    {
        DxStatus.NewBand => (220, 38, 38),
        DxStatus.RisingBand => (234, 88, 12),
        DxStatus.RisingMode => (161, 98, 7),
        DxStatus.NewEntity => (101, 163, 13),
        DxStatus.NewGrid => (37, 99, 235),
        _ => null
    };

    /// <summary>表示中のデコードへ新しいマスター状態を反映する。</summary>
    public void ReevaluateDecodes()
    {
        if (_all.Count == 0) return;
        var idx = _services.WorkedIndex;
        // The selection is remembered by reference because every re-evaluated row is replaced by a
        // new object below.
        var selected = _selected;
        DecodeRow? newSelected = null;
        for (int i = 0; i < _all.Count; i++)
        {
            var r = _all[i];
            // Rows without a valid call keep their old object and status.
            if (r.Call.Length < 3 || !DecodedText.LooksLikeCall(r.Call)) continue;
            var ev = idx?.Evaluate(r.Call, r.Band, r.Mode);
            var nr = new DecodeRow
            {
                Source = r.Source,
                Call = r.Call,
                Grid = r.Grid,
                IsCq = r.IsCq,
                Country = ev?.Info?.Entity.Name ?? r.Country,
                Band = r.Band,
                Mode = r.Mode,
                Status = ev?.Status
            };
            _all[i] = nr;
            if (ReferenceEquals(r, selected)) newSelected = nr;
        }
        if (_udp is not null && _services.Settings.Digital.HighlightInWsjtx)
        {
            // Calls are grouped across bands: a call counts as new if any of its rows is new.
            var newCalls = new HashSet<string>(_all.Where(r => r.IsNew).Select(r => r.Call), StringComparer.OrdinalIgnoreCase);
            var notNewCalls = new HashSet<string>(_all.Where(r => !r.IsNew && r.Call.Length > 0).Select(r => r.Call), StringComparer.OrdinalIgnoreCase);
            var uncolored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 新規でなくなった (ログ済み等) 古いバンドのキーだけ除去 — 着色済みの同一コールが別バンドでまだ新規なら保持・再送しない
            foreach (string key in _highlighted.ToList())
            {
                string baseCall = key.Split('|')[0];
                // Example: key "CALLA|20m" is removed and reset only if no CALLA row is new and at
                // least one CALLA row remains; a call that has aged out of _all keeps its key.
                if (newCalls.Contains(baseCall) || !notNewCalls.Contains(baseCall)) continue;
                _highlighted.Remove(key);
                // uncolored makes each call reset once even when it held keys on several bands.
                if (uncolored.Add(baseCall)) _ = _udp.HighlightAsync(baseCall, null, null);
            }
            foreach (var r in _all.Where(r => r.IsNew))
                if (_highlighted.Add(r.Call + "|" + r.Band))
                    _ = _udp.HighlightAsync(r.Call, ColorFor(r.Status), (255, 255, 255));
        }
        Refilter();
        // The field is set directly rather than through Selected so CallsignSelected is not
        // raised. The selection clears when its row is filtered out or had no valid call to
        // re-evaluate.
        _selected = newSelected is not null && Decodes.Contains(newSelected) ? newSelected : null;
        OnPropertyChanged(nameof(Selected));
        CallCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A row passes when each enabled filter holds; with both filters off, every row passes.
    /// </summary>
    private bool PassesFilter(DecodeRow r) =>
        (!CqOnly || r.IsCq) && (!NewOnly || r.IsNew);

    private void Refilter()
    {
        Decodes.Clear();
        // Rebuilding from _all keeps the newest-first order.
        foreach (var r in _all.Where(PassesFilter)) Decodes.Add(r);
    }

    /// <summary>JTDX がログ記録した QSO を通知し、相手局の色付けを解除する。自動ログが Contest のときは
    /// 相手局の着色キーを消して全デコードを再判定する。</summary>
    private void OnQsoLogged(WsjtxQsoLogged m)
    {
        // Mapped using our own callsign and handed to subscribers, who do the recording.
        var qso = WsjtxLogMapper.ToQso(m, _services.Settings.MyCallsign);
        QsoLogged?.Invoke(this, qso);
        if (_udp is not null && _services.Settings.Digital.HighlightInWsjtx)
        {
            bool contest = _services.Settings.Digital.AutoLog == DigitalAutoLogMode.Contest;
            // Only in contest mode are this call's keys dropped, so the re-evaluation below can
            // colour it again on bands where it is still new; otherwise the keys stay and OnDecode
            // will not recolour it on those bands. The "|" suffix keeps "CALL" from matching
            // "CALLA".
            if (contest) _highlighted.RemoveWhere(k => k.StartsWith(m.DxCall + "|", StringComparison.OrdinalIgnoreCase));
            _ = _udp.HighlightAsync(m.DxCall, null, null);
            if (contest) ReevaluateDecodes();   // まだ新規のバンドがあれば再着色する
        }
    }

    private async Task CallSelectedAsync()
    {
        var sel = Selected;
        if (sel is null) return;
        if (sel.Call.Length > 0) CallsignSelected?.Invoke(this, sel.Call);
        // Rows read from ALL.TXT have no UDP client to answer, so only UDP-sourced decodes get a
        // reply.
        if (_udp is not null && sel.Source.Id is not "ALL.TXT" and not "JTDX ALL.TXT")
            await _udp.ReplyAsync(sel.Source);
    }

    private void ImportLatest()
    {
        var path = _services.Dialogs.OpenFile(LocalizationManager.Instance["Digital_SelectWsjtxLog"], "wsjtx.log|wsjtx.log;*.log|All files|*.*");
        if (path is null) return;
        // Only the newest record in the chosen file is taken; null means there was nothing to
        // import.
        var qso = new WsjtxLogCsvImporter().ReadLatest(path);
        if (qso is null)
        {
            _services.Dialogs.ShowError(LocalizationManager.Instance["Msg_ImportNothing"]);
            return;
        }
        // An empty station callsign is filled from settings before the QSO is passed to the entry
        // screen.
        if (string.IsNullOrEmpty(qso.StationCallsign)) qso.StationCallsign = _services.Settings.MyCallsign;
        TransferToEntry?.Invoke(this, qso);
    }

    /// <summary>
    /// Disposing stops both sources and sets the stopped status text.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
