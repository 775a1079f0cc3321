using System.Diagnostics;
using System.IO.Ports;
using System.Text.Json;
using HamlogEx.App.Localization;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.IO;
using HamlogEx.Core.Lists;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Digital;
using HamlogEx.Hqsl;
using HamlogEx.Radio;

namespace HamlogEx.App.Services;

/// <summary>
/// アプリ全体で共有するサービスと状態 (設定、CTY、交信済み索引、無線機カタログ、各種クライアント)。
/// 起動時に 1 つだけ作る。WPF には依存しない (ダイアログと印刷は起動側から受け取る)。
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Guards WorkedIndex, _pendingWorked, _rebuildingWorked and _workedGeneration together; they
    /// must always change under it as one unit.
    /// </summary>
    private readonly object _workedLock = new();
    private readonly List<Qso> _pendingWorked = [];
    /// <summary>
    /// Case-insensitive by callsign. A null result is cached as well, so a failed lookup isn't
    /// retried until the settings change. The lock on this dictionary also guards _callbook and
    /// _callbookKey.
    /// </summary>
    private readonly Dictionary<string, CallbookInfo?> _callbookCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly RadioDriverRegistry _radioRegistry = new();
    private readonly List<string> _startupWarnings = [];
    private int _workedGeneration;
    private bool _rebuildingWorked;
    private ConfirmationPolicy _savedPolicy;
    private ICallbookClient? _callbook;
    /// <summary>
    /// Provider, user and protected password; a change in any of them rebuilds the client and
    /// empties the cache.
    /// </summary>
    private (CallbookProvider, string, string) _callbookKey;

    // Core が名指しできない WSJT-X の wsjtx.log を取り込み形式に足す (一度だけ)。
    static AppServices() => FormatRegistry.Importers = [.. FormatRegistry.Importers, new WsjtxLogCsvImporter()];

    /// <param name="http">オンライン QSL の通信に使う HttpClient（既定は各クライアントの共有のもの）。</param>
    public AppServices(AppSettings settings, IDialogService dialogs, IPrintService printer, HttpClient? http = null)
    {
        Settings = settings;
        Dialogs = dialogs;
        Printer = printer;
        // Baseline for SaveSettings to detect a change in the QSL confirmation policy.
        _savedPolicy = settings.Dx.Confirmation;
        OnlineQsl = new OnlineQslService(settings, http);
        if (settings.LoadWarning is { } warning) _startupWarnings.Add(warning);

        // プラグインは機種カタログより先に読む (カタログは作成時にドライバの機種を写す)。
        _radioRegistry.LoadPlugins(UserPluginDirectory);
        _startupWarnings.AddRange(_radioRegistry.LoadErrors);
        RadioModels = new RadioModelCatalog(_radioRegistry);
        // A missing or broken rigs.json doesn't stop startup but becomes a warning; other
        // exception types still propagate.
        try
        {
            RadioModels.LoadFromFile(UserRigsFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _startupWarnings.Add($"{UserRigsFile}: {ex.Message}");
        }

        LoadCty();
        UserLists = UserListSet.Load(settings.UserLists);
        _startupWarnings.AddRange(UserLists.Errors);
        Reference = CreateReference();
        // Set last, so Current never points at a half-built instance. A second instance replaces
        // it.
        Current = this;
    }

    /// <summary>起動時に作られた唯一のインスタンス。</summary>
    public static AppServices Current { get; private set; } = null!;

    /// <summary>起動ファイルも最終使用ファイルも無いときに開く標準ログ。</summary>
    public static string DefaultLogPath => Path.Combine(CreatedFolder(AppPaths.DocumentsDirectory), "MyLog.hxlog");

    public static string DefaultBackupFolder => Path.Combine(AppPaths.DocumentsDirectory, "Backup");

    /// <summary>利用者の印刷定義 (*.hxprint.json) と一覧定義 (*.hxlist.json) の置き場所。</summary>
    public static string PrintDefinitionDirectory => Path.Combine(AppPaths.DocumentsDirectory, "PrintDefinitions");

    /// <summary>利用者が追加する無線機の機種カタログ (JSON)。</summary>
    public static string UserRigsFile => Path.Combine(AppPaths.AppDataDirectory, "rigs.json");

    /// <summary>無線機ドライバのプラグイン (DLL) を置くフォルダ。</summary>
    public static string UserPluginDirectory => Path.Combine(AppPaths.AppDataDirectory, "plugins");

    public AppSettings Settings { get; }
    public IDialogService Dialogs { get; }
    public IPrintService Printer { get; }
    public OnlineQslService OnlineQsl { get; }
    public RadioModelCatalog RadioModels { get; }
    public LicenseLookupClient LicenseClient { get; } = new();

    /// <summary>設定の読み込み・プラグイン・機種カタログ・コールリストの問題 (起動後に状態欄へ出す)。</summary>
    public IReadOnlyList<string> StartupWarnings => _startupWarnings;

    public CtyDatabase? Cty { get; private set; }

    /// <summary>CTY を読み込んだファイル。</summary>
    public string? CtyPath { get; private set; }

    public event EventHandler? CtyChanged;

    /// <summary>QSL 確認の扱いが変わり、交信済み索引を作り直す必要があるとき。</summary>
    public event EventHandler? WorkedRebuildRequested;

    /// <summary>配色などの見た目の設定が変わったとき (起動側が ThemeManager で当てる)。</summary>
    public event EventHandler? AppearanceChanged;

    public UserListSet UserLists { get; private set; }

    /// <summary>メモ・写真のフォルダ。使わない設定なら null。</summary>
    public ReferenceFolder? Reference { get; private set; }

    /// <summary>自局位置 (緯度経度の設定、なければグリッドロケーター)。</summary>
    public (double Lat, double Lon)? MyPosition
        => GeoLocation.MyPosition(Settings.Dx.MyLatitude, Settings.Dx.MyLongitude, Settings.Dx.MyGrid);

    /// <summary>
    /// An empty setting means Documents\HQSL. Unlike BackupFolder, the folder isn't created here.
    /// </summary>
    public string HqslStorageFolder => Settings.Hqsl.StorageFolder.Length > 0
        ? Settings.Hqsl.StorageFolder
        : Path.Combine(AppPaths.DocumentsDirectory, "HQSL");

    /// <summary>バックアップの保存先 (作成済み)。</summary>
    public string BackupFolder => CreatedFolder(string.IsNullOrWhiteSpace(Settings.Backup.Folder)
        ? DefaultBackupFolder
        : Settings.Backup.Folder);

    /// <summary>true の間は設定を保存せず自動バックアップもしない (復元後の再起動待ち)。</summary>
    public bool SuppressSettingsSave { get; set; }

    // ---- 交信済み索引 ----

    public WorkedIndex? WorkedIndex { get; private set; }

    /// <summary>索引の作り直しを始める。戻り値の世代が最新のときだけ <see cref="EndWorkedRebuild"/> が索引を入れ替える。</summary>
    public int BeginWorkedRebuild()
    {
        lock (_workedLock)
        {
            // A new rebuild discards the pending list, and the token bump makes an older rebuild's
            // End a no-op.
            _pendingWorked.Clear();
            _rebuildingWorked = true;
            return ++_workedGeneration;
        }
    }

    public void EndWorkedRebuild(int token, WorkedIndex? index)
    {
        lock (_workedLock)
        {
            // Stale token: that rebuild was superseded or reset; the pending list stays for the
            // current one.
            if (token != _workedGeneration) return;
            // A null index, e.g. a failed build, keeps the old index but still ends rebuild mode.
            if (index is not null)
            {
                // 作り直しの間に登録された QSO を新しい索引にも入れる。
                foreach (var q in _pendingWorked) index.Add(q);
                WorkedIndex = index;
            }
            _pendingWorked.Clear();
            _rebuildingWorked = false;
        }
    }

    public void AddWorked(Qso qso)
    {
        lock (_workedLock)
        {
            // The old index is updated too, so lookups during a rebuild already see the new QSO.
            WorkedIndex?.Add(qso);
            if (_rebuildingWorked) _pendingWorked.Add(qso);
        }
    }

    /// <summary>ログを切り替えた・閉じたときに索引を捨てる (作り直し中のものも無効にする)。</summary>
    public void ResetWorked()
    {
        lock (_workedLock)
        {
            WorkedIndex = null;
            _pendingWorked.Clear();
            _rebuildingWorked = false;
            // The bump makes an in-flight rebuild's EndWorkedRebuild a no-op, so an old log's
            // index never comes back.
            _workedGeneration++;
        }
    }

    // ---- CTY・コールリスト・リファレンス ----

    public void ReloadCty()
    {
        // Cty is replaced before the event so handlers read the new data. Cty may be null if
        // nothing could be loaded.
        LoadCty();
        CtyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>cty.dat を設定フォルダへ取得して読み直す。保存したパスを返す。</summary>
    public async Task<string> DownloadCtyAsync()
    {
        var path = await CtyFiles.DownloadAsync(Path.Combine(AppPaths.AppDataDirectory, "cty.dat"));
        ReloadCty();
        return path;
    }

    private void LoadCty()
    {
        Cty = CtyFiles.TryLoad(Settings.Dx.CtyFilePath, AppPaths.AppDataDirectory, out var path);
        CtyPath = path;
    }

    /// <summary>
    /// Raises no event, unlike ReloadCty; callers must refresh whatever uses the lists.
    /// </summary>
    public void ReloadUserLists() => UserLists = UserListSet.Load(Settings.UserLists);

    public void ReloadReference() => Reference = CreateReference();

    private ReferenceFolder? CreateReference()
        => Settings.Reference.Enabled && Directory.Exists(Settings.Reference.Folder)
            ? new ReferenceFolder(Settings.Reference.Folder)
            : null;

    // ---- 無線機 ----

    /// <summary>リグ設定から、機種カタログのドライバで無線機を作る (接続はしない)。</summary>
    public IRadio CreateRadio(RigSettings rig)
    {
        var model = RadioModels.Find(rig.ModelId)
            ?? throw new InvalidOperationException(LocalizationManager.Instance.Format("Rig_UnknownModel", rig.ModelId));
        var options = new RadioConnectionOptions
        {
            TransportKind = string.Equals(rig.Transport, "tcp", StringComparison.OrdinalIgnoreCase)
                ? CatTransportKind.Tcp
                : CatTransportKind.Serial,
            Host = rig.Host,
            Port = rig.TcpPort,
            Serial = new()
            {
                PortName = rig.PortName,
                BaudRate = rig.BaudRate,
                DataBits = rig.DataBits,
                Parity = Enum.TryParse<Parity>(rig.Parity, true, out var parity) ? parity : Parity.None,
                StopBits = Enum.TryParse<StopBits>(rig.StopBits, true, out var stop) ? stop : StopBits.One,
                RtsEnable = rig.Rts,
                DtrEnable = rig.Dtr,
            },
        };
        // Overridden only when set, and trimmed; otherwise the model's own CI-V address applies.
        if (!string.IsNullOrWhiteSpace(rig.CivAddress)) options.ParameterOverrides["civAddress"] = rig.CivAddress.Trim();
        return RadioFactory.Create(_radioRegistry, model, options);
    }

    // ---- コールブック ----

    public bool IsCallbookCached(string callsign)
    {
        lock (_callbookCache) return _callbookCache.ContainsKey(callsign);
    }

    /// <summary>設定のコールブック (QRZ.com / HamQTH) で引く。使わない設定なら null。結果はキャッシュする。</summary>
    public async Task<CallbookInfo?> LookupCallbookAsync(string callsign, CancellationToken ct)
    {
        // The client is fetched first because a settings change clears the cache.
        var client = CallbookClient();
        if (client is null) return null;
        lock (_callbookCache)
        {
            // The cache is checked under the lock but the network call isn't, so two lookups of
            // one call both query it and the last write wins.
            if (_callbookCache.TryGetValue(callsign, out var cached)) return cached;
        }
        var info = await client.LookupAsync(callsign, ct);
        // A cancelled or failed lookup throws before this, so nothing is cached for it.
        lock (_callbookCache) _callbookCache[callsign] = info;
        return info;
    }

    private ICallbookClient? CallbookClient()
    {
        var c = Settings.Callbook;
        var key = (c.Provider, c.User, c.PasswordProtected);
        lock (_callbookCache)
        {
            if (_callbook is null || key != _callbookKey)
            {
                _callbookCache.Clear();
                _callbookKey = key;
                // The password is decrypted only when the client is rebuilt.
                var password = Secrets.Unprotect(c.PasswordProtected);
                _callbook = c.Provider switch
                {
                    CallbookProvider.Qrz => new QrzCallbookClient(c.User, password),
                    CallbookProvider.HamQth => new HamQthCallbookClient(c.User, password),
                    _ => null,
                };
            }
            return _callbook;
        }
    }

    // ---- 印刷・一覧定義 ----

    /// <summary>
    /// 印刷・一覧に使う文脈 (自局情報、時刻の表示基準、リグ・アンテナ表、コールリスト)。
    /// asOriginal なら時刻を記録どおりの UTC で出す。useForQsl と includePhoto は呼び出し側の用途の区別で、文脈の中身は変わらない。
    /// </summary>
    public QslRenderContext CreateRenderContext(bool useForQsl = false, bool asOriginal = false, bool includePhoto = false) => new()
    {
        MyCallsign = Settings.MyCallsign,
        MyQth = Settings.MyQth,
        MyName = Settings.MyName,
        MyGrid = Settings.Dx.MyGrid,
        ZoneName = asOriginal ? "UTC" : TimeDisplay.ZoneName,
        ToDisplayTime = asOriginal ? t => t : TimeDisplay.ToDisplay,
        RigAnt = Settings.QslPrint.RigAnt,
        UserLists = UserLists,
    };

    /// <summary>組み込みの標準一覧定義。</summary>
    public static LogListDefinition CreateDefaultLogList() => new()
    {
        Name = "standard",
        Title = "QSO List",
        Columns =
        [
            new() { Header = "Date", Template = "{Date}", WidthMm = 22, Chars = 10 },
            new() { Header = "Time", Template = "{Time}", WidthMm = 12, Chars = 5 },
            new() { Header = "Call", Template = "{Call}", WidthMm = 28, Chars = 12, Bold = true },
            new() { Header = "His", Template = "{His}", WidthMm = 10, Chars = 4 },
            new() { Header = "My", Template = "{My}", WidthMm = 10, Chars = 4 },
            new() { Header = "Freq", Template = "{Freq}", WidthMm = 14, Chars = 7 },
            new() { Header = "Mode", Template = "{Mode}", WidthMm = 12, Chars = 5 },
            new() { Header = "Code", Template = "{Code}", WidthMm = 14, Chars = 7 },
            new() { Header = "Name", Template = "{Name}", WidthMm = 30, Chars = 14 },
            new() { Header = "QSL", Template = "{Via}", WidthMm = 10, Chars = 3 },
            new() { Header = "Remarks", Template = "{Rmks1}", WidthMm = 40, Chars = 20 },
        ],
    };

    /// <summary>
    /// 設定の一覧定義を読む (未設定なら標準)。strict なら壊れたファイルを FormatException で知らせ、
    /// そうでなければ標準に戻す。useForNormal は通常の一覧印刷・出力からの呼び出しを示す。
    /// </summary>
    public LogListDefinition LoadLogListDefinition(bool useForNormal = false, bool strict = true)
    {
        var path = Settings.LogListDefinitionFile;
        // Empty or blank means the built-in list; the file isn't touched.
        if (string.IsNullOrWhiteSpace(path)) return CreateDefaultLogList();
        try
        {
            return LogListDefinition.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NotSupportedException)
        {
            // Strict callers get a FormatException with the path and the inner message; the cause
            // stays as InnerException.
            if (strict) throw new FormatException(LocalizationManager.Instance.Format("LogList_Broken", path, ex.Message), ex);
            return CreateDefaultLogList();
        }
    }

    public string? GetPrintDefinitionFile(PrintKind kind)
    {
        var path = kind switch
        {
            PrintKind.Card => Settings.QslPrint.CardDefinitionFile,
            PrintKind.Label => Settings.QslPrint.LabelDefinitionFile,
            _ => Settings.Hqsl.DefinitionFile,
        };
        // Blank means no file, so the built-in definition is used.
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>種類の印刷定義。読めなければ組み込みの定義 (null にはならない)。</summary>
    public PrintDefinition LoadPrintDefinition(PrintKind kind)
        => TryLoadPrintDefinition(kind, out var definition, out _) ? definition! : PrintDefinition.CreateDefault(kind);

    /// <summary>印刷に使う定義。ファイルが壊れていれば組み込みの定義で続けるか尋ね、断られたら null (中止)。</summary>
    public PrintDefinition? LoadPrintDefinitionForUse(PrintKind kind)
    {
        if (TryLoadPrintDefinition(kind, out var definition, out var error)) return definition;
        var l = LocalizationManager.Instance;
        // The error and the question go in one message; declining returns null and the caller
        // aborts.
        return Dialogs.Confirm(l.Format("Pd_OpenFailed", GetPrintDefinitionFile(kind), error) + "\n" + l["Pd_UseDefault"])
            ? PrintDefinition.CreateDefault(kind)
            : null;
    }

    private bool TryLoadPrintDefinition(PrintKind kind, out PrintDefinition? definition, out string? error)
    {
        error = null;
        var path = GetPrintDefinitionFile(kind);
        // A missing file is not an error: the built-in definition is used and no dialog appears.
        if (path is null || !File.Exists(path))
        {
            definition = PrintDefinition.CreateDefault(kind);
            return true;
        }
        try
        {
            definition = PrintDefinition.Load(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NotSupportedException)
        {
            definition = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>組み込みのカード・ラベル・メール画像の定義を、無ければ印刷定義フォルダへ書く。</summary>
    public static void WriteDefaultPrintDefinitions()
    {
        // Existing files are never overwritten, so user edits survive.
        foreach (var (name, definition) in new[]
                 {
                     ("Card", PrintDefinition.CreateDefaultCard()),
                     ("Label", PrintDefinition.CreateDefaultLabel()),
                     ("Email", PrintDefinition.CreateDefaultEmail()),
                 })
        {
            var path = Path.Combine(PrintDefinitionDirectory, name + ".hxprint.json");
            if (!File.Exists(path)) definition.Save(path); // Save はフォルダも作る
        }
    }

    /// <summary>
    /// 転送・除外リストで印刷対象を絞る (設定で使うときだけ)。外した QSO は理由を一覧で見せる。
    /// リストを読めなければ何も印刷しない (空を返す)。
    /// </summary>
    public IReadOnlyList<Qso> ApplyPrintFilter(IReadOnlyList<Qso> qsos)
    {
        var p = Settings.QslPrint;
        // With the filter off, the input list itself is returned.
        if (!p.UsePrintFilter) return qsos;
        var l = LocalizationManager.Instance;
        QslPrintFilter filter;
        try
        {
            // An empty path passes null for that list. Only IO and access errors are caught here.
            filter = new QslPrintFilter(
                p.TransferListFile.Length > 0 ? QslPrintFilter.LoadList(p.TransferListFile) : null,
                p.ExcludeListFile.Length > 0 ? QslPrintFilter.LoadList(p.ExcludeListFile) : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.ShowError(ex.Message);
            // Empty rather than unfiltered, so cards meant to be excluded are never printed.
            return [];
        }
        var (print, skipped) = filter.Apply(qsos);
        if (skipped.Count > 0)
        {
            Dialogs.ShowReport(l["PrintFilter_Title"], l.Format("PrintFilter_Summary", print.Count, skipped.Count),
                skipped.Select(s => $"{s.Qso.Callsign}  {TimeDisplay.FormatDate(s.Qso.StartUtc)}  {l["PrintFilter_" + s.Reason]}").ToList());
        }
        return print;
    }

    // ---- バックアップ・HQSL ----

    /// <summary>バックアップに入れるもの: ログ、設定フォルダ (settings.json)、印刷・一覧定義、必要なら CTY。</summary>
    public BackupSource CreateBackupSource(LogDatabase? db)
    {
        // "*.hx*.json" matches both *.hxprint.json and *.hxlist.json.
        List<string> files = Directory.Exists(PrintDefinitionDirectory)
            ? [.. Directory.EnumerateFiles(PrintDefinitionDirectory, "*.hx*.json")]
            : [];
        // CTY is included only when the option is on and a file was actually loaded.
        if (Settings.Backup.IncludeCty && CtyPath is not null) files.Add(CtyPath);
        return new BackupSource
        {
            Database = db,
            AppDataDirectory = AppPaths.AppDataDirectory,
            Files = files,
            AppVersion = typeof(AppServices).Assembly.GetName().Version?.ToString() ?? string.Empty,
        };
    }

    /// <summary>HQSL の送受信の指定 (パスワードは復号して渡す)。</summary>
    public HqslOptions BuildHqslOptions()
    {
        var h = Settings.Hqsl;
        return new HqslOptions
        {
            MyCallsign = Settings.MyCallsign,
            FromAddress = h.FromAddress,
            FromName = h.FromName,
            Smtp = new MailServerSettings
            {
                Host = h.SmtpHost, Port = h.SmtpPort, Security = h.SmtpSecurity, User = h.SmtpUser,
                Password = Secrets.Unprotect(h.SmtpPasswordProtected),
            },
            ReceiveProtocol = h.ReceiveProtocol,
            Receive = new MailServerSettings
            {
                Host = h.ReceiveHost, Port = h.ReceivePort, Security = h.ReceiveSecurity, User = h.ReceiveUser,
                Password = Secrets.Unprotect(h.ReceivePasswordProtected),
            },
            MatchToleranceMinutes = h.MatchToleranceMinutes,
            MessageTemplate = h.MessageTemplate,
            StorageFolder = HqslStorageFolder,
        };
    }

    // ---- 設定・その他 ----

    /// <summary>設定を保存する (抑止中は何もしない)。QSL 確認の扱いが変わっていれば索引の作り直しを求める。</summary>
    public void SaveSettings()
    {
        // While suppressed, the policy check is skipped too; the change is noticed on a later
        // save.
        if (SuppressSettingsSave) return;
        SettingsStore.Save(Settings);
        if (Settings.Dx.Confirmation != _savedPolicy)
        {
            // Updated before raising, so a handler that saves again doesn't raise a second time.
            _savedPolicy = Settings.Dx.Confirmation;
            WorkedRebuildRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RaiseAppearanceChanged() => AppearanceChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>URL やファイルを既定のアプリで開く。</summary>
    public void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>説明書 (プログラムと一緒に置く README.md) を開く。</summary>
    public void OpenManual() => OpenUrl(Path.Combine(AppContext.BaseDirectory, "README.md"));

    /// <summary>
    /// Only LicenseClient is disposed here.
    /// </summary>
    public void Dispose() => LicenseClient.Dispose();

    private static string CreatedFolder(string folder)
    {
        // No-op when the folder exists; throws on an invalid path or missing permission.
        Directory.CreateDirectory(folder);
        return folder;
    }
}
