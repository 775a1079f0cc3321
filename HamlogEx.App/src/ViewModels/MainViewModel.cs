/*
 * Holds the currently open log database and keeps the main window's QSO list, filters, history,
 * watch hits, reference memos, counter and clocks in step with it. It also connects the entry
 * form, two rig sessions, digital mode, DX cluster, keyer, rotator and network sharing. The
 * constructor subscribes to the child view models' events; those handlers insert QSOs, call Reload
 * and start RebuildWorkedIndexAsync. Most commands check HasDatabase and IsBusy. OpenDatabase and
 * CloseDatabase are the points where _database changes, and async work compares its captured log
 * with _database before using results. Timer callbacks post to the captured UI context. An
 * automatic backup runs when a log is closed, but only if Qsos.Changed fired since the last
 * backup.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.App.Views;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.IO;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Core.Station;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// メインウィンドウ (ホーム) のビューモデル。
/// 入力 / 一覧 / 状態バー / 時計を一本のウィンドウにまとめる。
/// </summary>
public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Resource key for the file-type filter shared by the New Log and Open Log dialogs. Keeping
    /// one key means both dialogs offer the same extensions.
    /// </summary>
    private const string LogFileFilterKey = "Filter_LogFile";

    private readonly AppServices _services;
    /// <summary>
    /// UI context captured at construction. The timer callbacks, CTY-change callbacks and
    /// rebuild-request callbacks run elsewhere, so they post here before touching bound properties.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// One-second wall clock. It is disposed first in DisposeAsync so no further UpdateClock posts
    /// arrive during shutdown.
    /// </summary>
    private readonly System.Threading.Timer _clock;
    /// <summary>
    /// Debounce timer for the typed filters. It is created stopped; ScheduleFilter arms it for one
    /// shot, and its callback posts Reload to the UI context.
    /// </summary>
    private readonly System.Threading.Timer _filterDebounce;

    /// <summary>
    /// Null whenever no log is open. Async paths copy it into a local before awaiting and compare
    /// afterwards with ReferenceEquals, so results computed for a log that has since been replaced
    /// are dropped.
    /// </summary>
    private LogDatabase? _database;
    private ObservableCollection<Qso> _qsos = [];
    private Qso? _selectedQso;
    /// <summary>
    /// Rows chosen in the list via SetSelectedItems. These are the targets of delete, the QSL
    /// marks, multi-row printing and Replace. SelectedQso, the single current row, is kept
    /// separately.
    /// </summary>
    private IReadOnlyList<Qso> _selectedItems = Array.Empty<Qso>();
    /// <summary>
    /// Count of every QSO in the log, ignoring filters. Reload refreshes it, and the record-number
    /// prompt and the status bar show it next to the filtered count.
    /// </summary>
    private int _totalCount;
    private bool _isBusy;
    private string _statusText = string.Empty;
    private string _clockUtc = string.Empty;
    private string _clockLocal = string.Empty;

    // フィルタ
    private string _filterCallsign = string.Empty;
    /// <summary>
    /// The free-text and callsign filters debounce through ScheduleFilter. Band, mode, QSL and date
    /// filters call Reload directly from their setters.
    /// </summary>
    private string _filterText = string.Empty;
    private string _filterBand = string.Empty;
    private string _filterMode = string.Empty;
    /// <summary>
    /// Starts as the first entry of QslFilterOptions (All), set in the constructor and again by
    /// ClearFilter.
    /// </summary>
    private LocalizedOption<QslFilter> _filterQsl;
    private DateTime? _filterFrom;
    private DateTime? _filterTo;

    /// <summary>自動バックアップ用。データベース接続がQSOを変更したときだけ立てる。
    /// ヒストリの切り替え・フィルタ・候補名の事前入力で毎回コピーを作らないために。</summary>
    private bool _modifiedSinceBackup;

    /// <summary>カウンタの起点。アプリを開いた/リセットした時刻でSQLiteの
    /// datetime('now')と揃うUTCで持つ。</summary>
    private DateTime _counterStartUtc;

    /// <summary>インポート中かどうか。インポート中はデジタルモードのQSOを
    /// ログに保存しない（重複判定にインポート中の分が混入するのを避ける）。</summary>
    private bool _importing;
    /// <summary>
    /// Retry actions for digital and network QSOs that were rejected as duplicates while an import
    /// was inserting. They are replayed only when the import throws, because the rows they collided
    /// with may be missing. The list is cleared in the finally block either way.
    /// </summary>
    private readonly List<Action> _skippedDuringImport = [];

    // 履歴・ワッチ
    private readonly Dictionary<RigViewModel, RadioState> _lastRigStates = [];

    /// <summary>
    /// Up to 50 earlier QSOs with the base callsign currently being looked up, refilled by
    /// ShowHistory.
    /// </summary>
    public ObservableCollection<Qso> History { get; } = [];
    public ObservableCollection<WatchEntry> WatchHits { get; } = [];
    /// <summary>
    /// Recomputed from the current hit count. ShowHistory and the culture-change handler raise
    /// change notifications for it.
    /// </summary>
    public string WatchHeader => L.Format("Watch_HitsHeader", WatchHits.Count);
    public ObservableCollection<RecentFileItem> RecentFiles { get; } = [];
    /// <summary>
    /// The leading empty string is the "no mode filter" choice. RefreshModeOptions keeps it first
    /// when it rebuilds the list.
    /// </summary>
    public ObservableCollection<string> ModeOptions { get; } = [string.Empty];

    private string _counterText = string.Empty;

    private string _referenceText = string.Empty;
    /// <summary>
    /// Image paths found for the entered callsign, capped at 12 by ShowReference. ReferenceFiles
    /// also lists the memo paths, so it is what HasReference and the open command use.
    /// </summary>
    public ObservableCollection<string> ReferenceImages { get; } = [];
    public ObservableCollection<string> ReferenceFiles { get; } = [];

    public MainViewModel(AppServices services)
    {
        _services = services;
        // When no UI context exists at construction, a plain SynchronizationContext is used, and
        // Post then queues the work to the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // The entry form receives a lambda instead of a database, so after OpenDatabase swaps logs
        // the form reads the new one without being rebuilt.
        Entry = new QsoEntryViewModel(() => _database, services);
        Entry.Saved += (_, _) => Reload();
        Entry.Inserted += (_, q) => OnQsoInserted(q);

        // The counter start persists across sessions through settings. Without a stored value,
        // counting starts from the moment this view model is built.
        _counterStartUtc = services.Settings.CounterStartUtc ?? DateTime.UtcNow;
        Entry.CallsignChanged += (_, call) =>
        {
            ShowHistory(call);
            ShowReference(call);
        };
        // 参照ファイル・写真のパスは関連付けアプリで開く。
        OpenReferenceCommand = new RelayCommand(p =>
        {
            if (p is string path) _services.OpenUrl(path);
        });
        Rig = new RigViewModel(services, 1);
        Rig2 = new RigViewModel(services, 2);
        Rig.StateChanged += (_, state) => OnRigState(Rig, state);
        Rig2.StateChanged += (_, state) => OnRigState(Rig2, state);
        Rigs = [];
        foreach (var rig in new[] { Rig, Rig2 })
        {
            // A null or empty property name means "all properties changed". That case is treated
            // like an IsActive change so AnyRigActive is re-raised.
            rig.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(RigViewModel.IsActive) or null or "")
                {
                    OnPropertyChanged(nameof(AnyRigActive));
                }
            };
        }
        // Fills Rigs and the selection flags before any command or binding reads them.
        RefreshRigs();
        Digital = new DigitalViewModel(services);
        Digital.QsoLogged += (_, qso) => OnDigitalQsoLogged(qso);
        Digital.StatusChanged += (_, st) =>
        {
            // 未接続でもデジモード側の周波数/モードを入力欄へ反映する。
            if (!ActiveRig.IsConnected)
            {
                // Digital status is applied only while the active rig is disconnected; a connected
                // rig reports its own frequency. A blank mode or "~" is logged as FT8.
                Entry.ApplyDigitalStatus(st.DialFrequencyMHz, st.Mode is "" or "~" ? "FT8" : st.Mode);
            }
        };
        // デコード一覧の選択でコールサイン欄に入力するだけ。周波数には合わせない。
        // 新規入力中と同じコールなら入力欄は触らない。
        Digital.CallsignSelected += (_, call) =>
        {
            // A decode click never overwrites a QSO being edited. When the same call is already
            // entered, the rest of the form is kept.
            if (Entry.IsEditMode || Entry.Callsign == call)
            {
                return;
            }
            Entry.Clear();
            Entry.Callsign = call;
        };
        Digital.TransferToEntry += (_, qso) => Entry.Fill(qso);
        Cluster = new DxClusterViewModel(services);
        // Keyer and rotator get lambdas rather than instances, so they always use whichever rig is
        // active at send time and the current entry form.
        Keyer = new KeyerViewModel(services, () => ActiveRig, () => Entry);
        Rotator = new RotatorViewModel(services, () => Entry);
        Entry.PropertyChanged += (_, e) =>
        {
            // The null-conditional call is needed because this handler is attached before
            // RotateToStationCommand is assigned further down the constructor.
            if (e.PropertyName is nameof(QsoEntryViewModel.HasBearing) or nameof(QsoEntryViewModel.Callsign) or nameof(QsoEntryViewModel.BearingDegrees))
            {
                Rotator.OnEntryChanged();
                RotateToStationCommand?.RaiseCanExecuteChanged();
            }
        };
        NetShare = new NetShareViewModel(services);
        // The received item is a pair of the QSO and the sender's name, which OnNetQso shows in
        // the status bar.
        NetShare.QsoReceived += (_, r) => OnNetQso(r.Item1, r.Item2);
        NetShare.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NetShareViewModel.ShortStatus))
            {
                OnPropertyChanged(nameof(NetShareStatus));
            }
        };
        NetShare.ChatReceived += (_, line) => StatusText = line;
        // The spot task is not awaited. UseSpotAsync catches its own I/O, timeout and
        // invalid-operation failures from the rig.
        Cluster.SpotSelected += (_, spot) => _ = UseSpotAsync(spot);

        // フィルタ選択肢は表示言語の変更に追従する。
        QslFilterOptions =
        [
            new(QslFilter.All, "Qsl_All"),
            new(QslFilter.NotSent, "Qsl_NotSent"),
            new(QslFilter.SentNotReceived, "Qsl_SentNotReceived"),
            new(QslFilter.NotReceived, "Qsl_NotReceived"),
            new(QslFilter.Received, "Qsl_Received"),
        ];
        _filterQsl = QslFilterOptions[0];
        // The leading empty entry means no band filter. The rest come from the band plan in its
        // order.
        BandOptions = [string.Empty, .. BandPlan.BandNames];

        NewLogCommand = new RelayCommand(NewLog, () => !IsBusy);
        OpenLogCommand = new RelayCommand(OpenLog, () => !IsBusy);
        OpenRecentCommand = new RelayCommand(p =>
        {
            if (p is string path)
            {
                OpenDatabase(path);
            }
        }, _ => !IsBusy);
        ImportCommand = new AsyncRelayCommand(ImportAsync, () => HasDatabase && !IsBusy);
        // Any non-string parameter exports ADIF. Export itself falls back to the first registered
        // exporter for an unknown id.
        ExportCommand = new RelayCommand(p => Export(p as string ?? "adif"), _ => HasDatabase && !IsBusy);
        ImportAreaCodesCommand = new RelayCommand(ImportAreaCodes, () => HasDatabase && !IsBusy);
        PrintCommand = new RelayCommand(() => Print(false), () => HasDatabase && !IsBusy);
        PrintPreviewCommand = new RelayCommand(() => Print(true), () => HasDatabase && !IsBusy);
        LogListEditorCommand = new RelayCommand(() =>
            _services.Dialogs.ShowLogListEditor(new LogListEditorViewModel(_services, PrintTargets)),
            () => HasDatabase && !IsBusy);
        ExportLogListTextCommand = new RelayCommand(() =>
            LogListExport.Export(_services, _services.LoadLogListDefinition(useForNormal: true), PrintTargets()),
            () => HasDatabase && !IsBusy);
        PrintQslCommand = new RelayCommand(PrintQsl, () => HasDatabase && !IsBusy);
        EditCommand = new RelayCommand(EditSelected, () => SelectedQso is not null && !IsBusy);
        // Delete and the three QSL commands act on the multi-selection, not on SelectedQso, so
        // each needs at least one selected row.
        DeleteCommand = new RelayCommand(DeleteSelected, () => _selectedItems.Count > 0 && !IsBusy);
        MarkQslSentCommand = new RelayCommand(() => UpdateQsl(q => q.MarkSent()), () => _selectedItems.Count > 0 && !IsBusy);
        MarkQslReceivedCommand = new RelayCommand(() => UpdateQsl(q => q.MarkReceived()), () => _selectedItems.Count > 0 && !IsBusy);
        ClearQslCommand = new RelayCommand(() => UpdateQsl(q => q.ClearSent().ClearReceived()), () => _selectedItems.Count > 0 && !IsBusy);
        // Refresh is not blocked by IsBusy, but ShowHistory skips its lookups while busy.
        RefreshCommand = new RelayCommand(Reload, () => HasDatabase);
        ClearFilterCommand = new RelayCommand(ClearFilter);
        SettingsCommand = new AsyncRelayCommand(ShowSettingsAsync, () => !IsBusy);
        StatisticsCommand = new RelayCommand(() => _services.Dialogs.ShowStatistics(_database!), () => HasDatabase && !IsBusy);
        AboutCommand = new RelayCommand(() => _services.Dialogs.ShowAbout());
        ManualCommand = new RelayCommand(OpenManual);
        // Tuning needs a stored frequency on the selected row and a connected active rig. Mode
        // setting follows inside TuneToSelectedAsync.
        TuneToSelectedCommand = new AsyncRelayCommand(TuneToSelectedAsync, () => SelectedQso?.FrequencyMHz is not null && ActiveRig.IsConnected);
        AwardsCommand = new RelayCommand(() => _services.Dialogs.ShowAwards(_database!), () => HasDatabase && !IsBusy);
        // After the QSL manager returns, the list is reloaded and the worked index rebuilt,
        // because QSL state feeds the worked and confirmed marks. The rebuild task is not awaited.
        QslManagerCommand = new RelayCommand(() =>
        {
            _services.Dialogs.ShowQslManager(_database!);
            Reload();
            RebuildWorkedIndexAsync();
        }, () => HasDatabase && !IsBusy);
        HqslCommand = new RelayCommand(() =>
        {
            _services.Dialogs.ShowHqsl(_database!);
            Reload();
            RebuildWorkedIndexAsync();
        }, () => HasDatabase && !IsBusy);
        PrintDefinitionEditorCommand = new RelayCommand(p =>
            _services.Dialogs.EditPrintDefinition(p switch
            {
                "Label" => PrintKind.Label,
                "Email" => PrintKind.EmailImage,
                _ => PrintKind.Card,
            }, path: null));
        DigitalCommand = new RelayCommand(() => _services.Dialogs.ShowDigital(Digital));
        // The entered callsign wins over the selected row, and an empty string is passed when
        // neither has one.
        DxInfoCommand = new RelayCommand(() =>
            // 編集欄にコールが入っていればそちらを優先する。
            // 選択行だけを見ると、入力中のコールを調べられない。
            _services.Dialogs.ShowDxInfo(
                _database!,
                Entry.Callsign is { Length: > 0 } ? Entry.Callsign : SelectedQso?.Callsign ?? string.Empty,
                Entry), () => HasDatabase && !IsBusy);
        RecalculateDxCommand = new AsyncRelayCommand(RecalculateDxAsync, () => HasDatabase && !IsBusy);
        UpdateCtyCommand = new AsyncRelayCommand(UpdateCtyAsync, () => !IsBusy);
        PrintLabelsCommand = new RelayCommand(() => PrintQslItems(PrintKind.Label), () => HasDatabase && !IsBusy);
        UseWatchCommand = new RelayCommand(p =>
        {
            if (p is WatchEntry w)
            {
                Entry.FillFromWatch(w);
            }
        }, p => p is WatchEntry);
        WatchListCommand = new RelayCommand(() =>
        {
            _services.Dialogs.ShowWatchList(_database!, Entry);
            ShowHistory(Entry.Callsign); // 既存エントリの編集を反映したときに履歴を更新する
        }, () => HasDatabase && !IsBusy);
        FillQthFromCodesCommand = new RelayCommand(FillQthFromCodes, () => HasDatabase && !IsBusy);
        OpenMapForSelectedCommand = new RelayCommand(OpenMapForSelected, () => SelectedQso is not null);
        // Parameter mapping: a RigViewModel gives its own number, the string "2" gives 2, an int
        // is used as is, and anything else, including "1" or null, gives 1. SelectRig then falls
        // back to 1 if rig 2 is disabled.
        SelectRigCommand = new RelayCommand(p => SelectRig(p switch
        {
            RigViewModel r => r.Number,
            string s when s == "2" => 2,
            int n => n,
            _ => 1,
        }));
        // Flips between 1 and 2; it is only enabled while the second rig is configured.
        SwitchRigCommand = new RelayCommand(() => SelectRig(ActiveRig.Number == 1 ? 2 : 1), () => Rig2.IsEnabled);
        ToggleRigsCommand = new AsyncRelayCommand(ToggleRigsAsync);
        BackupCommand = new AsyncRelayCommand(BackupNowAsync, () => !IsBusy);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => !IsBusy);
        DataCheckCommand = new RelayCommand(ShowDataCheck, () => HasDatabase && !IsBusy);
        ReplaceCommand = new RelayCommand(ShowReplace, () => HasDatabase && !IsBusy);
        QrReceiveCommand = new RelayCommand(ShowQrReceive, () => HasDatabase && !IsBusy);
        // A non-int parameter becomes 0, which RunExternalApp rejects as out of range.
        RunExternalAppCommand = new RelayCommand(p => RunExternalApp(p is int n ? n : 0));
        GoToRecordCommand = new RelayCommand(GoToRecord, () => HasDatabase);
        ResetCounterCommand = new RelayCommand(ResetCounter);
        ExportCabrilloCommand = new RelayCommand(ExportCabrillo, () => HasDatabase);
        DxClusterCommand = new RelayCommand(() =>
            _services.Dialogs.ShowDxCluster(Cluster, _services.Settings.Cluster.AutoConnect));
        OnlineQslCommand = new RelayCommand(ShowOnlineQsl, () => HasDatabase && !IsBusy);
        ToggleContestCommand = new RelayCommand(ToggleContest);
        ExportJarlElogCommand = new RelayCommand(ExportJarlElog, () => HasDatabase);
        KeyerCommand = new RelayCommand(() => _services.Dialogs.ShowKeyer(Keyer));
        // Parameter encoding shared with ResolveCommand: values of 100 and above select voice
        // messages, lower ones CW messages, and the remainder modulo 100 is the zero-based slot.
        // For example, 102 is voice slot 2 and 4 is CW slot 4.
        KeyerSendCommand = new AsyncRelayCommand(p => p is int n
            ? Keyer.SendByKeyAsync(n >= 100, n % 100)
            : Task.CompletedTask) { AllowsConcurrentExecution = true };
        KeyerStopCommand = new AsyncRelayCommand(() => Keyer.StopAsync());
        RotatorCommand = new RelayCommand(() => _services.Dialogs.ShowRotator(Rotator));
        RotateToStationCommand = new AsyncRelayCommand(() => Rotator.TurnToStationAsync(),
            () => Entry.HasBearing);
        GraylineCommand = new RelayCommand(() => _services.Dialogs.ShowGrayline(Entry));
        NetShareCommand = new RelayCommand(() => _services.Dialogs.ShowNetShare(NetShare));
        AreaCodeEditorCommand = new RelayCommand(() =>
        {
            if (_database is { } db && _services.Dialogs.ShowAreaCodeEditor(db))
            {
                Entry.RefreshCode();
            }
        }, () => HasDatabase && !IsBusy);

        // 非同期の RelayCommand で起きた例外はすべてここに届く。
        // 未処理例外でアプリを落とさないための共通の最終防衛線。
        AsyncRelayCommand.UnhandledException = ex => _services.Dialogs.ShowError(ex.Message);

        // Due time 0 makes the first tick immediate, so the clocks are filled before the first
        // full second passes. After that it ticks every 1000 ms on a pool thread, hence the post.
        _clock = new System.Threading.Timer(_ =>
        {
            _ui.Post(_ => UpdateClock(), null);
        }, null, 0, 1000);
        // Both due time and period are infinite, so the timer does nothing until ScheduleFilter
        // arms it.
        _filterDebounce = new System.Threading.Timer(_ => _ui.Post(_ => Reload(), null),
            null, Timeout.Infinite, Timeout.Infinite);

        // 表示言語が変わったら見出しと状態バーを作り直す。
        LocalizationManager.Instance.CultureChanged += (_, _) =>
        {
            // The headers and status text are built from localized formats, so they must be
            // rebuilt when the culture changes.
            OnPropertyChanged(nameof(HistoryHeader));
            OnPropertyChanged(nameof(WatchHeader));
            UpdateStatus();
        };

        // Posting keeps the rebuild, which writes Cluster, Digital and StatusText, on the UI
        // context whichever thread raises these events.
        _services.CtyChanged += (_, _) => _ui.Post(_ => RebuildWorkedIndexAsync(), null);
        // 照合設定の変更で、見出しのオンライン照合件数が古いまま残らないようにする。
        _services.WorkedRebuildRequested += (_, _) => _ui.Post(_ => RebuildWorkedIndexAsync(), null);
    }

    /// <summary>入力欄</summary>
    public QsoEntryViewModel Entry { get; }

    /// <summary>無線機 1（メイン）。</summary>
    public RigViewModel Rig { get; }

    /// <summary>2 台目のセッション。未利用なら接続できない。</summary>
    public RigViewModel Rig2 { get; }

    /// <summary>制御ウィンドウの表示順・強調を保つため、常に同じインスタンスを並べる。</summary>
    public ObservableCollection<RigViewModel> Rigs { get; }

    /// <summary>新規入力・タイミング判定に使う側（1 or 2）の ViewModel。</summary>
    public RigViewModel ActiveRig =>
        _services.Settings.ActiveRig == 2 && Rig2.IsEnabled ? Rig2 : Rig;

    /// <summary>切り替えの表示。2 台設定時だけ意味がある。</summary>
    public bool HasTwoRigs => Rig2.IsEnabled;

    /// <summary>どちらか一方でも繋がっているか（メイン画面の停止ボタンの有効条件）。</summary>
    public bool AnyRigActive => Rig.IsActive || Rig2.IsActive;

    /// <summary>デジタルモード</summary>
    public DigitalViewModel Digital { get; }

    /// <summary>一覧（QSO時刻の降順）</summary>
    public ObservableCollection<Qso> Qsos { get => _qsos; private set => SetProperty(ref _qsos, value); }

    /// <summary>
    /// The title shows only the log's file name, not its folder.
    /// </summary>
    public bool HasDatabase => _database is not null;
    public string Title => _database is null ? "HamlogEx" : $"{Path.GetFileName(_database.FilePath)} - HamlogEx";
    public string DatabasePath => _database?.FilePath ?? string.Empty;

    /// <summary>カウンタの起点からの交信数の表示。</summary>
    public string CounterText { get => _counterText; private set => SetProperty(ref _counterText, value); }

    /// <summary>選択中のQSO。入力欄が空のときは交信履歴もその局に合わせる。</summary>
    public Qso? SelectedQso
    {
        get => _selectedQso;
        set
        {
            // Assigning the same row again does nothing, so re-selecting after Reload does not
            // repeat the history lookup.
            if (!SetProperty(ref _selectedQso, value)) return;
            // History follows the selected row only while the entry callsign is empty. A callsign
            // being typed keeps its own history visible.
            if (value is not null && Entry.Callsign.Length == 0)
            {
                ShowHistory(value.Callsign);
            }
            UpdateStatus();
            CommandManagerHub.Invalidate(); // 対象の多寡に応じるQSLメニュー等を追従させる
        }
    }

    /// <summary>履歴欄の見出し。検索に使った基本コールと件数を載せる。</summary>
    public string HistoryHeader => _historyCallsign.Length == 0
        ? L["History_Title"]
        : L.Format("History_TitleFor", _historyCallsign, History.Count);

    /// <summary>該当件数</summary>
    public int TotalCount { get => _totalCount; private set => SetProperty(ref _totalCount, value); }

    /// <summary>状態バー左端</summary>
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    /// <summary>
    /// Most commands check !IsBusy. The setter therefore pushes the flag into the entry form and
    /// re-queries command states each time it actually changes.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            // インポート等の最中は入力欄の記録の操作も止める
            Entry.IsLogBusy = value;
            CommandManagerHub.Invalidate();
        }
    }

    /// <summary>状態バー中央: 世界協定時</summary>
    public string ClockUtc { get => _clockUtc; private set => SetProperty(ref _clockUtc, value); }

    /// <summary>状態バー右端: 日本標準時</summary>
    public string ClockLocal { get => _clockLocal; private set => SetProperty(ref _clockLocal, value); }

    /// <summary>
    /// Populated once in the constructor; the band plan is not re-read afterwards.
    /// </summary>
    public IReadOnlyList<string> BandOptions { get; }
    public IReadOnlyList<LocalizedOption<QslFilter>> QslFilterOptions { get; }

    /// <summary>
    /// Setters coerce null to empty so BuildFilter never passes null text, and they debounce
    /// because these change on every keystroke.
    /// </summary>
    public string FilterCallsign { get => _filterCallsign; set { if (SetProperty(ref _filterCallsign, value ?? string.Empty)) ScheduleFilter(); } }
    public string FilterText { get => _filterText; set { if (SetProperty(ref _filterText, value ?? string.Empty)) ScheduleFilter(); } }
    /// <summary>
    /// List-type filters reload at once, since each change is a single discrete pick.
    /// </summary>
    public string FilterBand { get => _filterBand; set { if (SetProperty(ref _filterBand, value ?? string.Empty)) Reload(); } }
    public string FilterMode { get => _filterMode; set { if (SetProperty(ref _filterMode, value ?? string.Empty)) Reload(); } }
    public LocalizedOption<QslFilter> FilterQsl { get => _filterQsl; set { if (SetProperty(ref _filterQsl, value)) Reload(); } }
    public DateTime? FilterFrom { get => _filterFrom; set { if (SetProperty(ref _filterFrom, value)) Reload(); } }
    public DateTime? FilterTo { get => _filterTo; set { if (SetProperty(ref _filterTo, value)) Reload(); } }

    public RelayCommand NewLogCommand { get; }
    public RelayCommand OpenLogCommand { get; }
    public RelayCommand OpenRecentCommand { get; }
    public AsyncRelayCommand ImportCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand ImportAreaCodesCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand PrintPreviewCommand { get; }
    public RelayCommand PrintQslCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand MarkQslSentCommand { get; }
    public RelayCommand MarkQslReceivedCommand { get; }
    public RelayCommand ClearQslCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand ClearFilterCommand { get; }
    public AsyncRelayCommand SettingsCommand { get; }
    public RelayCommand StatisticsCommand { get; }
    public RelayCommand AboutCommand { get; }
    public RelayCommand ManualCommand { get; }
    public AsyncRelayCommand TuneToSelectedCommand { get; }
    public RelayCommand AwardsCommand { get; }
    public RelayCommand QslManagerCommand { get; }
    public RelayCommand HqslCommand { get; }
    public RelayCommand PrintDefinitionEditorCommand { get; }
    public RelayCommand DigitalCommand { get; }
    public RelayCommand DxInfoCommand { get; }
    public AsyncRelayCommand RecalculateDxCommand { get; }
    public AsyncRelayCommand UpdateCtyCommand { get; }
    public RelayCommand PrintLabelsCommand { get; }
    public RelayCommand UseWatchCommand { get; }
    public RelayCommand WatchListCommand { get; }
    public RelayCommand FillQthFromCodesCommand { get; }
    public RelayCommand OpenMapForSelectedCommand { get; }
    public RelayCommand SelectRigCommand { get; }
    public RelayCommand SwitchRigCommand { get; }
    public AsyncRelayCommand ToggleRigsCommand { get; }
    public AsyncRelayCommand BackupCommand { get; }
    public AsyncRelayCommand RestoreCommand { get; }
    public RelayCommand DataCheckCommand { get; }
    public RelayCommand ReplaceCommand { get; }
    public RelayCommand LogListEditorCommand { get; }
    public RelayCommand ExportLogListTextCommand { get; }
    public RelayCommand QrReceiveCommand { get; }
    public RelayCommand RunExternalAppCommand { get; }
    public RelayCommand GoToRecordCommand { get; }
    public RelayCommand ResetCounterCommand { get; }
    public RelayCommand ExportCabrilloCommand { get; }
    public RelayCommand DxClusterCommand { get; }
    public RelayCommand OnlineQslCommand { get; }
    public RelayCommand ToggleContestCommand { get; }

    /// <summary>DXクラスターの ViewModel。</summary>
    public DxClusterViewModel Cluster { get; }

    /// <summary>CWキーヤー制御ViewModel。</summary>
    public KeyerViewModel Keyer { get; }

    /// <summary>回転台制御ViewModel。</summary>
    public RotatorViewModel Rotator { get; }

    /// <summary>NETWORK SHARE クライアント。</summary>
    public NetShareViewModel NetShare { get; }

    /// <summary>情報欄に出す短い状態。</summary>
    public string NetShareStatus => NetShare.ShortStatus;
    public RelayCommand ExportJarlElogCommand { get; }
    public RelayCommand KeyerCommand { get; }
    public AsyncRelayCommand KeyerSendCommand { get; }
    public AsyncRelayCommand KeyerStopCommand { get; }
    public RelayCommand RotatorCommand { get; }
    public AsyncRelayCommand RotateToStationCommand { get; }
    public RelayCommand GraylineCommand { get; }
    public RelayCommand NetShareCommand { get; }
    /// <summary>コンテスト中は各行の背景を帯色。</summary>
    public bool IsContestEnabled => _services.Settings.Contest.Enabled;

    /// <summary>一覧を指定のQSOまでスクロールさせる要求（記録番号へ移動したとき）。</summary>
    public event EventHandler<Qso>? ScrollToRequested;

    /// <summary>
    /// The database returns both the QSO count and the number of distinct stations since the start.
    /// The start time is shown in the configured display zone as MM/dd HH:mm. Database failures
    /// blank the counter instead of surfacing an error.
    /// </summary>
    private void UpdateCounter()
    {
        if (_database is null)
        {
            CounterText = string.Empty;
            return;
        }
        try
        {
            var (count, stations) = _database.Qsos.CountSince(_counterStartUtc);
            CounterText = L.Format("Counter_Text", count, stations,
                TimeDisplay.ToDisplay(_counterStartUtc).ToString("MM/dd HH:mm", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            CounterText = string.Empty;
        }
    }

    private void ResetCounter()
    {
        // The new start is persisted so the counter survives a restart. UpdateCounter then shows
        // zero QSOs from now.
        _counterStartUtc = DateTime.UtcNow;
        _services.Settings.CounterStartUtc = _counterStartUtc;
        TrySaveSettings();
        UpdateCounter();
    }

    /// <summary>記録番号を指定してそのQSOを選択する。絞り込みで見えなければフィルタを解除する。</summary>
    private void GoToRecord()
    {
        // Requires an open log, because the record number is resolved by the database.
        if (_database is null)
        {
            return;
        }
        // The prompt shows TotalCount so the user knows the valid upper bound. The lookup covers
        // the whole log, not just the filtered rows.
        var text = _services.Dialogs.AskText(L["Record_Title"], L.Format("Record_Prompt", TotalCount));
        if (text is null)
        {
            return;
        }
        // Input is trimmed and parsed with the invariant culture. Zero, negative numbers and text
        // are rejected before the database is asked; numbers above the total come back as not
        // found.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
        {
            _services.Dialogs.ShowError(L["Record_Invalid"]);
            return;
        }
        var qso = _database.Qsos.FindByRecordNumber(number);
        if (qso is null)
        {
            _services.Dialogs.ShowInfo(L.Format("Record_NotFound", number, TotalCount));
            return;
        }
        // The found QSO is a separate instance, so the visible row is matched by Id. If the
        // current filters hide it, they are cleared and the list is queried again.
        var row = Qsos.FirstOrDefault(x => x.Id == qso.Id);
        if (row is null)
        {
            ClearFilterCommand.Execute(null);
            Reload();
            row = Qsos.FirstOrDefault(x => x.Id == qso.Id);
        }
        if (row is null)
        {
            return;
        }
        // Selecting first lets the status bar show the record number. The scroll event then asks
        // the view to bring the row into sight.
        SelectedQso = row;
        ScrollToRequested?.Invoke(this, row);
    }

    /// <summary>QSOを記録した直後の共通処理（他ログへの複写・共有・自動アップロード）。</summary>
    private async void OnQsoInserted(Qso qso)
    {
        // Runs after every locally saved or digitally auto-logged QSO. Copies to other logs and
        // spot re-marking happen before the awaits. After the share, an upload is attempted only
        // when auto-upload is enabled.
        SaveToOtherLogs(qso);
        Cluster.ReevaluateSpots();
        Digital.ReevaluateDecodes();
        await NetShare.ShareAsync(qso);
        var db = _database;
        if (db is null || !_services.Settings.Online.AutoUpload)
        {
            return;
        }
        var error = await _services.OnlineQsl.AutoUploadAsync(db, qso);
        // The upload may finish after the user switched logs, so its outcome is applied only if
        // the same log is still open.
        if (!ReferenceEquals(db, _database))
        {
            return;
        }
        if (error is not null)
        {
            StatusText = L.Format("Status_AutoUploadFailed", error.Replace("\n", " / "));
        }
        // Reload may have replaced the list objects, so the upload flags are copied onto the
        // displayed row with the same Id. OR-ing only ever sets a flag the upload reported, never
        // clears one.
        var row = Qsos.FirstOrDefault(x => x.Id == qso.Id);
        if (row is not null && !ReferenceEquals(row, qso))
        {
            row.ClublogSent |= qso.ClublogSent;
            row.QrzSent |= qso.QrzSent;
        }
    }

    /// <summary>設定で指定した別のログファイルにも同じQSOを記録する。</summary>
    private void SaveToOtherLogs(Qso qso)
    {
        // Targets exclude blank entries and the log that is open now, compared by full path
        // without case. Duplicates are dropped by case-insensitive comparison of the configured
        // text.
        var current = _database is null ? string.Empty : FullPathOrSelf(_database.FilePath);
        var targets = _services.Settings.AlsoSaveTo
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Where(p => !string.Equals(FullPathOrSelf(p), current, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (targets.Count == 0)
        {
            return;
        }
        var errors = new List<string>();
        foreach (var path in targets)
        {
            try
            {
                // NewLog also goes through LogDatabase.Open to start a new file, so a missing
                // target is reported as an error here rather than opened.
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(L["Msg_AlsoSaveMissing"], path);
                }
                using var other = LogDatabase.Open(path);
                // The clone's Id and creation time are reset so the copy is inserted as a new row
                // in the other log. The source log's identity and timestamp are not carried over.
                var copy = qso.Clone();
                copy.Id = 0;
                copy.CreatedUtc = default;
                other.Qsos.Insert(copy);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException or InvalidOperationException)
            {
                // Failures are collected per file and shown in one dialog at the end, so one bad
                // target does not stop the others from receiving the QSO.
                errors.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        if (errors.Count > 0)
        {
            _services.Dialogs.ShowError(L.Format("Msg_AlsoSaveFailed", string.Join("\n", errors)));
        }
    }

    private void ExportCabrillo()
    {
        if (_database is null)
        {
            return;
        }
        var contest = _services.Settings.Contest;
        // The contest id selects the QSOs together with the configured start and end, so export is
        // refused without one.
        if (string.IsNullOrWhiteSpace(contest.ContestId))
        {
            _services.Dialogs.ShowError(L["Contest_NoId"]);
            return;
        }
        var qsos = _database.Qsos.FindByContest(contest.ContestId, contest.StartUtc, contest.EndUtc);
        if (qsos.Count == 0)
        {
            _services.Dialogs.ShowInfo(L.Format("Contest_NoQsos", contest.ContestId));
            return;
        }
        // The suggested name is callsign, underscore, contest id, with every character that is
        // invalid in file names removed. For example, "AB1CD/P" with id "TEST" gives
        // "AB1CDP_TEST".
        var suggested = string.Concat((_services.Settings.MyCallsign + "_" + contest.ContestId)
            .Split(Path.GetInvalidFileNameChars()));
        var destination = _services.Dialogs.SaveFile(L["Contest_ExportTitle"],
            "Cabrillo (*.log;*.cbr)|*.log;*.cbr|All files|*.*", suggested + ".log");
        if (destination is null)
        {
            return;
        }
        try
        {
            // The file is written as UTF-8 without a byte-order mark, and any existing file is
            // overwritten.
            using var writer = new StreamWriter(destination, false, new UTF8Encoding(false));
            // Three version components, for example 1.2.3, are written as the producing program.
            // "0" is used when the assembly has no version.
            var version = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0";
            ContestHelper.WriteCabrillo(writer, contest, _services.Settings.MyCallsign, _services.Settings.MyName,
                qsos, "HamlogEx " + version);
            _services.Dialogs.ShowInfo(L.Format("Contest_Exported", qsos.Count, destination));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>コマンドの割り当てに影響する設定（コンテストの開始・終了等）が変わったときの通知。</summary>
    public event EventHandler? CustomizationsChanged;

    /// <summary>既存のコマンドへ結び付かない定義語は <c>null</c>（利用できない欄として残す）。
    /// 外部アプリを起動する定義語は、起動するアプリの番号を引数にして返す。</summary>
    public (ICommand? Command, object? Parameter) ResolveCommand(string id)
    {
        // External-app ids are checked first and carry their 1-based app number. Everything else
        // is mapped by name, and unknown ids give a null command that the caller shows as
        // unavailable.
        var app = CommandCatalog.AppNumber(id);
        if (app > 0)
        {
            return (RunExternalAppCommand, app);
        }
        var command = id switch
        {
            "NewLog" => (ICommand)NewLogCommand,
            "OpenLog" => OpenLogCommand,
            "Import" => ImportCommand,
            "ExportAdif" or "ExportHamlogCsv" => ExportCommand,
            "ExportLogListText" => ExportLogListTextCommand,
            "Backup" => BackupCommand,
            "PrintPreview" => PrintPreviewCommand,
            "Print" => PrintCommand,
            "LogListEditor" => LogListEditorCommand,
            "SaveQso" => Entry.SaveCommand,
            "ClearEntry" => Entry.ClearCommand,
            "SetNow" => Entry.NowCommand,
            "SaveWatch" => Entry.SaveWatchCommand,
            "EditQso" => EditCommand,
            "Replace" => ReplaceCommand,
            "Refresh" => RefreshCommand,
            "ClearFilter" => ClearFilterCommand,
            "Statistics" => StatisticsCommand,
            "Awards" => AwardsCommand,
            "DxInfo" => DxInfoCommand,
            "WatchList" => WatchListCommand,
            "MarkSent" => MarkQslSentCommand,
            "MarkReceived" => MarkQslReceivedCommand,
            "PrintQsl" => PrintQslCommand,
            "Hqsl" => HqslCommand,
            "PrintDefinitionEditor" => PrintDefinitionEditorCommand,
            "PrintLabels" => PrintLabelsCommand,
            "QslManager" => QslManagerCommand,
            "QrReceive" => QrReceiveCommand,
            "OnlineQsl" => OnlineQslCommand,
            "DxCluster" => DxClusterCommand,
            "RigConnect" => Rig.ToggleConnectionCommand,
            "SwitchRig" => SwitchRigCommand,
            "TuneRig" => TuneToSelectedCommand,
            "Digital" => DigitalCommand,
            "UpdateCty" => UpdateCtyCommand,
            "GoToRecord" => GoToRecordCommand,
            "ResetCounter" => ResetCounterCommand,
            "AreaCodeEditor" => AreaCodeEditorCommand,
            "ExportCabrillo" => ExportCabrilloCommand,
            "ToggleContest" => ToggleContestCommand,
            "DataCheck" => DataCheckCommand,
            "ExportJarlElog" => ExportJarlElogCommand,
            "Settings" => SettingsCommand,
            "Keyer" => KeyerCommand,
            "KeyerStop" => KeyerStopCommand,
            "Rotator" => RotatorCommand,
            "RotateToStation" => RotateToStationCommand,
            "Grayline" => GraylineCommand,
            "NetShare" => NetShareCommand,
            "Manual" => ManualCommand,
            _ when id.StartsWith("CwMessage", StringComparison.Ordinal)
                || id.StartsWith("VoiceMessage", StringComparison.Ordinal) => KeyerSendCommand,
            _ => (ICommand?)null,
        };
        // The parameter is worked out separately from the command. "CwMessage1" gives 0, and
        // "VoiceMessage3" gives 100 + 3 - 1 = 102. A suffix that is not a number leaves the
        // parameter null, and KeyerSendCommand then sends nothing.
        object? parameter = id switch
        {
            "ExportAdif" => "adif",
            "ExportHamlogCsv" => "hamlog-csv",
            _ when id.StartsWith("CwMessage", StringComparison.Ordinal)
                && int.TryParse(id["CwMessage".Length..], out var cw) => cw - 1,
            _ when id.StartsWith("VoiceMessage", StringComparison.Ordinal)
                && int.TryParse(id["VoiceMessage".Length..], out var v)
                => 100 + v - 1,
            _ => null,
        };
        return (command, parameter);
    }

    private void RunExternalApp(int number)
    {
        var apps = _services.Settings.ExternalApps;
        // Numbers are 1-based into the configured list. Out-of-range numbers and separator entries
        // are ignored without a message.
        if (number < 1 || number > apps.Count || apps[number - 1].IsSeparator)
        {
            return;
        }
        var app = apps[number - 1];
        // Placeholder names are matched without case, so a definition may write Call or CALL.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The form's values are used while a callsign is typed or when no row is selected;
        // otherwise the selected QSO supplies them. MyCall is added in both cases.
        if (Entry.Callsign is { Length: > 0 } || SelectedQso is null)
        {
            values["Call"] = Entry.Callsign;
            values["Freq"] = Entry.FrequencyText;
            values["Mode"] = Entry.Mode;
            // Band is derived from the typed frequency text and is empty when that text cannot be
            // parsed or maps to no band.
            values["Band"] = BandPlan.TryParseHamlogFrequency(Entry.FrequencyText, out _, out var band)
                ? band?.Name ?? string.Empty : string.Empty;
            values["Code"] = Entry.Code;
            values["Grid"] = Entry.GridLocator;
            values["Name"] = Entry.Name;
            values["Qth"] = Entry.Qth;
        }
        else
        {
            var q = SelectedQso;
            values["Call"] = q.Callsign;
            // The stored frequency and band are formatted back into the same frequency text the
            // entry form uses.
            values["Freq"] = BandPlan.ToHamlogFrequency(q.FrequencyMHz, q.Band);
            values["Mode"] = q.Mode;
            values["Band"] = q.Band;
            values["Code"] = q.Code;
            values["Grid"] = q.GridLocator;
            values["Name"] = q.Name;
            values["Qth"] = q.Qth;
        }
        values["MyCall"] = _services.Settings.MyCallsign;
        try
        {
            ExternalAppLauncher.Start(app, values);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            _services.Dialogs.ShowError(L.Format("Msg_ExternalAppFailed", app.Name, ex.Message));
        }
    }

    public RelayCommand AreaCodeEditorCommand { get; }

    /// <summary>再起動が必要な操作から発生するイベント（復元後 等）。
    /// 復元が完了しないままアプリを動かし続けると、ファイルが戻っていない状態で
    /// 終了時バックアップが上書きする窓ができる。
    /// </summary>
    public event EventHandler? RestartRequested;

    /// <summary>
    /// Short accessor for the localization singleton, used for every resource lookup in this class.
    /// </summary>
    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>起動引数のファイル（明示指定・関連付け）は最終使用ファイルより優先する。
    /// 最終使用ファイルが無い・見つからない場合は標準ログファイルを開く。</summary>
    public void Initialize(string? startupFile)
    {
        // Recent files are listed first so that a failed open still leaves the menu usable. A
        // missing, blank or stale path falls back to the standard log location.
        RefreshRecentFiles();
        var target = startupFile ?? _services.Settings.LastDatabasePath;
        if (string.IsNullOrWhiteSpace(target) || !File.Exists(target))
        {
            target = AppServices.DefaultLogPath;
        }
        OpenDatabase(target);

        // Each rig starts automatically only when it is both enabled and set to auto-connect.
        // Digital mode and network sharing follow the same two-setting rule.
        if (_services.Settings.Rig.Enabled && _services.Settings.Rig.AutoConnect)
        {
            Rig.Start();
        }
        if (_services.Settings.Rig2.Enabled && _services.Settings.Rig2.AutoConnect)
        {
            Rig2.Start();
        }
        if (_services.Settings.Digital.Enabled && _services.Settings.Digital.AutoStart)
        {
            Digital.Start();
        }
        if (_services.Settings.NetShare.Mode != NetShareMode.Off
            && _services.Settings.NetShare.AutoStart)
        {
            _ = NetShare.StartAsync();
        }

        // Startup notices are written last, after OpenDatabase has set the count text, so they
        // stay visible. The missing-CTY notice is placed first.
        var notices = _services.StartupWarnings.Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
        if (_services.Cty is null)
        {
            notices.Insert(0, L["Msg_CtyNotFound"]);
        }
        if (notices.Count > 0)
        {
            StatusText = string.Join(" / ", notices);
        }
    }

    /// <summary>一覧での選択を反映する（サマリー表示・削除・QSL変更の対象）。
    /// 修正対象は入力欄で選ぶQSOであって行選択ではないので、ここでは変えない。</summary>
    public void SetSelectedItems(IEnumerable<Qso> items)
    {
        // The sequence is copied so later changes in the view's selection do not alter the command
        // targets until this is called again.
        _selectedItems = items.ToList();
        UpdateStatus();
        CommandManagerHub.Invalidate();
    }

    public async ValueTask DisposeAsync()
    {
        // Windows tied to the log are closed before shutdown continues.
        if (_database is not null)
        {
            _services.Dialogs.CloseWindowsFor(_database);
        }
        // Timers go first so no clock or filter callbacks are posted during teardown. The child
        // view models are then disposed one after another.
        await _clock.DisposeAsync();
        await _filterDebounce.DisposeAsync();
        await Rig.DisposeAsync();
        await Rig2.DisposeAsync();
        await Digital.DisposeAsync();
        await Cluster.DisposeAsync();
        await Keyer.DisposeAsync();
        await Rotator.DisposeAsync();
        await NetShare.DisposeAsync();

        // The field is cleared before the backup runs, so anything that checks HasDatabase during
        // shutdown sees no log. The backup runs on a pool thread, and the log is disposed only
        // after it finishes.
        var db = _database;
        _database = null;
        if (db is not null)
        {
            await Task.Run(() => AutoBackup(db));
            db.Dispose();
        }
    }

    private void NewLog()
    {
        // An existing file is refused. A path that does not exist is handed to OpenDatabase, which
        // creates the new log there.
        var path = _services.Dialogs.SaveFile(L["Dlg_NewLog"], L[LogFileFilterKey], "MyLog.hxlog");
        if (path is null)
        {
            return;
        }
        if (File.Exists(path))
        {
            // 無視すると呼び出し側が前のファイルの状態に居続ける。
            _services.Dialogs.ShowError(L["Msg_FileExists"]);
            return;
        }
        OpenDatabase(path);
    }

    private void OpenLog()
    {
        var path = _services.Dialogs.OpenFile(L["Dlg_OpenLog"], L[LogFileFilterKey]);
        if (path is not null)
        {
            OpenDatabase(path);
        }
    }

    /// <summary>ファイルを開く -> 一覧先頭（最新QSO）へスクロール。</summary>
    public void OpenDatabase(string path)
    {
        // Switching logs while an import, restore or other busy operation runs is ignored, since
        // that work still holds the old log.
        if (IsBusy)
        {
            // 一覧・絞り込み・保存登録を別データで読んで壊す経路になる。
            return;
        }
        try
        {
            // 新しいファイルを先に開き、失敗したら開いていたログを維持する。
            var opened = LogDatabase.Open(path);
            var previous = _database;
            if (previous is not null)
            {
                _services.Dialogs.CloseWindowsFor(previous); // 開いている参照ウィンドウがログにぶら下がるのを防ぐ
                // The old log is unsubscribed before its automatic backup and disposal. Its
                // Changed event must not mark the new log as modified.
                previous.Qsos.Changed -= OnQsosChanged;
                AutoBackup(previous);
                previous.Dispose();
            }
            _database = opened;
            // A freshly opened log counts as unmodified, so closing it untouched creates no
            // backup.
            _modifiedSinceBackup = false;
            opened.Qsos.Changed += OnQsosChanged;
            // コード表が空のログだけ、付属のコード表を取り込む（利用者が編集した内容は上書きしない）。
            LoadBundledAreaCodesIfEmpty(opened);

            // The worked state is reset at once. The rebuild for the new log starts later, after
            // the list has loaded.
            _services.ResetWorked();
        }
        catch (Exception ex)
        {
            _services.Dialogs.ShowError(LocalizationManager.Instance.Format("Msg_OpenFailed", path, ex.Message));
            return;
        }

        // Settings and the recent list are updated only after a successful open, so a failed path
        // is never remembered as the last log.
        _services.Settings.LastDatabasePath = _database.FilePath;
        _services.Settings.AddRecentFile(_database.FilePath);
        RefreshRecentFiles();
        TrySaveSettings();

        // The form, mode choices and selection are reset before Reload, so nothing from the
        // previous log is queried against the new one.
        Entry.Clear();
        RefreshModeOptions();
        ClearSelection();
        Reload();
        _ = RebuildWorkedIndexAsync();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DatabasePath));
        OnPropertyChanged(nameof(HasDatabase));
        CommandManagerHub.Invalidate();

        // ログを開いた処理（付属のコード表の取り込み等）からの通知を、
        // 初期化の最後（状態バーを書き換える処理）の後に出す。
        if (_openNotice is not null)
        {
            // The notice is shown last because Reload's UpdateStatus has just rewritten the status
            // text. It is then cleared so the next open starts without one.
            StatusText = _openNotice;
            _openNotice = null;
        }
    }

    private async Task ImportAsync()
    {
        var source = _services.Dialogs.OpenFile(L["Dlg_Import"], L["Filter_Import"]);
        if (source is null || _database is null)
        {
            return;
        }
        // The importer is chosen from the file; when none matches, the first registered importer
        // is tried.
        var importer = FormatRegistry.FindImporterFor(source) ?? FormatRegistry.Importers[0];
        IsBusy = true;
        StatusText = L.Format("Status_Reading", Path.GetFileName(source));
        try
        {
            var options = new ImportOptions
            {
                StationCallsign = _services.Settings.MyCallsign,
            };
            // Parsing runs on a pool thread while IsBusy blocks other commands. Nothing is written
            // before the user confirms.
            var parsed = await Task.Run(() => importer.Import(source, options));
            if (parsed.Qsos.Count == 0)
            {
                _services.Dialogs.ShowError(L["Msg_ImportNothing"] + FormatWarnings(parsed));
                return;
            }
            // The confirmation shows the parsed count, the format name, the skipped count and up
            // to ten warnings.
            if (!_services.Dialogs.Confirm(L.Format("Msg_ImportConfirm", parsed.Qsos.Count,
                importer.DisplayName, parsed.SkippedCount) + FormatWarnings(parsed)))
            {
                return;
            }

            // The log and CTY data are captured here, so the background insert uses the log open
            // at confirmation time. DX fields are filled only when auto-fill is on, without
            // overwriting values already in the file.
            var database = _database;
            var cty = _services.Settings.Dx.AutoFillDxInfo ? _services.Cty : null;
            // While this flag is set, duplicate digital and network QSOs are queued for retry,
            // because the duplicate may be a row of this import.
            _importing = true;
            int count;
            try
            {
                count = await Task.Run(() =>
                {
                    foreach (var qso in parsed.Qsos)
                    {
                        QsoEnricher.Enrich(qso, cty, overwrite: false);
                    }
                    // The bulk insert returns the number of rows stored, which the completion
                    // message reports.
                    return database.Qsos.InsertMany(parsed.Qsos);
                });
            }
            catch
            {
                // 失敗してもここまでに取り込んだ分は保存済み。インポート中に
                // 見送った受信をやり直し、見えている一覧も揃える。
                _importing = false;
                // On failure the queued retries are copied and run, since their duplicates may
                // have been rolled back. A failing retry is ignored so the rest still run.
                var skipped = _skippedDuringImport.ToList();
                _skippedDuringImport.Clear();
                foreach (var apply in skipped)
                {
                    try { apply(); } catch (Exception) { /* 後片付けの取りこぼし */ }
                }
                try { Reload(); } catch (Exception ex) when (ex is DbException or InvalidOperationException) { /* 終了経路 */ }
                // After cleanup the exception goes on to the outer handler, which shows the file
                // name and message. Unlisted types reach the command's shared handler.
                throw;
            }
            finally
            {
                _importing = false;
                _skippedDuringImport.Clear();
            }
            // Imported modes may be new, so the filter choices are rebuilt before the reload. The
            // worked index is awaited so spot marks are current when the message appears.
            RefreshModeOptions();
            Reload();
            await RebuildWorkedIndexAsync();
            _services.Dialogs.ShowInfo(L.Format("Msg_ImportDone", count));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or FormatException or ArgumentException or DbException or ObjectDisposedException
            or InvalidOperationException)
        {
            _services.Dialogs.ShowError(Path.GetFileName(source) + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    /// <summary>
    /// Lists at most ten warnings as "  #line: message", then "  ... (+n)" for the rest. For
    /// example, 13 warnings give ten lines and "... (+3)". The two leading line breaks leave a
    /// blank line after the main message.
    /// </summary>
    private static string FormatWarnings(ImportResult result)
    {
        if (result.Warnings.Count == 0)
        {
            return string.Empty;
        }
        var lines = string.Join(Environment.NewLine, result.Warnings.Take(10)
            .Select(w => $"  #{w.LineNumber}: {w.Message}"));
        var rest = result.Warnings.Count > 10 ? $"{Environment.NewLine}  ... (+{result.Warnings.Count - 10})" : string.Empty;
        return Environment.NewLine + Environment.NewLine + lines + rest;
    }

    private void Export(string formatId)
    {
        if (_database is null)
        {
            return;
        }
        // An unknown id falls back to the first registered exporter, and its name and extension
        // build a single-entry save filter.
        var exporter = FormatRegistry.Exporters.FirstOrDefault(e => e.Id == formatId)
            ?? FormatRegistry.Exporters[0];
        var filter = exporter.DisplayName + "|*" + exporter.Extension;
        var fileName = Path.GetFileNameWithoutExtension(_database.FilePath) + exporter.Extension;
        var destination = _services.Dialogs.SaveFile(L["Dlg_Export"], filter, fileName);
        if (destination is null)
        {
            return;
        }
        // The export uses the current filters, in ascending time order, so it matches the visible
        // rows but runs oldest first.
        var qsos = _database.Qsos.Query(BuildFilter(ascending: true));
        try
        {
            // Times are written in JST only when the display mode is JST. UTC and local display
            // modes both export UTC.
            exporter.Export(destination, qsos, new ExportOptions
            {
                TimeZone = _services.Settings.TimeDisplay == TimeDisplayMode.Jst
                    ? TimeZoneMode.Jst : TimeZoneMode.Utc,
                ProgramVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1",
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
            return;
        }
        _services.Dialogs.ShowInfo(L.Format("Msg_ExportDone", qsos.Count, destination));
    }

    private void ImportAreaCodes()
    {
        if (_database is null)
        {
            return;
        }
        var path = _services.Dialogs.OpenFile(L["Dlg_ImportAreaCodes"], "CSV|*.csv;*.txt");
        if (path is null)
        {
            return;
        }
        try
        {
            // The import returns the number of codes added. The follow-up count tells how many
            // codes now carry a location.
            var count = _database.AreaCodes.ImportCsv(path);
            _services.Dialogs.ShowInfo(L.Format("Msg_AreaCodesImported", count) + Environment.NewLine
                + L.Format("Msg_AreaCodesWithLocation", _database.AreaCodes.CountWithLocation()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>QTH欄が空のQSOをエリアコードの定義で埋める。</summary>
    private void FillQthFromCodes()
    {
        // Both the log and its area-code table must be present before anything is counted.
        var database = _database;
        if (database is null)
        {
            return;
        }
        if (database.AreaCodes.Count() == 0)
        {
            _services.Dialogs.ShowInfo(L["Msg_NoAreaCodes"]);
            return;
        }
        // The database reports how many QSOs have an empty QTH and how many differ from their
        // code's QTH. When both are zero there is nothing to do.
        var (empty, differ) = database.Qsos.CountQthFromAreaCodes();
        if (empty + differ == 0)
        {
            _services.Dialogs.ShowInfo(L["Msg_FillQthNothing"]);
            return;
        }

        // With differing rows, Yes overwrites them too, No fills only empty ones, and Cancel
        // (null) aborts. With only empty rows, a plain confirmation gives true or abort.
        // Overwriting is moot then, because no row differs.
        bool? overwriteIfDiffer;
        if (differ > 0)
        {
            overwriteIfDiffer = _services.Dialogs.AskYesNoCancel(
                L.Format("Msg_FillQthConfirm", empty, differ));
        }
        else if (!_services.Dialogs.Confirm(L.Format("Msg_FillQthConfirmEmpty", empty)))
        {
            overwriteIfDiffer = null;
        }
        else
        {
            overwriteIfDiffer = true;
        }
        if (overwriteIfDiffer is null)
        {
            return;
        }

        var updated = database.Qsos.FillQthFromAreaCodes(overwriteIfDiffer == true);
        Reload();
        _services.Dialogs.ShowInfo(L.Format("Msg_FillQthDone", updated));
    }

    private void OpenManual() => _services.OpenManual();

    private void OpenMapForSelected()
    {
        // The area-code lookup is skipped for a blank code. A missing log or missing CTY data
        // passes null for that source.
        var q = SelectedQso;
        if (q is null)
        {
            return;
        }
        // QTHコード → 登録済みのグリッド → CTY.DAT の国別座標 の順で位置を求める。
        var place = GeoLocation.Resolve(string.IsNullOrWhiteSpace(q.Code) ? null : _database?.AreaCodes.Find(q.Code),
            q.GridLocator, _services.Cty?.Lookup(q.Callsign));
        var url = GeoLocation.MapUrl(place, q.Qth);
        if (url is null)
        {
            _services.Dialogs.ShowInfo(L["Msg_NoLocation"]);
            return;
        }
        _services.OpenUrl(url);
    }

    /// <summary>印刷・一覧出力の対象。2件以上選択していればその時刻順、
    /// それ以外は現在のフィルタで絞り込んだQSO。</summary>
    private IReadOnlyList<Qso> PrintTargets()
    {
        // Two or more selected rows are printed in time order. A single selected row, or none,
        // prints the whole filtered list ascending.
        if (_database is null)
        {
            return [];
        }
        return _selectedItems.Count > 1
            ? _selectedItems.OrderBy(q => q.StartUtc).ToList()
            : _database.Qsos.Query(BuildFilter(ascending: true));
    }

    private void Print(bool preview)
    {
        if (_database is null)
        {
            return;
        }
        try
        {
            // The log-list definition and render context are loaded on each call, so edits made in
            // the editor apply to the next print.
            _services.Printer.PrintLog(PrintTargets(), _services.LoadLogListDefinition(useForNormal: true),
                _services.CreateRenderContext(useForQsl: false), preview);
        }
        catch (FormatException ex)
        {
            // 印刷定義の再解析失敗。利用者に確認させ
            // 黙って既定の形式へ退避しない。
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    private void PrintQsl()
    {
        if (_database is null)
        {
            return;
        }
        // Any selection, even a single row, becomes the target set in time order. Otherwise all
        // QSOs not yet marked sent are taken, oldest first.
        IReadOnlyList<Qso> targets = _selectedItems.Count > 0
            ? _selectedItems.OrderBy(q => q.StartUtc).ToList()
            : _database.Qsos.Query(new QsoFilter { Qsl = QslFilter.NotSent, Descending = false });
        if (targets.Count == 0)
        {
            _services.Dialogs.ShowInfo(L["Msg_NoQslTargets"]);
            return;
        }
        // The print filter may drop every target; in that case printing stops without a message.
        var checkedTargets = _services.ApplyPrintFilter(targets);
        if (checkedTargets.Count == 0)
        {
            return; // 印刷する対象なし
        }
        targets = checkedTargets;
        if (!_services.Dialogs.Confirm(L.Format("Msg_PrintQslConfirm", targets.Count)))
        {
            return;
        }
        var definition = _services.LoadPrintDefinitionForUse(PrintKind.Card);
        if (definition is null)
        {
            return;
        }
        // QSL cards always open in preview.
        _services.Printer.PrintQslItems(targets, definition,
            _services.CreateRenderContext(useForQsl: false), preview: true);

        // Marking sent is optional and only offered when the setting asks. The in-memory objects
        // are changed, written back as a batch, and then the list is reloaded.
        if (_services.Settings.QslPrint.AskMarkSentAfterPrint
            && _services.Dialogs.Confirm(L["Msg_MarkSentAfterPrint"]))
        {
            foreach (var q in targets)
            {
                q.Qsl = q.Qsl.MarkSent();
            }
            _database.Qsos.UpdateQsl(targets);
            Reload();
        }
    }

    /// <summary>QSLラベル・メール用レター: QSLカードと違ってQSL送信済みの記録を直さない
    /// （カードだけが直す定義になっている）。</summary>
    private void PrintQslItems(PrintKind kind)
    {
        // Targets are chosen as for QSL cards but sorted by JarlSorter. There is no confirmation
        // step and no offer to mark QSOs as sent.
        if (_database is null)
        {
            return;
        }
        IReadOnlyList<Qso> targets = _selectedItems.Count > 0
            ? _selectedItems.OrderBy(q => q.StartUtc).ToList()
            : _database.Qsos.Query(new QsoFilter { Qsl = QslFilter.NotSent, Descending = false });
        if (targets.Count == 0)
        {
            _services.Dialogs.ShowInfo(L["Msg_NoQslTargets"]);
            return;
        }
        var checkedTargets = _services.ApplyPrintFilter(targets);
        if (checkedTargets.Count == 0)
        {
            return;
        }
        var definition = _services.LoadPrintDefinitionForUse(kind);
        if (definition is null)
        {
            return;
        }
        _services.Printer.PrintQslItems(JarlSorter.Sort(checkedTargets).ToList(), definition,
            _services.CreateRenderContext(useForQsl: false), preview: true);
    }

    /// <summary>重複・交信済みの判定に使う索引を作り直す。
    /// 再構築中に要求が来たら、終わった後にもう一度だけ作り直す。何度呼んでも直列化する。
    /// </summary>
    public Task RebuildWorkedIndexAsync()
    {
        // If a rebuild is running, the request only sets a flag and returns the running task. For
        // example, three requests during one pass cause exactly one more pass, and every caller
        // awaits the same task.
        var pending = _rebuildTask;
        if (pending is not null && !pending.IsCompleted)
        {
            _rebuildAgain = true;
            return pending;
        }
        return _rebuildTask = RebuildLoopAsync();
    }

    /// <summary>
    /// Starts completed, so the first request always begins a new loop.
    /// </summary>
    private Task _rebuildTask = Task.CompletedTask;
    private bool _rebuildAgain;

    private async Task RebuildLoopAsync()
    {
        do
        {
            // The flag is cleared before each pass. A request that arrives during the pass sets it
            // again and forces one more iteration.
            _rebuildAgain = false;
            await RebuildWorkedIndexOnceAsync();
        }
        while (_rebuildAgain);
    }

    private async Task RebuildWorkedIndexOnceAsync()
    {
        // The log, CTY data and confirmation policy are captured up front, so the background build
        // uses one consistent snapshot.
        var database = _database;
        if (database is null)
        {
            return;
        }
        var cty = _services.Cty;
        var policy = _services.Settings.Dx.Confirmation;
        // The token pairs this build with its EndWorkedRebuild call. That call receives null
        // instead of the index when the log changed or the build failed.
        var token = _services.BeginWorkedRebuild();
        try
        {
            // The index is built on a pool thread from every QSO in the log, ascending, regardless
            // of the list filters.
            var index = await Task.Run(() => WorkedIndex.Build(
                database.Qsos.Query(new QsoFilter { Descending = false }), cty, policy));
            _services.EndWorkedRebuild(token, ReferenceEquals(database, _database) ? index : null);
            if (ReferenceEquals(database, _database))
            {
                // Spots and decodes are re-marked only for the log that is still open.
                Cluster.ReevaluateSpots(); // ログ取込でNEW/済が変わったら一覧を作り直す
                Digital.ReevaluateDecodes();
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or DbException)
        {
            _services.EndWorkedRebuild(token, null);
            if (ReferenceEquals(database, _database))
            {
                StatusText = ex.Message;
            }
        }
    }

    private async Task RecalculateDxAsync()
    {
        // CTY data is required because every QSO's DX fields are recomputed from it, overwriting
        // stored values.
        if (_database is not { } database)
        {
            return;
        }
        var cty = _services.Cty;
        if (cty is null)
        {
            _services.Dialogs.ShowError(L["Msg_CtyNotFound"]);
            return;
        }
        if (!_services.Dialogs.Confirm(L["Msg_RecalculateDxConfirm"]))
        {
            return;
        }
        IsBusy = true;
        try
        {
            // The full query, enrichment and write-back all run off the UI thread. The returned
            // count is the number of rows the database updated.
            var updated = await Task.Run(() =>
            {
                var all = database.Qsos.Query(new QsoFilter { Descending = false });
                foreach (var q in all)
                {
                    QsoEnricher.Enrich(q, cty, overwrite: true);
                }
                return database.Qsos.UpdateDxInfo(all);
            });
            // IsBusy stays set through the rebuild and reload. Errors are not caught here and go
            // to the command's shared handler.
            await RebuildWorkedIndexAsync();
            Reload();
            _services.Dialogs.ShowInfo(L.Format("Msg_RecalculateDxDone", updated));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>CTY.DAT を最新化しキャッシュへ保存する。</summary>
    private async Task UpdateCtyAsync()
    {
        IsBusy = true;
        try
        {
            // The message shows the download result and the number of DXCC entities now loaded, or
            // zero when no CTY data is available.
            var result = await _services.DownloadCtyAsync();
            _services.Dialogs.ShowInfo(L.Format("Msg_CtyUpdated", result, _services.Cty?.DxccEntities.Count() ?? 0));
        }
        catch (Exception ex) when (
            ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
        {
            // Network, file, format and timeout failures show the message together with the
            // download address, so the file can be fetched by hand.
            _services.Dialogs.ShowError(L.Format("Msg_CtyDownloadFailed", ex.Message, CtyFiles.DownloadUrl));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnDigitalQsoLogged(Qso qso)
    {
        var database = _database;
        if (database is null)
        {
            return;
        }
        // Off ignores the QSO. ToEntry only fills the form. Every other mode inserts the QSO
        // directly.
        switch (_services.Settings.Digital.AutoLog)
        {
            case DigitalAutoLogMode.Off:
                return;
            case DigitalAutoLogMode.ToEntry:
                // 保存前の入力欄へ送る。日付・RSTまで運ぶ
                Entry.Fill(qso);
                StatusText = L.Format("Status_DigitalToEntry", qso.Callsign);
                return;
            default:
                try
                {
                    // A QSO counts as a duplicate when the same callsign has a QSO within three
                    // minutes on the same band and mode.
                    var nearby = database.Qsos.FindNear(qso.Callsign, qso.StartUtc, TimeSpan.FromMinutes(3));
                    if (nearby.Any(q => q.Band == qso.Band && q.Mode == qso.Mode))
                    {
                        // インポート中に重複と判定したものは、インポートが失敗したときにやり直す。
                        if (_importing)
                        {
                            _skippedDuringImport.Add(() => OnDigitalQsoLogged(qso));
                        }
                        StatusText = L.Format("Status_DigitalDuplicate", qso.Callsign);
                        return;
                    }
                    // A missing station callsign is filled from settings. A QSL route of 'J' is
                    // replaced by the configured default unless that default is also 'J'.
                    if (string.IsNullOrEmpty(qso.StationCallsign))
                    {
                        qso.StationCallsign = _services.Settings.MyCallsign;
                    }
                    if (qso.Qsl.Via == 'J' && _services.Settings.DefaultQslVia != 'J')
                    {
                        // 既定のQSL経路に合わせる。
                        qso.Qsl = qso.Qsl with { Via = _services.Settings.DefaultQslVia };
                    }
                    if (_services.Settings.Dx.AutoFillDxInfo)
                    {
                        QsoEnricher.Enrich(qso, _services.Cty, overwrite: false);
                    }
                    database.Qsos.Insert(qso);
                }
                catch (Exception ex) when (ex is DbException or InvalidOperationException)
                {
                    StatusText = $"{qso.Callsign}: {ex.Message}";
                    return;
                }
                // The worked state is updated incrementally here, without a full rebuild.
                // OnQsoInserted then runs the copy, share and upload steps as for a saved QSO.
                _services.AddWorked(qso);
                Reload();
                StatusText = L.Format("Status_DigitalLogged", qso.Callsign, qso.Band, qso.Mode);
                OnQsoInserted(qso);
                return;
        }
    }

    private void EditSelected()
    {
        if (_database is null || SelectedQso is null)
        {
            return;
        }
        var qso = SelectedQso;
        // Reload, mode refresh and rebuild run only when the edit dialog reports a change.
        if (_services.Dialogs.EditQso(qso, _database))
        {
            RefreshModeOptions();
            Reload();
            _ = RebuildWorkedIndexAsync();
        }
    }

    private void DeleteSelected()
    {
        if (_database is null || _selectedItems.Count == 0)
        {
            return;
        }
        // One selected row names its callsign in the prompt; several rows show the count.
        var message = _selectedItems.Count == 1
            ? L.Format("Msg_DeleteOne", _selectedItems[0].Callsign)
            : L.Format("Msg_DeleteMany", _selectedItems.Count);
        if (!_services.Dialogs.Confirm(message))
        {
            return;
        }
        // Rows are deleted by Id, then the list reloads and the worked index is rebuilt without
        // awaiting.
        _database.Qsos.Delete(_selectedItems.Select(q => q.Id));
        Reload();
        _ = RebuildWorkedIndexAsync();
    }

    private void UpdateQsl(Func<QslInfo, QslInfo> change)
    {
        if (_database is null || _selectedItems.Count == 0)
        {
            return;
        }
        // The change function maps old QSL info to new, and it is applied to the selected objects
        // in memory. For example, Clear applies ClearSent then ClearReceived. The batch is then
        // written, with no reload, so the same row objects remain displayed.
        foreach (var qso in _selectedItems)
        {
            qso.Qsl = change(qso.Qsl);
        }
        _database.Qsos.UpdateQsl(_selectedItems);
        UpdateStatus();
        _ = RebuildWorkedIndexAsync(); // QSL状態の変化で交信済み・確認済みの集計が変わる
    }

    // ------------------------------------------------------------ 無線機

    private async Task TuneToSelectedAsync()
    {
        // Only a row with a stored frequency can be tuned.
        var q = SelectedQso;
        if (q?.FrequencyMHz is not { } mhz)
        {
            return;
        }
        // MHz is converted to Hz by truncation, so 7.0745 MHz becomes 7074500 Hz.
        var hz = (long)(mhz * 1_000_000);
        var rig = ActiveRig;
        await rig.SetFrequencyAsync(hz);
        // The log mode is translated with the frequency as context. An unmappable mode leaves the
        // rig's mode unchanged after the frequency change.
        var mode = RadioModeExtensions.FromLogMode(q.Mode, hz);
        if (mode != RadioMode.Unknown)
        {
            await rig.SetModeAsync(mode);
        }
    }

    private async Task ShowSettingsAsync()
    {
        // Running state and the old defaults are recorded before the dialog. Comparing them
        // afterwards decides which form fields to update and which sessions to restart.
        var wasActive = Rig.IsActive; // 接続中の無線機は一度止めて張り直す
        var wasActive2 = Rig2.IsActive;
        var wasDigital = Digital.IsRunning;
        var previousCallsign = _services.Settings.MyCallsign;
        var previousTx = _services.Settings.DefaultTxPower;
        var previousTimeMode = _services.Settings.TimeDisplay;

        if (!_services.Dialogs.ShowSettings())
        {
            return;
        }
        // After a successful dialog, the time mode, CTY data, user lists, contest view, keyer
        // buttons and reference index are reloaded from the new settings.
        TimeDisplay.Mode = _services.Settings.TimeDisplay;
        _services.ReloadCty();
        _services.ReloadUserLists(); // ユーザー定義エリアで登録したQTH一覧を読む
        Entry.RefreshUserLists(); // エリアコード空欄はユーザー定義から補完するため揃える
        Entry.RefreshContest(); // CNTRの見え方は設定に従う
        OnPropertyChanged(nameof(IsContestEnabled));
        Keyer.RefreshButtons(); // ボタン定義を編集したら制御ウィンドウへ反映
        _services.ReloadReference();

        // 自局にかかわる既定値は、入力欄が古い値のまま残らないよう揃える
        // （AppServices は UI を知らないため、差し替え後の配り直しはここで行う）。
        _ = NetShare.UpdateOperatorAsync();
        CustomizationsChanged?.Invoke(this, EventArgs.Empty);
        if (_services.UserLists.Errors.Count > 0)
        {
            // 開いた事実だけで正常と判断させない
            _services.Dialogs.ShowError(string.Join("\n", _services.UserLists.Errors));
        }
        try
        {
            // The watch list is trimmed to the possibly reduced capacity. A database failure only
            // goes to the status bar.
            _database?.Watches.Prune(_services.Settings.Watch.Capacity);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            StatusText = ex.Message;
        }
        // The station callsign is replaced only if it still equals the old default. The same rule
        // applies to TX power, so values the user changed by hand survive.
        if (string.Equals(Entry.StationCallsign, previousCallsign, StringComparison.OrdinalIgnoreCase))
        {
            Entry.StationCallsign = _services.Settings.MyCallsign;
        }
        if (Entry.TxPower == previousTx)
        {
            Entry.TxPower = _services.Settings.DefaultTxPower;
        }
        Entry.RefreshSettings();
        // The form is cleared when the time mode changed or no callsign is entered, so a
        // half-typed time is not reinterpreted in another zone.
        if (_services.Settings.TimeDisplay != previousTimeMode
            || string.IsNullOrWhiteSpace(Entry.Callsign))
        {
            // 時刻の解釈が変わったので未確定の編集を破棄する
            Entry.Clear();
        }
        Reload();

        // Digital mode and each rig are restarted only if they were running before, and only if
        // they are still enabled after the change.
        if (wasDigital)
        {
            await Digital.StopAsync();
            if (_services.Settings.Digital.Enabled)
            {
                Digital.Start();
            }
        }
        RefreshRigs();
        if (wasActive)
        {
            await Rig.StopAsync();
            if (_services.Settings.Rig.Enabled)
            {
                Rig.Start();
            }
        }
        // Rig 2 also starts when it is newly enabled with auto-connect while rig 1 was running and
        // rig 2 is idle. Enabling the second rig mid-session then brings it up with the first.
        if (wasActive2 || (_services.Settings.Rig2.Enabled && wasActive && !Rig2.IsActive
                           && _services.Settings.Rig2.AutoConnect))
        {
            await Rig2.StopAsync();
            if (_services.Settings.Rig2.Enabled)
            {
                Rig2.Start();
            }
        }
        OnPropertyChanged(nameof(AnyRigActive));

    }

    /// <summary>無線機一覧と選択状態を設定に合わせて作り直す。</summary>
    private void RefreshRigs()
    {
        // Rigs is rebuilt with the same two instances in fixed order, and rig 2 is listed only
        // while enabled. Rig 1 is marked selected only when two rigs exist, so a single rig is not
        // highlighted.
        Rig.RefreshSettings();
        Rig2.RefreshSettings();
        Rigs.Clear();
        Rigs.Add(Rig);
        if (Rig2.IsEnabled)
        {
            Rigs.Add(Rig2);
        }
        Rig.IsSelected = ActiveRig == Rig && Rig2.IsEnabled;
        Rig2.IsSelected = ActiveRig == Rig2;
        OnPropertyChanged(nameof(ActiveRig));
        OnPropertyChanged(nameof(HasTwoRigs));
        CommandManagerHub.Invalidate();
    }

    /// <summary>どちらかが繋がっていれば両方止め、両方切れていれば立ち上げる。</summary>
    private async Task ToggleRigsAsync()
    {
        // If either rig is active, both are stopped. Otherwise rig 1 starts when enabled or when
        // there is no second rig, and rig 2 starts when enabled.
        if (AnyRigActive)
        {
            await Rig.StopAsync();
            await Rig2.StopAsync();
        }
        else
        {
            if (_services.Settings.Rig.Enabled || !Rig2.IsEnabled)
            {
                Rig.Start(); // 未設定でも再試行できるようにする
            }
            if (Rig2.IsEnabled)
            {
                Rig2.Start();
            }
        }
        OnPropertyChanged(nameof(AnyRigActive));
        CommandManagerHub.Invalidate();
    }

    /// <summary>新規入力に使う無線機を切り替える。2 台目が無効なら 1 台目にする。</summary>
    public void SelectRig(int number)
    {
        // Selecting a disabled rig 2 falls back to 1. Settings are saved only when the number
        // actually changes.
        if (number == 2 && !Rig2.IsEnabled)
        {
            number = 1;
        }
        if (_services.Settings.ActiveRig != number)
        {
            _services.Settings.ActiveRig = number;
            TrySaveSettings();
        }
        RefreshRigs();
        // The newly active rig's last known state is applied to the form at once, without waiting
        // for the next report.
        var state = ActiveRig.State;
        if (state is not null)
        {
            Entry.ApplyRigState(state);
        }
        StatusText = L.Format("Status_RigSelected", ActiveRig.Title, ActiveRig.ModelName);
    }

    private void OnRigState(RigViewModel rig, RadioState state)
    {
        // 前回受けた状態から周波数(500Hz以上)かモードが変わったか。
        var changed = !_lastRigStates.TryGetValue(rig, out var previous)
            || Math.Abs(previous.FrequencyHz - state.FrequencyHz) >= 500
            || previous.Mode != state.Mode;
        // The last state is stored before any switching, so the next report compares against it.
        _lastRigStates[rig] = state;

        if (rig != ActiveRig)
        {
            // 選択していない側を操作した（前回の値がない初回を除く）ときは、
            // 自動切替の設定ならそちらへ切り替える。
            if (changed && previous is not null
                && _services.Settings.RigSelect == RigSelectMode.LastChanged && rig.IsEnabled)
            {
                SelectRig(rig.Number);
            }
            return;
        }
        Entry.ApplyRigState(state);
        if (state.FrequencyHz > 0)
        {
            // Frequencies of zero or below are not passed on. Hz is converted to kHz, so 7074000
            // Hz becomes 7074.000 kHz.
            Cluster.RigFrequencyKHz = state.FrequencyHz / 1_000m;
        }
    }

    // ------------------------------------------------------------ バックアップ

    private void OnQsosChanged(object? sender, EventArgs e)
    {
        // 復元も含め、Qsos.Changed を発火する操作はすべてこのフラグの対象になる。
        _modifiedSinceBackup = true;
    }

    /// <summary>
    /// Runs when a log is closed, switched away from, or disposed at exit. It is skipped when exit
    /// backups are off, nothing changed, or settings saving is suppressed.
    /// </summary>
    private void AutoBackup(LogDatabase db)
    {
        var settings = _services.Settings.Backup;
        // 設定の保存を止めている間（復元後の再起動待ち等）は作らない。
        if (!settings.AutoBackupOnExit || !_modifiedSinceBackup || _services.SuppressSettingsSave)
        {
            return;
        }
        try
        {
            // A rotating backup keeps the configured number of generations. On success the time is
            // recorded, the change flag cleared and settings saved.
            BackupService.CreateRotating(_services.BackupFolder, settings.Generations,
                _services.CreateBackupSource(db));
            settings.LastBackupUtc = DateTime.UtcNow;
            _modifiedSinceBackup = false;
            _services.SaveSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or DbException or InvalidOperationException
            or NotSupportedException)
        {
            // 終了時処理でダイアログを出さない。
        }
    }

    private async Task BackupNowAsync()
    {
        var db = _database;
        // The name combines the log name, or "settings" when no log is open, with the local time
        // as yyyyMMdd_HHmmss.
        var fileName = $"HamlogEx-Manual_{(db is null ? "settings" : Path.GetFileNameWithoutExtension(db.FilePath))}"
            + $"_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
        var destination = _services.Dialogs.SaveFile(L["Dlg_Backup"], L["Filter_Backup"],
            Path.Combine(_services.BackupFolder, fileName));
        if (destination is null)
        {
            return;
        }
        IsBusy = true;
        StatusText = L["Status_BackingUp"];
        try
        {
            // The archive is built on a pool thread. Its manifest supplies the QSO,
            // print-definition and file counts for the message.
            var manifest = await Task.Run(() => BackupService.Create(destination, _services.CreateBackupSource(db)));
            _services.Settings.Backup.LastBackupUtc = DateTime.UtcNow;
            // A manual backup also clears the change flag, so an unchanged log is not backed up
            // again at exit.
            _modifiedSinceBackup = false;
            TrySaveSettings();
            _services.Dialogs.ShowInfo(L.Format("Msg_BackupDone", destination, manifest.QsoCount,
                manifest.PrintDefinitionCount, manifest.Files.Count));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException
            or InvalidOperationException or ArgumentException)
        {
            _services.Dialogs.ShowError(L.Format("Msg_BackupFailed", ex.Message));
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    private async Task RestoreAsync()
    {
        var source = _services.Dialogs.OpenFile(L["Dlg_Restore"], L["Filter_Backup"]);
        if (source is null)
        {
            return;
        }
        BackupManifest manifest;
        try
        {
            // The manifest is read before any dialog. A file that is not a backup archive is
            // rejected here.
            manifest = BackupService.ReadManifest(source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            _services.Dialogs.ShowError(L.Format("Msg_NotBackup", source, ex.Message));
            return;
        }

        var model = new RestoreViewModel(_services, source, manifest, _database?.FilePath);
        if (!_services.Dialogs.ShowRestore(model))
        {
            return;
        }

        bool allowForeignFolders;
        bool acceptRiskySettings;
        try
        {
            // Foreign folders are allowed without asking when none are listed. Otherwise the user
            // confirms a list of up to ten.
            allowForeignFolders = false;
            if (model.RestoreFiles)
            {
                var external = BackupService.OriginalFolders(manifest, SettingsStore.AppDataDirectory);
                allowForeignFolders = external.Count == 0 || _services.Dialogs.Confirm(
                    L.Format("Msg_RestoreOriginalFolders", string.Join(Environment.NewLine, external.Take(10).Select(f => "  " + f))));
            }
            acceptRiskySettings = false;
            // Risky settings are examined only when settings are being restored and the archive
            // has them. Up to fifteen are listed for confirmation.
            if (model.RestoreSettings && model.HasSettings)
            {
                var risky = BackupService.RiskySettings(source);
                acceptRiskySettings = risky.Count == 0 || _services.Dialogs.Confirm(
                    L.Format("Msg_RestoreRiskySettings", string.Join(Environment.NewLine, risky.Take(15).Select(r => "  " + r))));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _services.Dialogs.ShowError(L.Format("Msg_RestoreFailed", ex.Message));
            return;
        }

        var options = model.BuildOptions(allowForeignFolders, acceptRiskySettings);
        IsBusy = true;
        StatusText = L["Status_Restoring"];
        try
        {
            // 復元前の状態を退避し、現在開いているファイルを上書きするなら一度閉じる
            var safety = Path.Combine(_services.BackupFolder,
                $"HamlogEx_BeforeRestore_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            var current = _database;
            await Task.Run(() => BackupService.Create(safety, _services.CreateBackupSource(current)));
            // The open log is closed only when the restore writes to its own file, compared by
            // full path without case.
            if (options.LogDestination is not null && _database is not null
                && string.Equals(Path.GetFullPath(options.LogDestination), Path.GetFullPath(_database.FilePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                CloseDatabase();
            }
            var result = await Task.Run(() => BackupService.Restore(source, options));
            // IsBusy is cleared here because OpenDatabase does nothing while busy, and it may be
            // called just below.
            IsBusy = false;
            var notices = L.Format("Msg_RestoreDone", result.RestoredFiles.Count, safety);
            if (result.Relocated.Count > 0)
            {
                notices += Environment.NewLine + Environment.NewLine + L["Msg_RestoreRelocated"] + Environment.NewLine
                    + string.Join(Environment.NewLine, result.Relocated.Take(10).Select(r => $"  {r.Item1} → {r.Item2}"));
            }
            if (result.SettingsRestored)
            {
                // 復元した設定を終了時の保存で上書きしないよう止めてから再起動する。
                _services.SuppressSettingsSave = true;
                _services.Dialogs.ShowInfo(notices + Environment.NewLine + Environment.NewLine + L["Msg_RestoreRestart"]);
                RestartRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _services.Dialogs.ShowInfo(notices);
                // The restored log is opened when there is one. Otherwise, if the current log was
                // closed, the last used log is reopened if it still exists.
                if (result.LogPath is not null)
                {
                    OpenDatabase(result.LogPath);
                }
                else if (_database is null)
                {
                    var last = _services.Settings.LastDatabasePath;
                    if (last is not null && File.Exists(last)) OpenDatabase(last);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or DbException or InvalidOperationException or ArgumentException)
        {
            _services.Dialogs.ShowError(L.Format("Msg_RestoreFailed", ex.Message));
            // On failure IsBusy is cleared before reopening the last log, so a closed log does not
            // leave the window empty.
            IsBusy = false;
            if (_database is null)
            {
                var last = _services.Settings.LastDatabasePath;
                if (last is not null && File.Exists(last)) OpenDatabase(last);
            }
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    private void CloseDatabase()
    {
        // The teardown order matches OpenDatabase. Windows close, the change handler is detached
        // and the worked state reset before the log is disposed. No automatic backup is made here.
        var db = _database;
        if (db is null)
        {
            return;
        }
        _services.Dialogs.CloseWindowsFor(db);
        db.Qsos.Changed -= OnQsosChanged;
        _database = null;
        _services.ResetWorked();
        // Spots and decodes are re-marked after the reset so their marks reflect no open log.
        Cluster.ReevaluateSpots(); // 未照合に戻す。古いままだと「済」「未」を間違った意味で表示する
        Digital.ReevaluateDecodes(); // same: 開いてから記録しても未照合のまま表示し続けないため
        db.Dispose();
        Entry.Clear();
        ClearSelection();
        Reload();
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DatabasePath));
        OnPropertyChanged(nameof(HasDatabase));
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Message left by LoadBundledAreaCodesIfEmpty and shown at the end of OpenDatabase, after the
    /// count status has been written.
    /// </summary>
    private string? _openNotice;

    /// <summary>
    /// Bundled codes load only when the setting allows and the log's code table is empty.
    /// AddMissing never overwrites entries. Both the count message and any error are kept in
    /// _openNotice instead of shown at once.
    /// </summary>
    private void LoadBundledAreaCodesIfEmpty(LogDatabase db)
    {
        if (!_services.Settings.AutoLoadBundledAreaCodes)
        {
            return;
        }
        try
        {
            if (db.AreaCodes.Count() > 0)
            {
                return;
            }
            var added = db.AreaCodes.ImportBundled(AreaCodeMergeMode.AddMissing);
            _openNotice = L.Format("Msg_BundledAreaCodesLoaded", added);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or IOException)
        {
            _openNotice = ex.Message;
        }
    }

    private void ShowDataCheck()
    {
        if (_database is not { } db)
        {
            return;
        }
        // The source is a function, so the dialog re-queries the current filter in ascending order
        // whenever it needs fresh data.
        var source = () => db.Qsos.Query(BuildFilter(ascending: true));
        var model = new DataCheckViewModel(_services, db, source);
        if (_services.Dialogs.ShowDataCheck(model))
        {
            RefreshModeOptions();
            Reload();
            _ = RebuildWorkedIndexAsync();
        }
    }

    private void ShowReplace()
    {
        if (_database is not { } db)
        {
            return;
        }
        // The selection is copied so the dialog keeps its own target list while the main list
        // changes.
        var selected = _selectedItems.ToList();
        var source = () => db.Qsos.Query(BuildFilter(ascending: true));
        var model = new ReplaceViewModel(_services, db, source, selected);
        if (_services.Dialogs.ShowReplace(model))
        {
            RefreshModeOptions();
            Reload();
            _ = RebuildWorkedIndexAsync();
        }
    }

    private void ShowOnlineQsl()
    {
        if (_database is not { } db)
        {
            return;
        }
        // Reload and rebuild run only when the dialog reports that something changed.
        if (_services.Dialogs.ShowOnlineQsl(new OnlineQslViewModel(_services, db)))
        {
            Reload();
            _ = RebuildWorkedIndexAsync();
        }
    }

    /// <summary>共同運用の相手から受信した1件。</summary>
    private void OnNetQso(Qso qso, string from)
    {
        // The received QSO is inserted directly. It is not passed to OnQsoInserted, so it is not
        // copied to other logs, re-shared or uploaded.
        if (_database is not { } db)
        {
            return;
        }
        try
        {
            // 同一局の再送で重複記録しない。
            var nearby = db.Qsos.FindNear(qso.Callsign, qso.StartUtc, TimeSpan.FromMinutes(2));
            if (nearby.Any(q => NetShareProtocol.IsSameQso(q, qso)))
            {
                // インポート中に重複と判定したものは、インポートが失敗したときにやり直す。
                if (_importing)
                {
                    _skippedDuringImport.Add(() => OnNetQso(qso, from));
                }
                return;
            }
            if (_services.Settings.Dx.AutoFillDxInfo)
            {
                QsoEnricher.Enrich(qso, _services.Cty, overwrite: false);
            }
            db.Qsos.Insert(qso);
            _services.AddWorked(qso);
            Reload();
            // A new row can turn the entered callsign into a duplicate, so the form's duplicate
            // mark is refreshed along with spot and decode marks.
            Entry.RefreshDuplicate();
            Cluster.ReevaluateSpots();
            Digital.ReevaluateDecodes();
            StatusText = L.Format("Status_NetQso", qso.Callsign, qso.Band, qso.Mode, from);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            StatusText = ex.Message;
        }
    }

    private void ExportJarlElog()
    {
        if (_database is not { } db)
        {
            return;
        }
        var contest = _services.Settings.Contest;
        if (string.IsNullOrWhiteSpace(contest.ContestId))
        {
            _services.Dialogs.ShowError(L["Contest_NoId"]);
            return;
        }
        List<Qso> qsos;
        try
        {
            // The contest QSOs are selected by id and time window, as for Cabrillo, but database
            // errors are shown here instead of propagating.
            qsos = db.Qsos.FindByContest(contest.ContestId, contest.StartUtc, contest.EndUtc);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            _services.Dialogs.ShowError(ex.Message);
            return;
        }
        if (qsos.Count == 0)
        {
            _services.Dialogs.ShowInfo(L.Format("Contest_NoQsos", contest.ContestId));
            return;
        }
        var model = new JarlElogViewModel(_services, qsos);
        if (!_services.Dialogs.ShowJarlElog(model))
        {
            return;
        }
        // The file name comes from the callsign entered in the dialog, with '/' replaced by '_'
        // and lower-cased. "AB1CD/1" gives "ab1cd_1.log"; with no callsign it is "elog.log".
        var suggested = string.IsNullOrWhiteSpace(model.Callsign)
            ? "elog"
            : model.Callsign.Replace('/', '_').ToLowerInvariant();
        var destination = _services.Dialogs.SaveFile(L["Jarl_ExportTitle"],
            "JARL e-log (*.log;*.txt)|*.log;*.txt|All files|*.*", suggested + ".log");
        if (destination is null)
        {
            return;
        }
        try
        {
            // The text encoding comes from the contest settings. The writer is closed before the
            // success message.
            using (var writer = new StreamWriter(destination, append: false, JarlElog.GetEncoding(contest)))
            {
                JarlElog.Write(writer, contest, model.BuildValues(), qsos);
            }
            TrySaveSettings(); // 入力した提出情報はエクスポート成功後に保存する
            _services.Dialogs.ShowInfo(L.Format("Jarl_Exported", qsos.Count, destination));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>コンテスト記録の開始。コンテスト名は必須。</summary>
    private void ToggleContest()
    {
        // An id is asked for only when switching on without one. It is stored trimmed and
        // upper-cased, so " test " becomes "TEST". A blank answer or cancel leaves contest mode
        // off.
        var settings = _services.Settings.Contest;
        if (!settings.Enabled && string.IsNullOrWhiteSpace(settings.ContestId))
        {
            var name = _services.Dialogs.AskText(L["Contest_Title"], L["Contest_AskId"]);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            settings.ContestId = name.Trim().ToUpperInvariant();
        }
        // The setting flips and is saved. The entry form, row colouring and command bindings are
        // then told, and the status bar reports the new state.
        settings.Enabled = !settings.Enabled;
        TrySaveSettings();
        Entry.RefreshContest();
        OnPropertyChanged(nameof(IsContestEnabled));
        CustomizationsChanged?.Invoke(this, EventArgs.Empty);
        StatusText = settings.Enabled
            ? L.Format("Status_ContestOn", settings.ContestId)
            : L["Status_ContestOff"];
    }

    private async Task UseSpotAsync(DxSpot spot)
    {
        // While a QSO is being edited, a spot click changes nothing.
        if (Entry.IsEditMode)
        {
            return; // 修正中は入力欄を変えない
        }
        // 入力欄を先に片付ける。ダイヤル送信が失敗しても、
        // 周波数だけが変わって入力が止まることがない。
        Entry.Clear();
        Entry.Callsign = spot.DxCall;
        var mode = SpotRow.ModeOf(spot);
        var rig = ActiveRig;
        if (rig.IsConnected)
        {
            // kHz is converted to Hz by truncation, so 14074.5 kHz becomes 14074500 Hz. The mode
            // is set only if the spot's mode maps to a rig mode.
            var hz = (long)(spot.FrequencyKHz * 1000);
            try
            {
                await rig.SetFrequencyAsync(hz);
                var radioMode = mode.Length > 0
                    ? RadioModeExtensions.FromLogMode(mode, hz)
                    : RadioMode.Unknown;
                if (radioMode != RadioMode.Unknown)
                {
                    await rig.SetModeAsync(radioMode);
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
            {
                StatusText = ex.Message;
            }
        }
        else
        {
            // Without a connected rig, the spot's frequency goes into the form as MHz with up to
            // six decimals, for example 14.0745. A blank spot mode leaves the form's mode as it
            // was.
            Entry.FrequencyText = spot.FrequencyMHz.ToString("0.######", CultureInfo.InvariantCulture);
            if (mode.Length > 0)
            {
                Entry.Mode = mode;
            }
        }
    }

    private void ShowQrReceive()
    {
        if (_database is not { } db)
        {
            return;
        }
        var model = new QrReceiveViewModel(_services, db);
        if (_services.Dialogs.ShowQrReceive(model))
        {
            Reload();
            _ = RebuildWorkedIndexAsync();
        }
    }

    /// <summary>
    /// Each call restarts a single 300 ms countdown. Fast typing therefore triggers one reload, 300
    /// ms after the last keystroke.
    /// </summary>
    private void ScheduleFilter() => _filterDebounce.Change(300, Timeout.Infinite);

    private void ClearFilter()
    {
        // Fields are written directly, bypassing the setters, which would each reload or debounce.
        // The notifications are raised by hand, followed by one Reload.
        _filterCallsign = _filterText = _filterBand = _filterMode = string.Empty;
        _filterQsl = QslFilterOptions[0];
        _filterFrom = _filterTo = null;
        OnPropertyChanged(nameof(FilterCallsign));
        OnPropertyChanged(nameof(FilterText));
        OnPropertyChanged(nameof(FilterBand));
        OnPropertyChanged(nameof(FilterMode));
        OnPropertyChanged(nameof(FilterQsl));
        OnPropertyChanged(nameof(FilterFrom));
        OnPropertyChanged(nameof(FilterTo));
        Reload();
    }

    /// <summary>
    /// Dates are taken as whole days in the displayed time zone and converted to UTC. The upper
    /// bound is the start of the next day, so picking the same From and To day covers exactly that
    /// day.
    /// </summary>
    private QsoFilter BuildFilter(bool ascending = false) => new()
    {
        Callsign = FilterCallsign,
        Text = FilterText,
        Band = FilterBand,
        Mode = FilterMode,
        Qsl = FilterQsl?.Value ?? QslFilter.All,
        // 日付は表示している時刻の日として解釈する。
        FromUtc = FilterFrom is { } from ? TimeDisplay.ToUtc(from.Date) : null,
        ToUtc = FilterTo is { } to ? TimeDisplay.ToUtc(to.Date.AddDays(1)) : null,
        Descending = !ascending,
    };

    private void ClearSelection()
    {
        // The multi-selection is cleared before SelectedQso, so the UpdateStatus that the setter
        // triggers already sees an empty selection.
        _selectedItems = [];
        SelectedQso = null;
    }

    /// <summary>一覧を再読み込みする。</summary>
    public void Reload()
    {
        if (_database is null)
        {
            Qsos = [];
            return;
        }
        // Reload creates new row objects, so the selection is restored by Id and becomes null if
        // the row is filtered out or deleted.
        var selectedId = SelectedQso?.Id;
        Qsos = new ObservableCollection<Qso>(_database.Qsos.Query(BuildFilter(ascending: false)));
        // TotalCount counts the whole log, so the status bar can show filtered and total counts
        // side by side.
        TotalCount = _database.Qsos.Count();

        if (selectedId is { } id)
        {
            SelectedQso = Qsos.FirstOrDefault(q => q.Id == id);
        }
        // History is refreshed for the entered callsign, or else for the callsign last looked up.
        ShowHistory(Entry.Callsign.Length > 0 ? Entry.Callsign : _historyCallsign);
        UpdateStatus();
    }

    // ------------------------------------------------------------ 共有データ

    private void RefreshRecentFiles()
    {
        // Every item shares OpenRecentCommand with its path as the parameter, so opening from the
        // menu goes through OpenDatabase.
        RecentFiles.Clear();
        foreach (var path in _services.Settings.RecentFiles)
        {
            RecentFiles.Add(new RecentFileItem(path, OpenRecentCommand));
        }
    }

    /// <summary>ログにあるモードに、入力欄の既定の選択肢も加えて絞り込みの選択肢にする。
    /// 選択中のモードが無くなったら絞り込みを解除する。</summary>
    private void RefreshModeOptions()
    {
        // Modes found in the log are merged with the entry form's default modes. They are sorted,
        // with the empty "all" choice first.
        var modes = _database?.Qsos.GetDistinctModes() ?? [];
        foreach (var m in QsoEntryViewModel.ModeOptions)
        {
            if (!modes.Contains(m))
            {
                modes.Add(m);
            }
        }
        var selected = FilterMode;
        ModeOptions.Clear();
        ModeOptions.Add(string.Empty);
        foreach (var m in modes.OrderBy(m => m))
        {
            ModeOptions.Add(m);
        }
        // A selected mode that no longer exists resets to empty through the field, which does not
        // reload. Each caller reloads right after.
        _filterMode = ModeOptions.Contains(selected) ? selected : string.Empty;
        OnPropertyChanged(nameof(FilterMode));
    }

    private string _historyCallsign = string.Empty;

    /// <summary>基本コールで交信履歴とウォッチを引く。3文字未満のときは検索しない。</summary>
    private void ShowHistory(string? callsign)
    {
        // The lookup uses the base callsign. Fewer than three characters, no open log, or a busy
        // state leaves both lists empty. History is capped at 50 rows and watch hits at 20.
        _historyCallsign = CallsignHelper.GetBaseCallsign(callsign);
        History.Clear();
        // ログを開いていないときと、処理中（インポート等）は検索しない。
        if (_database is not null && !IsBusy && _historyCallsign.Length >= 3)
        {
            foreach (var q in _database.Qsos.FindHistory(_historyCallsign, 50))
            {
                History.Add(q);
            }
        }
        OnPropertyChanged(nameof(HistoryHeader));

        WatchHits.Clear();
        var watchSettings = _services.Settings.Watch;
        // Watch hits also require the watch feature and its search-on-callsign option. A database
        // failure only goes to the status bar, so the history already shown stays.
        if (_database is not null && !IsBusy && watchSettings.Enabled && watchSettings.SearchOnCallsign
            && _historyCallsign.Length >= 3)
        {
            try
            {
                foreach (var w in _database.Watches.FindByCallsign(_historyCallsign, 20))
                {
                    WatchHits.Add(w);
                }
            }
            catch (Exception ex) when (ex is DbException or InvalidOperationException)
            {
                // 交信履歴の表示全体を落とさない
                StatusText = ex.Message;
            }
        }
        OnPropertyChanged(nameof(WatchHeader));
    }

    public string ReferenceText
    {
        get => _referenceText;
        private set
        {
            // HasReference is raised with the text, though it is computed from ReferenceFiles.
            if (SetProperty(ref _referenceText, value))
            {
                OnPropertyChanged(nameof(HasReference));
            }
        }
    }

    /// <summary>参照ファイル（メモ・写真）が1つでもあれば出す。</summary>
    public bool HasReference => ReferenceFiles.Count > 0;

    /// <summary>参照ファイル・写真を関連付けアプリで開く。</summary>
    public RelayCommand OpenReferenceCommand { get; }

    /// <summary>入力中のコールに対応するメモと写真を集める。メモは本文を表示用にまとめる。</summary>
    private void ShowReference(string callsign)
    {
        ReferenceImages.Clear();
        ReferenceFiles.Clear();
        var text = string.Empty;
        var reference = _services.Reference;
        // References are looked up with the callsign as entered, not the base callsign, once it
        // has three or more characters.
        if (reference is not null && callsign.Length >= 3)
        {
            var (memos, images) = reference.Find(callsign);
            var builder = new StringBuilder();
            foreach (var memo in memos)
            {
                ReferenceFiles.Add(memo);
                try
                {
                    // Each memo is decoded with its detected encoding, and the preamble bytes are
                    // skipped so a byte-order mark does not appear in the text.
                    var bytes = File.ReadAllBytes(memo);
                    var encoding = TextEncodingDetector.Detect(bytes, false);
                    var preamble = TextEncodingDetector.GetPreambleLength(bytes, encoding);
                    var content = encoding.GetString(bytes, preamble, bytes.Length - preamble);
                    if (builder.Length > 0)
                    {
                        builder.Append("\n\n");
                    }
                    // When several memos match, each is headed by its file name in brackets and
                    // separated by a blank line.
                    if (memos.Count > 1)
                    {
                        builder.Append('[').Append(Path.GetFileName(memo)).Append("]\n");
                    }
                    // Memos longer than 4000 characters are cut at 4000 and end with " …". Shorter
                    // ones lose trailing whitespace. A read failure puts the error message in
                    // place of the text.
                    builder.Append(content.Length > 4000 ? content[..4000] + " …" : content.TrimEnd());
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    builder.Append(ex.Message);
                }
            }
            text = builder.ToString();
            // Only the first 12 images are shown, and each is also added to ReferenceFiles so it
            // can be opened.
            foreach (var image in images.Take(12))
            {
                ReferenceImages.Add(image);
                ReferenceFiles.Add(image);
            }
        }
        ReferenceText = text;
        // Raised explicitly because adding to ReferenceFiles does not notify HasReference.
        OnPropertyChanged(nameof(HasReference));
    }

    /// <summary>状態バー左端に件数・選択数・記録番号を出す。</summary>
    private void UpdateStatus()
    {
        // Skipped while busy, so progress messages stay visible. Callers run it again once IsBusy
        // is cleared.
        if (IsBusy)
        {
            return;
        }
        // With several rows selected the text shows shown, total and selected counts. Otherwise it
        // shows shown and total.
        var text = _selectedItems.Count > 1
            ? L.Format("Status_CountSelected", Qsos.Count, TotalCount, _selectedItems.Count)
            : L.Format("Status_Count", Qsos.Count, TotalCount);
        // The record number is added only for one saved row (Id above zero) and only when at most
        // one row is selected.
        if (_selectedItems.Count <= 1 && SelectedQso is { Id: > 0 } selected && _database is not null)
        {
            try
            {
                text += "   " + L.Format("Status_RecordNumber", _database.Qsos.RecordNumberOf(selected));
            }
            catch (Exception ex) when (ex is DbException or InvalidOperationException)
            {
                // 記録番号は補足情報なので、取れなくても件数だけ出す
            }
        }
        StatusText = text;
        // The counter is refreshed with every status update, so saves and reloads also advance it.
        UpdateCounter();
    }

    private void UpdateClock()
    {
        var now = DateTime.UtcNow;
        ClockUtc = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        // The right-hand clock shows JST by default. Local display mode replaces it with the
        // machine's local time marked LT.
        ClockLocal = JapanTime.FromUtc(now).ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " JST";
        if (_services.Settings.TimeDisplay == TimeDisplayMode.Local)
        {
            ClockLocal = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " LT";
        }
    }

    private void TrySaveSettings()
    {
        try
        {
            // Settings write failures go to the status bar instead of a dialog, and the caller
            // carries on.
            _services.SaveSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>比較用の絶対パス。正規化できないパスはそのまま返す。</summary>
    internal static string FullPathOrSelf(string path)
    {
        // Used when comparing log paths without case. Paths that cannot be normalized are compared
        // as written instead of throwing.
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }
}
