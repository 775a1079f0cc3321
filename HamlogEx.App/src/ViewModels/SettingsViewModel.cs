/*
 * Lets the user edit the application settings through a working copy of their values. The
 * constructor reads each section of the settings object held by AppServices into bindable
 * properties, option lists and row collections. Apply writes them back after trimming,
 * upper-casing, clamping and filtering, then saves, applies the language and raises the appearance
 * change. In the shown code, only Apply, ApplyExtended and ApplyStation assign to the settings
 * object; commands edit the collections or run tests with the unsaved values. GetValidationError
 * checks the contest times separately from Apply. InitExtended and InitStation run inside the
 * constructor and create many commands and lists that other members rely on.
 */
using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Lists;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The contest start and end are shown in this pattern, and it is also the first pattern
    /// ParseContestTime tries, so a displayed value parses back unchanged.
    /// </summary>
    private const string ContestTimeFormat = "yyyy/MM/dd HH:mm";

    /// <summary>
    /// Gives access to the settings object, the dialogs and the service operations. Apply writes
    /// into the same settings object the constructor read from.
    /// </summary>
    private readonly AppServices _services;

    /// <summary>
    /// Every setting and command is built from one read of services.Settings, held as s. Lookups of
    /// saved enum values fall back to the first option when the saved value is not in the list. For
    /// example, a saved theme that matches none of the three options shows as the system option.
    /// </summary>
    public SettingsViewModel(AppServices services)
    {
        _services = services;
        var s = services.Settings;

        // The language is matched in three steps. First an exact case-insensitive code match. Next
        // the first language whose two-letter prefix starts the saved code, skipping "auto"; a
        // saved "ja-JP" picks a language coded "ja". Otherwise the first language in the list.
        Languages = LocalizationManager.Instance.GetAvailableLanguages();
        _language = Languages.FirstOrDefault(l => l.Code.Equals(s.Language, StringComparison.OrdinalIgnoreCase))
            ?? Languages.FirstOrDefault(l => l.Code.Length >= 2 && s.Language.StartsWith(l.Code[..2], StringComparison.OrdinalIgnoreCase) && l.Code != "auto")
            ?? Languages[0];

        Themes =
        [
            new(AppTheme.System, "Theme_System"),
            new(AppTheme.Light, "Theme_Light"),
            new(AppTheme.Dark, "Theme_Dark")
        ];
        _theme = Themes.FirstOrDefault(t => t.Value == s.Theme) ?? Themes[0];
        TimeDisplays =
        [
            new LocalizedOption<TimeDisplayMode>(TimeDisplayMode.Jst, "Time_Jst"),
            new LocalizedOption<TimeDisplayMode>(TimeDisplayMode.Utc, "Time_Utc"),
            new LocalizedOption<TimeDisplayMode>(TimeDisplayMode.Local, "Time_Local")
        ];
        _timeDisplay = TimeDisplays.FirstOrDefault(t => t.Value == s.TimeDisplay) ?? TimeDisplays[0];

        // The plain settings are copied into auto-properties. From here until Apply, these
        // properties are the only place the edits live.
        MyCallsign = s.MyCallsign;
        DefaultRst = s.DefaultRst;
        DefaultTxPower = s.DefaultTxPower;
        // The stored QSL route is a single character and is edited as a one-character string;
        // Apply turns it back into its first character.
        DefaultQslVia = s.DefaultQslVia.ToString();
        AutoFillFromHistory = s.AutoFillFromHistory;
        FollowRig = s.FollowRig;
        UseModeRst = s.UseModeRst;
        // The editor works on the results of Clone rather than on the stored entries. Apply builds
        // new entries from these rows, so edits reach the settings only through Apply.
        ModeRstEntries = new ObservableCollection<ModeRstEntry>(s.ModeRst.Select(e => e.Clone()));
        // A new blank entry is appended and selected, so the user can edit it at once. Blank
        // entries are dropped by Apply's filter.
        AddModeRstCommand = new RelayCommand(() =>
        {
            var entry = new ModeRstEntry();
            ModeRstEntries.Add(entry);
            SelectedModeRst = entry;
        });
        // Removing needs a selection. The second lambda is the can-execute predicate, which
        // SelectedModeRst's setter re-triggers through CommandManagerHub.
        RemoveModeRstCommand = new RelayCommand(() =>
        {
            if (SelectedModeRst is { } entry)
            {
                ModeRstEntries.Remove(entry);
            }
        },
        () => SelectedModeRst is not null);
        // The user's rows are replaced by the list from EntryDefaults, without a confirmation
        // prompt.
        ResetModeRstCommand = new RelayCommand(() =>
        {
            ModeRstEntries.Clear();
            foreach (var entry in EntryDefaults.CreateDefaultModeRst())
            {
                ModeRstEntries.Add(entry);
            }
        });
        QslViaDefaults =
        [
            new LocalizedOption<QslViaDefaultMode>(QslViaDefaultMode.Fixed, "QslViaDefault_Fixed"),
            new LocalizedOption<QslViaDefaultMode>(QslViaDefaultMode.LastEntered, "QslViaDefault_LastEntered"),
            new LocalizedOption<QslViaDefaultMode>(QslViaDefaultMode.SameStation, "QslViaDefault_SameStation")
        ];
        QslViaDefault = QslViaDefaults.FirstOrDefault(o => o.Value == s.QslViaDefault) ?? QslViaDefaults[0];
        AutoLoadBundledAreaCodes = s.AutoLoadBundledAreaCodes;
        AutoDateTimeOnCallsign = s.AutoDateTimeOnCallsign;
        // Each saved user-list definition becomes an editable row. Apply rebuilds definitions only
        // from rows whose path is not blank.
        UserLists = new ObservableCollection<UserListRow>(s.UserLists.Select(d => new UserListRow(d)));
        AddUserListCommand = new RelayCommand(AddUserList);
        RemoveUserListCommand = new RelayCommand(() =>
        {
            if (SelectedUserList is { } row)
            {
                UserLists.Remove(row);
            }
        },
        () => SelectedUserList is not null);
        // Testing is enabled only while at least one user list exists.
        TestUserListsCommand = new RelayCommand(TestUserLists, () => UserLists.Count > 0);

        // Saved key assignments are folded into a case-insensitive map from command to gesture.
        // When a command appears more than once, the last entry wins: entries "Save → Ctrl+S" then
        // "save → F2" leave "Save" mapped to F2.
        var assigned = s.KeyAssignments.GroupBy(a => a.Command, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Gesture, StringComparer.OrdinalIgnoreCase);
        // Each command in CommandCatalog.All becomes a row with its cleaned, localized label and
        // default shortcut. The shown gesture is the saved override when one exists, otherwise the
        // default.
        KeyRows = new ObservableCollection<KeyAssignmentRow>(
            CommandCatalog.All.Select(c => new KeyAssignmentRow(this, c.Key, CommandCatalog.CleanLabel(LocalizationManager.Instance[c.LabelResource]), c.Shortcut,
                assigned.TryGetValue(c.Key, out var g) ? g : c.Shortcut)));

        // At most MaxExternalApps saved apps are loaded. The gesture for the app at zero-based
        // index i is looked up under CommandCatalog.AppId(i + 1), so gestures are bound to list
        // position, not to the app itself.
        ExternalApps = new ObservableCollection<ExternalAppRow>(s.ExternalApps.Take(CommandCatalog.MaxExternalApps).Select((a, i) => new ExternalAppRow(this, a,
            assigned.TryGetValue(CommandCatalog.AppId(i + 1), out var g) ? g : string.Empty)));
        // Adding an app and adding a separator are both disabled once the list holds
        // MaxExternalApps rows. A separator is an app row named "-".
        AddExternalAppCommand = new RelayCommand(AddExternalApp, () => ExternalApps.Count < CommandCatalog.MaxExternalApps);
        AddSeparatorCommand = new RelayCommand(() => AddAppRow(new ExternalApp { Name = "-" }), () => ExternalApps.Count < CommandCatalog.MaxExternalApps);
        // After a row is removed, conflicts are recomputed, because its gesture may have been one
        // half of a clash.
        RemoveExternalAppCommand = new RelayCommand(() =>
        {
            if (SelectedExternalApp is not { } row)
            {
                return;
            }
            ExternalApps.Remove(row);
            OnKeysChanged();
        },
        () => SelectedExternalApp is not null);
        // The command parameter "Up" moves the row one place up. Any other parameter, including
        // null, moves it down.
        MoveExternalAppCommand = new RelayCommand(p => MoveExternalApp(p as string == "Up" ? -1 : 1),
            _ => SelectedExternalApp is not null);
        BrowseExternalAppCommand = new RelayCommand(BrowseExternalApp, () => SelectedExternalApp is not null);
        // Every key row is set back to its default gesture. External app gestures are left as they
        // are.
        ResetKeysCommand = new RelayCommand(() =>
        {
            foreach (var row in KeyRows)
            {
                row.Gesture = row.DefaultGesture;
            }
        });
        // The conflict text is computed once both KeyRows and ExternalApps exist, since
        // OnKeysChanged reads both collections.
        OnKeysChanged();

        // InitExtended and InitStation create the online, callbook, cluster, contest, layout,
        // keyer, rotator, network-sharing and reference properties and their commands. Members
        // declared with null! rely on this call.
        InitExtended(s);

        // Each rig gets its own editor with its slot number. Apply takes the result of each
        // editor's Build.
        Rig1 = new RigSettingsEditor(services, s.Rig, 1);
        Rig2 = new RigSettingsEditor(services, s.Rig2, 2);
        RigSelectModes =
        [
            new LocalizedOption<RigSelectMode>(RigSelectMode.Manual, "RigSelect_Manual"),
            new LocalizedOption<RigSelectMode>(RigSelectMode.LastChanged, "RigSelect_LastChanged")
        ];
        RigSelect = RigSelectModes.FirstOrDefault(m => m.Value == s.RigSelect) ?? RigSelectModes[0];

        MyQth = s.MyQth;
        MyName = s.MyName;
        CtyFilePath = s.Dx.CtyFilePath;
        MyGrid = s.Dx.MyGrid;
        AutoFillDxInfo = s.Dx.AutoFillDxInfo;
        // The confirmation policy is a flags value split into four checkboxes; Apply recombines
        // them with bitwise OR.
        CfmPaper = s.Dx.Confirmation.HasFlag(ConfirmationPolicy.Paper);
        CfmHqsl = s.Dx.Confirmation.HasFlag(ConfirmationPolicy.Hqsl);
        CfmEqsl = s.Dx.Confirmation.HasFlag(ConfirmationPolicy.Eqsl);
        CfmLotw = s.Dx.Confirmation.HasFlag(ConfirmationPolicy.Lotw);
        // CtyFilePath is a plain auto-property, so after a file is chosen the change is announced
        // by hand for the binding to refresh.
        BrowseCtyCommand = new RelayCommand(() =>
        {
            var file = _services.Dialogs.OpenFile("cty.dat", "cty.dat / cty.csv|cty.dat;cty.csv;*.dat;*.csv|All files|*.*", mustExist: true);
            if (file is not null)
            {
                CtyFilePath = file;
                OnPropertyChanged(nameof(CtyFilePath));
            }
        });
        // The status shows a downloading message, then either the downloaded path with the DXCC
        // entity count or the exception message. The count is 0 when no cty data is loaded. The
        // path field is cleared after a successful download.
        DownloadCtyCommand = new AsyncRelayCommand(async () =>
        {
            CtyStatus = LocalizationManager.Instance["Settings_Downloading"];
            try
            {
                var path = await _services.DownloadCtyAsync();
                CtyFilePath = string.Empty;
                OnPropertyChanged(nameof(CtyFilePath));
                CtyStatus = LocalizationManager.Instance.Format("Dx_CtySource", path, _services.Cty?.DxccEntities.Count() ?? 0);
            }
            catch (Exception ex)
            {
                CtyStatus = ex.Message;
            }
        });
        // The initial status is written to the backing field, bypassing the setter during
        // construction. It shows the loaded cty path and entity count, or a not-found message when
        // there is no path.
        _ctyStatus = _services.CtyPath is string ctyPath
            ? LocalizationManager.Instance.Format("Dx_CtySource", ctyPath, _services.Cty?.DxccEntities.Count() ?? 0)
            : LocalizationManager.Instance["Msg_CtyNotFound"];

        AutoLogModes =
        [
            new LocalizedOption<DigitalAutoLogMode>(DigitalAutoLogMode.Automatic, "AutoLog_Automatic"),
            new LocalizedOption<DigitalAutoLogMode>(DigitalAutoLogMode.ToEntry, "AutoLog_ToEntry"),
            new LocalizedOption<DigitalAutoLogMode>(DigitalAutoLogMode.Off, "AutoLog_Off")
        ];
        DigitalEnabled = s.Digital.Enabled;
        DigitalAutoStart = s.Digital.AutoStart;
        UdpPort = s.Digital.UdpPort;
        MulticastGroup = s.Digital.MulticastGroup;
        AutoLog = AutoLogModes.FirstOrDefault(m => m.Value == s.Digital.AutoLog) ?? AutoLogModes[0];
        HighlightInWsjtx = s.Digital.HighlightInWsjtx;
        ForwardPort = s.Digital.ForwardPort;
        DigitalAllowRemote = s.Digital.AllowRemote;
        AllTxtPath = s.Digital.AllTxtPath;

        BrowseAllTxtCommand = new RelayCommand(() =>
        {
            // mustExist is false here, so a path to a file that does not exist yet can be chosen.
            var file = _services.Dialogs.OpenFile("ALL.TXT", "ALL.TXT|*ALL.TXT|Text|*.txt|All files|*.*", mustExist: false);
            if (file is not null)
            {
                AllTxtPath = file;
                OnPropertyChanged(nameof(AllTxtPath));
            }
        });

        var h = s.Hqsl;
        FromAddress = h.FromAddress;
        FromName = h.FromName;
        SmtpHost = h.SmtpHost;
        SmtpPort = h.SmtpPort;
        SmtpSecurity = h.SmtpSecurity;
        SmtpUser = h.SmtpUser;
        // Passwords are held in the view model as returned by Secrets.Unprotect. Apply stores them
        // again through Secrets.Protect.
        SmtpPassword = Secrets.Unprotect(h.SmtpPasswordProtected);
        ReceiveProtocol = h.ReceiveProtocol;
        ReceiveHost = h.ReceiveHost;
        ReceivePort = h.ReceivePort;
        ReceiveSecurity = h.ReceiveSecurity;
        ReceiveUser = h.ReceiveUser;
        ReceivePassword = Secrets.Unprotect(h.ReceivePasswordProtected);
        MatchToleranceMinutes = h.MatchToleranceMinutes;
        MessageTemplate = h.MessageTemplate;
        StorageFolder = h.StorageFolder;

        // Both tests use the values currently typed in the dialog, not the saved ones, so a
        // connection can be tried before applying.
        TestSmtpCommand = new AsyncRelayCommand(() => TestMailAsync(smtp: true));
        TestReceiveCommand = new AsyncRelayCommand(() => TestMailAsync(smtp: false));

        CardDefinitionFile = s.QslPrint.CardDefinitionFile;
        LabelDefinitionFile = s.QslPrint.LabelDefinitionFile;
        EmailDefinitionFile = h.DefinitionFile;
        AskMarkSentAfterPrint = s.QslPrint.AskMarkSentAfterPrint;
        BrowseDefinitionCommand = new RelayCommand(BrowseDefinition);
        EditDefinitionCommand = new RelayCommand(EditDefinition);
        // The built-in print definitions are written out before the definition folder is opened,
        // so the folder has content to show.
        OpenDefinitionFolderCommand = new RelayCommand(() =>
        {
            AppServices.WriteDefaultPrintDefinitions();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppServices.PrintDefinitionDirectory) { UseShellExecute = true });
        });
        UsePrintFilter = s.QslPrint.UsePrintFilter;
        TransferListFile = s.QslPrint.TransferListFile;
        ExcludeListFile = s.QslPrint.ExcludeListFile;
        // The parameter "Exclude" sends the chosen file to the exclude list. Any other parameter
        // sends it to the transfer list.
        BrowseListCommand = new RelayCommand(p =>
        {
            var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Settings_SelectCallList"], "Text / CSV|*.txt;*.csv|All files|*.*", mustExist: true);
            if (file is not null)
            {
                if (p as string == "Exclude")
                {
                    ExcludeListFile = file;
                    OnPropertyChanged(nameof(ExcludeListFile));
                }
                else
                {
                    TransferListFile = file;
                    OnPropertyChanged(nameof(TransferListFile));
                }
            }
        });

        RigAntEntries = new ObservableCollection<Core.Qsl.RigAntEntry>(
            s.QslPrint.RigAnt.Select(r => r.Clone()));
        // A new rig/antenna row starts with only Bands set. Apply's filter ignores Bands, so such
        // a row is dropped unless another field is filled in.
        AddRigAntCommand = new RelayCommand(() =>
        {
            var entry = new Core.Qsl.RigAntEntry { Bands = "7MHz" };
            RigAntEntries.Add(entry);
            SelectedRigAnt = entry;
        });
        RemoveRigAntCommand = new RelayCommand(() =>
        {
            if (SelectedRigAnt is { } entry)
            {
                RigAntEntries.Remove(entry);
            }
        }, () => SelectedRigAnt is not null);
        // Up is allowed only when the selected entry is not first, and down only when it is not
        // last. MoveRigAnt invalidates these predicates after each move.
        MoveRigAntUpCommand = new RelayCommand(() => MoveRigAnt(-1),
            () => SelectedRigAnt is { } entry && RigAntEntries.IndexOf(entry) > 0);
        MoveRigAntDownCommand = new RelayCommand(() => MoveRigAnt(1),
            () => SelectedRigAnt is { } entry && RigAntEntries.IndexOf(entry) < RigAntEntries.Count - 1);
        ImportRigAntCommand = new RelayCommand(ImportRigAnt);
        ExportRigAntCommand = new RelayCommand(ExportRigAnt, () => RigAntEntries.Count > 0);
        AutoBackupOnExit = s.Backup.AutoBackupOnExit;
        BackupFolder = s.Backup.Folder;
        BackupGenerations = s.Backup.Generations;
        BackupIncludeCty = s.Backup.IncludeCty;
        // When no backup folder is set, the dialog starts in the default backup folder.
        BrowseBackupFolderCommand = new RelayCommand(() =>
        {
            var folder = _services.Dialogs.SelectFolder(LocalizationManager.Instance["Settings_BackupFolder"],
                string.IsNullOrWhiteSpace(BackupFolder) ? AppServices.DefaultBackupFolder : BackupFolder);
            if (folder is not null)
            {
                BackupFolder = folder;
                OnPropertyChanged(nameof(BackupFolder));
            }
        });

        // Coordinates are shown with invariant culture and up to six decimals, trailing zeros
        // dropped. For example, 35.5 shows as "35.5" and an unset value as an empty string.
        MyLatitude = s.Dx.MyLatitude?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        MyLongitude = s.Dx.MyLongitude?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

        ImeModes =
        [
            new LocalizedOption<ImeFieldMode>(ImeFieldMode.Keep, "Ime_Keep"),
            new LocalizedOption<ImeFieldMode>(ImeFieldMode.Japanese, "Ime_Japanese"),
            new LocalizedOption<ImeFieldMode>(ImeFieldMode.Alphanumeric, "Ime_Alphanumeric")
        ];
        // ImeModes is assigned first because the Ime local function below searches it.
        ImeEnabled = s.Ime.Enabled;
        ImeName = Ime(s.Ime.Name);
        ImeQth = Ime(s.Ime.Qth);
        ImeRemarks1 = Ime(s.Ime.Remarks1);
        ImeRemarks2 = Ime(s.Ime.Remarks2);
        ImeAlphanumericForDx = s.Ime.AlphanumericForDx;
        WatchEnabled = s.Watch.Enabled;
        WatchCapacity = s.Watch.Capacity;
        WatchSearchOnCallsign = s.Watch.SearchOnCallsign;
        LicenseLookup = s.Online.LicenseLookup;
        LicenseAutoFillQth = s.Online.LicenseAutoFillQth;
        // Hidden column keys are compared case-insensitively. Each known column becomes an option
        // that is visible unless its key is in the saved hidden set.
        var hidden = new HashSet<string>(s.HiddenLogColumns, StringComparer.OrdinalIgnoreCase);
        LogColumnOptions = LogColumns.All.Select(c => new LogColumnOption(c, !hidden.Contains(c.Key))).ToList();

        // A local function may be called before its declaration, as it is just above. A saved mode
        // that is not listed falls back to the first option.
        LocalizedOption<ImeFieldMode> Ime(ImeFieldMode m) => ImeModes.FirstOrDefault(o => o.Value == m) ?? ImeModes[0];

        OpenRigsFileCommand = new RelayCommand(OpenRigsFile);
        OpenPluginFolderCommand = new RelayCommand(OpenPluginFolder);
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    private LanguageOption _language;
    /// <summary>
    /// Language, Theme and TimeDisplay raise change notifications through SetProperty. Many of the
    /// plain auto-properties below do not.
    /// </summary>
    public LanguageOption Language { get => _language; set => SetProperty(ref _language, value); }

    public IReadOnlyList<LocalizedOption<AppTheme>> Themes { get; }

    private LocalizedOption<AppTheme> _theme;
    /// <summary>画面の配色（Appearance）を指定する。</summary>
    public LocalizedOption<AppTheme> Theme { get => _theme; set => SetProperty(ref _theme, value); }

    public IReadOnlyList<LocalizedOption<TimeDisplayMode>> TimeDisplays { get; }

    private LocalizedOption<TimeDisplayMode> _timeDisplay;
    /// <summary>日時表示の基準（Jst/Utc/Local）を指定する。</summary>
    public LocalizedOption<TimeDisplayMode> TimeDisplay { get => _timeDisplay; set => SetProperty(ref _timeDisplay, value); }

    /// <summary>MyCallsign を取得する。</summary>
    public string MyCallsign { get; set; }
    /// <summary>DefaultRst を取得する。</summary>
    public string DefaultRst { get; set; }
    /// <summary>DefaultTxPower を取得する。</summary>
    public string DefaultTxPower { get; set; }
    /// <summary>DefaultQslVia を取得する。</summary>
    public string DefaultQslVia { get; set; }
    /// <summary>
    /// The route choices come from QsoEntryViewModel, so settings and the entry form show the same
    /// list.
    /// </summary>
    public IReadOnlyList<string> QslViaOptions => QsoEntryViewModel.QslViaOptions;
    /// <summary>AutoFillFromHistory を取得する。</summary>
    public bool AutoFillFromHistory { get; set; }
    /// <summary>FollowRig を取得する。</summary>
    public bool FollowRig { get; set; }
    private bool _useModeRst;
    /// <summary>変調方式ごとのRST設定を使うかを取得・設定する。</summary>
    public bool UseModeRst
    {
        get => _useModeRst;
        set => SetProperty(ref _useModeRst, value);
    }
    /// <summary>変調方式ごとのRST設定を編集する。</summary>
    public ObservableCollection<ModeRstEntry> ModeRstEntries { get; }

    private ModeRstEntry? _selectedModeRst;
    /// <summary>変調方式ごとのRST設定リストの取得・設定する。</summary>
    public ModeRstEntry? SelectedModeRst
    {
        get => _selectedModeRst;
        // A selection change re-runs command predicates through CommandManagerHub, which enables
        // or disables RemoveModeRstCommand. It runs only when SetProperty reports a change.
        set { if (SetProperty(ref _selectedModeRst, value)) CommandManagerHub.Invalidate(); }
    }
    /// <summary>AddModeRstを行う。</summary>
    public RelayCommand AddModeRstCommand { get; }
    /// <summary>RemoveModeRstを行う。</summary>
    public RelayCommand RemoveModeRstCommand { get; }
    /// <summary>既定値リセットを行う。</summary>
    public RelayCommand ResetModeRstCommand { get; }
    public IReadOnlyList<LocalizedOption<QslViaDefaultMode>> QslViaDefaults { get; }
    /// <summary>QslViaDefault を取得する。</summary>
    public LocalizedOption<QslViaDefaultMode> QslViaDefault { get; set; }
    /// <summary>AutoLoadBundledAreaCodes を取得する。</summary>
    public bool AutoLoadBundledAreaCodes { get; set; }
    /// <summary>AutoDateTimeOnCallsign を取得する。</summary>
    public bool AutoDateTimeOnCallsign { get; set; }
    /// <summary>KeyRows を取得する。</summary>
    public ObservableCollection<KeyAssignmentRow> KeyRows { get; }
    /// <summary>ExternalApps を取得する。</summary>
    public ObservableCollection<ExternalAppRow> ExternalApps { get; }

    private ExternalAppRow? _selectedExternalApp;
    /// <summary>ExternalApp を取得・設定する。</summary>
    public ExternalAppRow? SelectedExternalApp
    {
        get => _selectedExternalApp;
        // The remove, move and browse predicates all test this selection, so they are refreshed
        // whenever it changes.
        set { if (SetProperty(ref _selectedExternalApp, value)) CommandManagerHub.Invalidate(); }
    }

    public RelayCommand AddExternalAppCommand { get; }
    /// <summary>AddSeparatorを行う。</summary>
    public RelayCommand AddSeparatorCommand { get; }
    /// <summary>RemoveExternalAppを行う。</summary>
    public RelayCommand RemoveExternalAppCommand { get; }
    public RelayCommand MoveExternalAppCommand { get; }
    public RelayCommand BrowseExternalAppCommand { get; }
    /// <summary>既定値リセットを行う。</summary>
    public RelayCommand ResetKeysCommand { get; }

    /// <summary>
    /// Lists each launcher field name wrapped in braces and separated by spaces, for display. Names
    /// A and B give "{A} {B}".
    /// </summary>
    public static string ExternalAppFields => string.Join(" ", ExternalAppLauncher.FieldNames.Select(n => "{" + n + "}"));

    private string _keyConflicts = string.Empty;
    /// <summary>KeyConflicts を取得する。</summary>
    public string KeyConflicts { get => _keyConflicts; private set => SetProperty(ref _keyConflicts, value); }

    /// <summary>
    /// Gathers the non-empty gestures from key rows and from external apps that are not separators.
    /// It groups them case-insensitively and reports each gesture used more than once with its
    /// labels. For example, Ctrl+L on command "Log" and on app "Notepad" gives "Ctrl+L: Log /
    /// Notepad". Several clashes are joined by newlines into Keys_Conflict. With no clash the text
    /// is empty. It is internal, so types in the same assembly can call it.
    /// </summary>
    internal void OnKeysChanged()
    {
        var conflicts = KeyRows.Where(r => r.Gesture.Length > 0).Select(r => (r.Gesture, r.Label))
            .Concat(ExternalApps.Where(a => a.Gesture.Length > 0 && !a.IsSeparator).Select(a => (a.Gesture, a.Name)))
            .GroupBy(u => u.Gesture, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .Select(g => g.Key + ": " + string.Join(" / ", g.Select(x => x.Item2))).ToList();
        KeyConflicts = conflicts.Count == 0 ? string.Empty :
            LocalizationManager.Instance.Format("Keys_Conflict", string.Join("\n", conflicts));
    }

    /// <summary>
    /// The new row is named after the chosen file without its extension, and it starts with no
    /// gesture.
    /// </summary>
    private void AddExternalApp()
    {
        var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Apps_Select"],
            "Programs|*.exe;*.bat;*.cmd|All files|*.*", mustExist: true);
        if (file is null)
        {
            return;
        }
        AddAppRow(new ExternalApp { Name = Path.GetFileNameWithoutExtension(file), Path = file });
    }

    private void AddAppRow(ExternalApp app)
    {
        // 選択中の行の直後に挿入する（似た設定を並べやすくする）
        var row = new ExternalAppRow(this, app, string.Empty);
        // With a selection at index 2 the row goes to index 3. With no selection it goes to the
        // end. If the selection is not in the list, IndexOf returns -1 and the row goes to index
        // 0.
        var index = SelectedExternalApp is null ? ExternalApps.Count : ExternalApps.IndexOf(SelectedExternalApp) + 1;
        ExternalApps.Insert(index, row);
        SelectedExternalApp = row;
    }

    private void MoveExternalApp(int delta)
    {
        if (SelectedExternalApp is not { } row)
        {
            return;
        }
        // A move past either end is ignored; for example, moving up from index 0 gives -1 and
        // returns. The row is selected again afterwards.
        var from = ExternalApps.IndexOf(row);
        var to = from + delta;
        if (to < 0 || to >= ExternalApps.Count)
        {
            return;
        }
        ExternalApps.Move(from, to);
        SelectedExternalApp = row;
    }

    /// <summary>
    /// Only the path is replaced. The name is filled from the file only when it is blank, so a name
    /// the user typed is kept.
    /// </summary>
    private void BrowseExternalApp()
    {
        if (SelectedExternalApp is not { } row)
        {
            return;
        }
        var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Apps_Select"],
            "Programs|*.exe;*.bat;*.cmd|All files|*.*", mustExist: true);
        if (file is null)
        {
            return;
        }
        row.Path = file;
        if (string.IsNullOrWhiteSpace(row.Name))
        {
            row.Name = Path.GetFileNameWithoutExtension(file);
        }
    }
    /// <summary>UserLists を取得する。</summary>
    public ObservableCollection<UserListRow> UserLists { get; }

    private UserListRow? _selectedUserList;
    /// <summary>ユーザーリストの取得・設定する。</summary>
    public UserListRow? SelectedUserList
    {
        get => _selectedUserList;
        // Selection changes refresh the predicate of RemoveUserListCommand.
        set { if (SetProperty(ref _selectedUserList, value)) CommandManagerHub.Invalidate(); }
    }

    public RelayCommand AddUserListCommand { get; }
    /// <summary>RemoveUserListを行う。</summary>
    public RelayCommand RemoveUserListCommand { get; }
    public RelayCommand TestUserListsCommand { get; }

    /// <summary>
    /// A chosen file becomes a row named after the file. The row is selected and tested straight
    /// away, so a bad list shows up at once.
    /// </summary>
    private void AddUserList()
    {
        var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Settings_SelectCallList"],
            "Text / CSV|*.txt;*.csv;*.dat|All files|*.*", mustExist: true);
        if (file is null)
        {
            return;
        }
        var row = new UserListRow(new UserListDefinition { Name = Path.GetFileNameWithoutExtension(file), Path = file });
        UserLists.Add(row);
        SelectedUserList = row;
        row.Test();
    }

    /// <summary>
    /// Each row runs its own Test in list order. The command is disabled for an empty list.
    /// </summary>
    private void TestUserLists()
    {
        foreach (var row in UserLists)
        {
            row.Test();
        }
    }

    /// <summary>Rig1 を取得する。</summary>
    public RigSettingsEditor Rig1 { get; }
    /// <summary>Rig2 を取得する。</summary>
    public RigSettingsEditor Rig2 { get; }
    public IReadOnlyList<LocalizedOption<RigSelectMode>> RigSelectModes { get; }
    /// <summary>RigSelect を取得する。</summary>
    public LocalizedOption<RigSelectMode> RigSelect { get; set; }
    /// <summary>
    /// These paths are exposed for display and point at the same locations the open commands use.
    /// </summary>
    public string RigsFilePath => AppServices.UserRigsFile;
    public string PluginFolderPath => AppServices.UserPluginDirectory;
    public RelayCommand OpenRigsFileCommand { get; }
    public RelayCommand OpenPluginFolderCommand { get; }

    /// <summary>
    /// When the user rig file is missing, a template is written first, so the shell always has a
    /// file to open.
    /// </summary>
    private static void OpenRigsFile()
    {
        if (!File.Exists(AppServices.UserRigsFile))
        {
            HamlogEx.Radio.RadioModelCatalog.WriteTemplate(AppServices.UserRigsFile);
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppServices.UserRigsFile) { UseShellExecute = true });
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so the shell open can always
    /// find the folder.
    /// </summary>
    private static void OpenPluginFolder()
    {
        Directory.CreateDirectory(AppServices.UserPluginDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppServices.UserPluginDirectory) { UseShellExecute = true });
    }
    /// <summary>MyQth を取得する。</summary>
    public string MyQth { get; set; } = string.Empty;
    /// <summary>MyName を取得する。</summary>
    public string MyName { get; set; } = string.Empty;
    /// <summary>CtyFilePath を取得する。</summary>
    public string CtyFilePath { get; set; } = string.Empty;
    /// <summary>MyGrid を取得する。</summary>
    public string MyGrid { get; set; } = string.Empty;
    /// <summary>AutoFillDxInfo を取得する。</summary>
    public bool AutoFillDxInfo { get; set; }
    /// <summary>CfmPaper を取得する。</summary>
    public bool CfmPaper { get; set; }
    /// <summary>CfmHqsl を取得する。</summary>
    public bool CfmHqsl { get; set; }
    /// <summary>CfmEqsl を取得する。</summary>
    public bool CfmEqsl { get; set; }
    /// <summary>CfmLotw を取得する。</summary>
    public bool CfmLotw { get; set; }

    private string _ctyStatus = string.Empty;
    /// <summary>CtyStatus を取得する。</summary>
    public string CtyStatus { get => _ctyStatus; private set => SetProperty(ref _ctyStatus, value); }

    /// <summary>BrowseCtyを行う。</summary>
    public RelayCommand BrowseCtyCommand { get; }
    /// <summary>DownloadCtyを行う。</summary>
    public AsyncRelayCommand DownloadCtyCommand { get; }
    public IReadOnlyList<LocalizedOption<DigitalAutoLogMode>> AutoLogModes { get; }
    /// <summary>DigitalEnabled を取得する。</summary>
    public bool DigitalEnabled { get; set; }
    /// <summary>DigitalAutoStart を取得する。</summary>
    public bool DigitalAutoStart { get; set; }
    /// <summary>UdpPort を取得する。</summary>
    public int UdpPort { get; set; }
    /// <summary>MulticastGroup を取得する。</summary>
    public string MulticastGroup { get; set; } = string.Empty;
    /// <summary>AutoLog を取得する。</summary>
    public LocalizedOption<DigitalAutoLogMode> AutoLog { get; set; }
    /// <summary>HighlightInWsjtx を取得する。</summary>
    public bool HighlightInWsjtx { get; set; }
    /// <summary>ForwardPort を取得する。</summary>
    public int ForwardPort { get; set; }
    /// <summary>DigitalAllowRemote を取得する。</summary>
    public bool DigitalAllowRemote { get; set; }
    /// <summary>AllTxtPath を取得する。</summary>
    public string AllTxtPath { get; set; } = string.Empty;

    /// <summary>BrowseAllTxtを行う。</summary>
    public RelayCommand BrowseAllTxtCommand { get; }
    /// <summary>SecurityOptions を取得する。</summary>
    public IReadOnlyList<string> SecurityOptions { get; } = ["Auto", "StartTls", "SslOnConnect", "None"];
    /// <summary>ReceiveProtocols を取得する。</summary>
    public IReadOnlyList<string> ReceiveProtocols { get; } = ["IMAP", "POP3"];
    /// <summary>FromAddress を取得する。</summary>
    public string FromAddress { get; set; } = string.Empty;
    /// <summary>FromName を取得する。</summary>
    public string FromName { get; set; } = string.Empty;
    /// <summary>SmtpHost を取得する。</summary>
    public string SmtpHost { get; set; } = string.Empty;
    /// <summary>SmtpPort を取得する。</summary>
    public int SmtpPort { get; set; }
    /// <summary>SmtpSecurity を取得する。</summary>
    public string SmtpSecurity { get; set; } = "Auto";
    /// <summary>SmtpUser を取得する。</summary>
    public string SmtpUser { get; set; } = string.Empty;
    /// <summary>SmtpPassword を取得する。</summary>
    public string SmtpPassword { get; set; } = string.Empty;
    /// <summary>ReceiveProtocol を取得する。</summary>
    public string ReceiveProtocol { get; set; } = "IMAP";
    /// <summary>ReceiveHost を取得する。</summary>
    public string ReceiveHost { get; set; } = string.Empty;
    /// <summary>ReceivePort を取得する。</summary>
    public int ReceivePort { get; set; }
    /// <summary>ReceiveSecurity を取得する。</summary>
    public string ReceiveSecurity { get; set; } = "Auto";
    /// <summary>ReceiveUser を取得する。</summary>
    public string ReceiveUser { get; set; } = string.Empty;
    /// <summary>ReceivePassword を取得する。</summary>
    public string ReceivePassword { get; set; } = string.Empty;
    /// <summary>MatchToleranceMinutes を取得する。</summary>
    public int MatchToleranceMinutes { get; set; }
    /// <summary>MessageTemplate を取得する。</summary>
    public string MessageTemplate { get; set; } = string.Empty;
    /// <summary>StorageFolder を取得する。</summary>
    public string StorageFolder { get; set; } = string.Empty;

    private string _mailTestResult = string.Empty;
    /// <summary>MailTestResult を取得する。</summary>
    public string MailTestResult { get => _mailTestResult; private set => SetProperty(ref _mailTestResult, value); }

    /// <summary>TestSmtpを行う。</summary>
    public AsyncRelayCommand TestSmtpCommand { get; }
    /// <summary>TestReceiveを行う。</summary>
    public AsyncRelayCommand TestReceiveCommand { get; }

    /// <summary>
    /// Builds the server settings from either the SMTP fields or the receive fields.
    /// ReceiveProtocol is passed in both cases along with the smtp flag. Any exception is caught
    /// and shown with the test-failed prefix; success shows the OK text followed by "SMTP" or the
    /// protocol name.
    /// </summary>
    private async Task TestMailAsync(bool smtp)
    {
        var l = LocalizationManager.Instance;
        MailTestResult = l["Rig_Testing"];
        try
        {
            var server = smtp
                ? new HamlogEx.Hqsl.MailServerSettings { Host = SmtpHost, Port = SmtpPort, Security = SmtpSecurity, User = SmtpUser, Password = SmtpPassword }
                : new HamlogEx.Hqsl.MailServerSettings { Host = ReceiveHost, Port = ReceivePort, Security = ReceiveSecurity, User = ReceiveUser, Password = ReceivePassword };
            await new HamlogEx.Hqsl.HqslMailClient().TestAsync(server, smtp, ReceiveProtocol);
            MailTestResult = l["Rig_TestOk"] + " " + (smtp ? "SMTP" : ReceiveProtocol);
        }
        catch (Exception ex)
        {
            MailTestResult = l["Rig_TestNg"] + " " + ex.Message;
        }
    }
    /// <summary>CardDefinitionFile を取得する。</summary>
    public string CardDefinitionFile { get; set; } = string.Empty;
    /// <summary>LabelDefinitionFile を取得する。</summary>
    public string LabelDefinitionFile { get; set; } = string.Empty;
    /// <summary>EmailDefinitionFile を取得する。</summary>
    public string EmailDefinitionFile { get; set; } = string.Empty;
    /// <summary>AskMarkSentAfterPrint を取得する。</summary>
    public bool AskMarkSentAfterPrint { get; set; }

    /// <summary>BrowseDefinitionを行う。</summary>
    public RelayCommand BrowseDefinitionCommand { get; }
    public RelayCommand EditDefinitionCommand { get; }
    /// <summary>
    /// The parameter "Card" or "Label" picks that definition kind; anything else, null included,
    /// means the e-mail image. A blank current path is passed as null. A null result means the
    /// editor was cancelled, and nothing is changed.
    /// </summary>
    private void EditDefinition(object? kindParameter)
    {
        var (kind, current) = (kindParameter as string) switch
        {
            "Card" => (HamlogEx.Core.Qsl.PrintKind.Card, CardDefinitionFile),
            "Label" => (HamlogEx.Core.Qsl.PrintKind.Label, LabelDefinitionFile),
            _ => (HamlogEx.Core.Qsl.PrintKind.EmailImage, EmailDefinitionFile)
        };
        var edited = _services.Dialogs.EditPrintDefinition(kind, string.IsNullOrWhiteSpace(current) ? null : current);
        if (edited is null)
        {
            return;
        }
        // Only the file for the chosen kind is replaced, and the change is announced by hand
        // because these are auto-properties.
        switch (kind)
        {
            case HamlogEx.Core.Qsl.PrintKind.Card:
                CardDefinitionFile = edited;
                OnPropertyChanged(nameof(CardDefinitionFile));
                break;
            case HamlogEx.Core.Qsl.PrintKind.Label:
                LabelDefinitionFile = edited;
                OnPropertyChanged(nameof(LabelDefinitionFile));
                break;
            default:
                EmailDefinitionFile = edited;
                OnPropertyChanged(nameof(EmailDefinitionFile));
                break;
        }
    }
    public RelayCommand OpenDefinitionFolderCommand { get; }
    private bool _usePrintFilter;
    /// <summary>UsePrintFilter を取得・設定する。</summary>
    public bool UsePrintFilter { get => _usePrintFilter; set => SetProperty(ref _usePrintFilter, value); }
    /// <summary>TransferListFile を取得する。</summary>
    public string TransferListFile { get; set; } = string.Empty;
    /// <summary>ExcludeListFile を取得する。</summary>
    public string ExcludeListFile { get; set; } = string.Empty;

    public RelayCommand BrowseListCommand { get; }
    /// <summary>RigAntEntries を取得する。</summary>
    public ObservableCollection<Core.Qsl.RigAntEntry> RigAntEntries { get; }

    private Core.Qsl.RigAntEntry? _selectedRigAnt;
    /// <summary>RigAntEntry を取得・設定する。</summary>
    public Core.Qsl.RigAntEntry? SelectedRigAnt
    {
        get => _selectedRigAnt;
        set { if (SetProperty(ref _selectedRigAnt, value)) CommandManagerHub.Invalidate(); }
    }

    public RelayCommand AddRigAntCommand { get; }
    /// <summary>RemoveRigAntを行う。</summary>
    public RelayCommand RemoveRigAntCommand { get; }
    /// <summary>MoveRigAntUpを行う。</summary>
    public RelayCommand MoveRigAntUpCommand { get; }
    /// <summary>MoveRigAntDownを行う。</summary>
    public RelayCommand MoveRigAntDownCommand { get; }
    public RelayCommand ImportRigAntCommand { get; }
    public RelayCommand ExportRigAntCommand { get; }

    /// <summary>
    /// The up/down predicates depend on the entry's position, which changes while the selection
    /// stays the same, so command state is invalidated directly after the move. An entry not in the
    /// list, or a target beyond either end, is ignored.
    /// </summary>
    private void MoveRigAnt(int delta)
    {
        if (SelectedRigAnt is not { } entry)
        {
            return;
        }
        var index = RigAntEntries.IndexOf(entry);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= RigAntEntries.Count)
        {
            return;
        }
        RigAntEntries.Move(index, target);
        SelectedRigAnt = entry;
        CommandManagerHub.Invalidate();
    }

    private void ImportRigAnt()
    {
        var l = LocalizationManager.Instance;
        var file = _services.Dialogs.OpenFile(l["Settings_RigAntImport"],
            "CSV / RIGANT.DAT|*.csv;*.txt;*.dat|All files|*.*", mustExist: true);
        if (file is null)
        {
            return;
        }
        try
        {
            // The encoding is detected from the raw bytes, and its preamble length is skipped, so
            // a byte-order mark does not become part of the first line.
            var bytes = File.ReadAllBytes(file);
            var encoding = HamlogEx.Core.IO.TextEncodingDetector.Detect(bytes, true);
            var offset = HamlogEx.Core.IO.TextEncodingDetector.GetPreambleLength(bytes, encoding);
            var entries = HamlogEx.Core.Qsl.RigAntTable.ParseText(encoding.GetString(bytes, offset, bytes.Length - offset));
            // A file with no parsable entries shows an error and leaves the table unchanged.
            if (entries.Count == 0)
            {
                _services.Dialogs.ShowError(l["Msg_RigAntNothing"]);
                return;
            }
            // Existing rows are cleared only when the user confirms the replacement. If the user
            // declines, the imported entries are appended after the existing ones.
            if (RigAntEntries.Count > 0 && _services.Dialogs.Confirm(l.Format("Msg_RigAntReplace", RigAntEntries.Count)))
            {
                RigAntEntries.Clear();
            }
            foreach (var entry in entries)
            {
                RigAntEntries.Add(entry);
            }
            CommandManagerHub.Invalidate();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    private void ExportRigAnt()
    {
        var l = LocalizationManager.Instance;
        var file = _services.Dialogs.SaveFile(l["Settings_RigAntExport"], "CSV|*.csv", "rigant.csv");
        if (file is null)
        {
            return;
        }
        try
        {
            // UTF8Encoding(true) writes a byte-order mark at the start of the CSV.
            File.WriteAllText(file, HamlogEx.Core.Qsl.RigAntTable.ToCsv(RigAntEntries), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }
    /// <summary>AutoBackupOnExit を取得する。</summary>
    public bool AutoBackupOnExit { get; set; }
    /// <summary>BackupFolder を取得する。</summary>
    public string BackupFolder { get; set; } = string.Empty;
    /// <summary>DefaultBackupFolder を取得する。</summary>
    public string DefaultBackupFolder => AppServices.DefaultBackupFolder;
    /// <summary>BackupGenerations を取得する。</summary>
    public int BackupGenerations { get; set; }
    /// <summary>BackupIncludeCty を取得する。</summary>
    public bool BackupIncludeCty { get; set; }
    /// <summary>BrowseBackupFolderを行う。</summary>
    public RelayCommand BrowseBackupFolderCommand { get; }
    public IReadOnlyList<LocalizedOption<ImeFieldMode>> ImeModes { get; }

    private bool _imeEnabled;
    /// <summary>ImeEnabled を取得する。</summary>
    public bool ImeEnabled { get => _imeEnabled; set => SetProperty(ref _imeEnabled, value); }
    /// <summary>ImeName を取得する。</summary>
    public LocalizedOption<ImeFieldMode> ImeName { get; set; }
    /// <summary>ImeQth を取得する。</summary>
    public LocalizedOption<ImeFieldMode> ImeQth { get; set; }
    /// <summary>ImeRemarks1 を取得する。</summary>
    public LocalizedOption<ImeFieldMode> ImeRemarks1 { get; set; }
    /// <summary>ImeRemarks2 を取得する。</summary>
    public LocalizedOption<ImeFieldMode> ImeRemarks2 { get; set; }
    /// <summary>ImeAlphanumericForDx を取得する。</summary>
    public bool ImeAlphanumericForDx { get; set; }

    private bool _watchEnabled;
    /// <summary>WatchEnabled を取得する。</summary>
    public bool WatchEnabled { get => _watchEnabled; set => SetProperty(ref _watchEnabled, value); }
    /// <summary>WatchCapacity を取得する。</summary>
    public int WatchCapacity { get; set; }
    public int WatchMinCapacity => WatchRepository.MinCapacity;
    public int WatchMaxCapacity => WatchRepository.MaxCapacity;
    /// <summary>WatchSearchOnCallsign を取得する。</summary>
    public bool WatchSearchOnCallsign { get; set; }

    private bool _licenseLookup;
    /// <summary>LicenseLookup を取得する。</summary>
    public bool LicenseLookup { get => _licenseLookup; set => SetProperty(ref _licenseLookup, value); }
    /// <summary>LicenseAutoFillQth を取得する。</summary>
    public bool LicenseAutoFillQth { get; set; }
    public string LicenseCredit => QsoEntryViewModel.LicenseCredit;
    /// <summary>LogColumnOptions を取得する。</summary>
    public IReadOnlyList<LogColumnOption> LogColumnOptions { get; }

    /// <summary>MyLatitude を取得する。</summary>
    public string MyLatitude { get; set; } = string.Empty;
    /// <summary>MyLongitude を取得する。</summary>
    public string MyLongitude { get; set; } = string.Empty;

    /// <summary>
    /// Parses invariant-culture text after trimming and accepts it only when its absolute value is
    /// within the limit. With a limit of 90, "-33.9" gives -33.9, while "95", "abc", an empty
    /// string or null give null.
    /// </summary>
    private static double? ParseCoordinate(string? text, double limit)
        => double.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out var value) && Math.Abs(value) <= limit
            ? value : null;

    /// <summary>
    /// The parameter follows the same mapping as EditDefinition: "Card", "Label", and anything else
    /// for the e-mail definition.
    /// </summary>
    private void BrowseDefinition(object? kindParameter)
    {
        // 組み込み定義を編集用フォルダへ書いてから参照する
        AppServices.WriteDefaultPrintDefinitions();
        var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Dlg_SelectPrintDefinition"],
            "HamlogEx print definition|*.hxprint.json|JSON|*.json", mustExist: true);
        if (file is null)
        {
            return;
        }
        switch (kindParameter as string)
        {
            case "Card":
                CardDefinitionFile = file;
                OnPropertyChanged(nameof(CardDefinitionFile));
                break;
            case "Label":
                LabelDefinitionFile = file;
                OnPropertyChanged(nameof(LabelDefinitionFile));
                break;
            default:
                EmailDefinitionFile = file;
                OnPropertyChanged(nameof(EmailDefinitionFile));
                break;
        }
    }

    /// <summary>
    /// Writes every edited value back into the shared settings object in place, then persists it.
    /// The order at the end matters: SaveSettings runs first, then the language is applied from the
    /// saved code, then the appearance change is raised. Contest times that fail to parse are
    /// stored as null here; GetValidationError is the method that reports them.
    /// </summary>
    public void Apply()
    {
        var s = _services.Settings;
        // A missing selection falls back to "auto", the system theme and JST time display.
        s.Language = Language?.Code ?? "auto";
        s.Theme = Theme?.Value ?? AppTheme.System;
        s.TimeDisplay = TimeDisplay?.Value ?? TimeDisplayMode.Jst;
        // The callsign is trimmed and upper-cased, so " ja1abc " is stored as "JA1ABC".
        s.MyCallsign = (MyCallsign ?? string.Empty).Trim().ToUpperInvariant();
        s.DefaultRst = DefaultRst ?? string.Empty;
        s.DefaultTxPower = DefaultTxPower ?? string.Empty;
        // Only the first character is kept, and 'J' is used when the field is empty.
        s.DefaultQslVia = string.IsNullOrEmpty(DefaultQslVia) ? 'J' : DefaultQslVia[0];
        s.AutoFillFromHistory = AutoFillFromHistory;
        s.FollowRig = FollowRig;
        s.UseModeRst = UseModeRst;
        // Rows with blank modes or a blank RST are dropped. The rest are trimmed, and their modes
        // upper-cased, so " ssb " with " 59 " becomes SSB / 59.
        s.ModeRst = ModeRstEntries
            .Where(e => !string.IsNullOrWhiteSpace(e.Modes) && !string.IsNullOrWhiteSpace(e.Rst))
            .Select(e => new ModeRstEntry { Modes = e.Modes.Trim().ToUpperInvariant(), Rst = e.Rst.Trim() })
            .ToList();
        s.QslViaDefault = QslViaDefault?.Value ?? QslViaDefaultMode.Fixed;
        s.AutoLoadBundledAreaCodes = AutoLoadBundledAreaCodes;
        s.AutoDateTimeOnCallsign = AutoDateTimeOnCallsign;
        // ユーザーリスト - ファイルが指定されている行だけ登録する
        s.UserLists = UserLists.Where(r => !string.IsNullOrWhiteSpace(r.Path)).Select(r => r.Build()).ToList();
        ApplyExtended(s);
        // Separators are always kept, while apps need a path. The result is capped at
        // MaxExternalApps, and the filtered order fixes each app's AppId.
        var apps = ExternalApps.Where(a => a.IsSeparator || !string.IsNullOrWhiteSpace(a.Path)).Take(CommandCatalog.MaxExternalApps).ToList();
        s.ExternalApps = apps.Select(a => a.Build()).ToList();
        // Key rows are saved only when their gesture differs case-insensitively from the default,
        // so a row set to an empty gesture is saved and records the removal. App gestures use
        // AppId(position + 1) within the filtered list; for example, the third kept app with F9 is
        // saved under AppId(3).
        s.KeyAssignments =
        [
            // 既定値と同じものは保存しない
            ..KeyRows.Where(r => !string.Equals(r.Gesture, r.DefaultGesture, StringComparison.OrdinalIgnoreCase))
                .Select(r => new KeyAssignment { Command = r.Id, Gesture = r.Gesture }),
            ..apps.Select((a, i) => (a, i)).Where(x => !x.a.IsSeparator && x.a.Gesture.Length > 0)
                .Select(x => new KeyAssignment { Command = CommandCatalog.AppId(x.i + 1), Gesture = x.a.Gesture })
        ];
        s.Rig = Rig1.Build();
        s.Rig2 = Rig2.Build();
        s.RigSelect = RigSelect?.Value ?? RigSelectMode.Manual;
        // With the second rig disabled, rig 1 is made the active one.
        if (!s.Rig2.Enabled)
        {
            s.ActiveRig = 1;
        }
        s.MyQth = MyQth ?? string.Empty;
        s.MyName = MyName ?? string.Empty;
        s.Dx.CtyFilePath = CtyFilePath ?? string.Empty;
        s.Dx.MyGrid = (MyGrid ?? string.Empty).Trim().ToUpperInvariant();
        s.Dx.AutoFillDxInfo = AutoFillDxInfo;
        // The four checkboxes rebuild the flags value; Paper and LotW checked alone give Paper |
        // Lotw. With none checked the value is 0.
        s.Dx.Confirmation = (CfmPaper ? ConfirmationPolicy.Paper : 0)
                          | (CfmHqsl ? ConfirmationPolicy.Hqsl : 0)
                          | (CfmEqsl ? ConfirmationPolicy.Eqsl : 0)
                          | (CfmLotw ? ConfirmationPolicy.Lotw : 0);

        s.Digital.Enabled = DigitalEnabled;
        s.Digital.AutoStart = DigitalAutoStart;
        // Ports outside 1–65535 fall back: 70000 or 0 gives UDP port 2237, and gives a forward
        // port of 0.
        s.Digital.UdpPort = UdpPort is > 0 and < 65536 ? UdpPort : 2237;
        s.Digital.MulticastGroup = MulticastGroup?.Trim() ?? string.Empty;
        s.Digital.AutoLog = AutoLog?.Value ?? DigitalAutoLogMode.Automatic;
        s.Digital.HighlightInWsjtx = HighlightInWsjtx;
        s.Digital.ForwardPort = ForwardPort is > 0 and < 65536 ? ForwardPort : 0;
        s.Digital.AllowRemote = DigitalAllowRemote;
        s.Digital.AllTxtPath = AllTxtPath?.Trim() ?? string.Empty;

        var hq = s.Hqsl;
        hq.FromAddress = FromAddress?.Trim() ?? string.Empty;
        hq.FromName = FromName ?? string.Empty;
        hq.SmtpHost = SmtpHost?.Trim() ?? string.Empty;
        hq.SmtpPort = SmtpPort;
        hq.SmtpSecurity = SmtpSecurity;
        hq.SmtpUser = SmtpUser?.Trim() ?? string.Empty;
        hq.SmtpPasswordProtected = Secrets.Protect(SmtpPassword);
        hq.ReceiveProtocol = ReceiveProtocol;
        hq.ReceiveHost = ReceiveHost?.Trim() ?? string.Empty;
        hq.ReceivePort = ReceivePort;
        hq.ReceiveSecurity = ReceiveSecurity;
        hq.ReceiveUser = ReceiveUser?.Trim() ?? string.Empty;
        hq.ReceivePasswordProtected = Secrets.Protect(ReceivePassword);
        // The tolerance is clamped to 1–1440 minutes, so 0 is stored as 1 and 2000 as 1440.
        hq.MatchToleranceMinutes = Math.Clamp(MatchToleranceMinutes, 1, 1440);
        hq.MessageTemplate = MessageTemplate ?? string.Empty;
        hq.StorageFolder = StorageFolder?.Trim() ?? string.Empty;
        hq.DefinitionFile = EmailDefinitionFile ?? string.Empty;

        s.QslPrint.CardDefinitionFile = CardDefinitionFile ?? string.Empty;
        s.QslPrint.LabelDefinitionFile = LabelDefinitionFile ?? string.Empty;
        s.QslPrint.AskMarkSentAfterPrint = AskMarkSentAfterPrint;
        s.QslPrint.UsePrintFilter = UsePrintFilter;
        s.QslPrint.TransferListFile = TransferListFile?.Trim() ?? string.Empty;
        s.QslPrint.ExcludeListFile = ExcludeListFile?.Trim() ?? string.Empty;
        // A rig/antenna row is kept if any text field other than Bands is non-blank. The kept rows
        // are stored as the results of Clone.
        s.QslPrint.RigAnt = RigAntEntries
            .Where(r => !string.IsNullOrWhiteSpace(r.Rig) || !string.IsNullOrWhiteSpace(r.Antenna)
                     || !string.IsNullOrWhiteSpace(r.Power) || !string.IsNullOrWhiteSpace(r.Height)
                     || !string.IsNullOrWhiteSpace(r.Remarks) || !string.IsNullOrWhiteSpace(r.Location)
                     || !string.IsNullOrWhiteSpace(r.Etc))
            .Select(r => r.Clone())
            .ToList();
        s.Backup.AutoBackupOnExit = AutoBackupOnExit;
        s.Backup.Folder = BackupFolder?.Trim() ?? string.Empty;
        // Generations are clamped to 1–100.
        s.Backup.Generations = Math.Clamp(BackupGenerations, 1, 100);
        s.Backup.IncludeCty = BackupIncludeCty;
        // Latitude is limited to ±90 and longitude to ±180. If either is empty or invalid, both
        // are cleared, so the position is never stored half-set.
        s.Dx.MyLatitude = ParseCoordinate(MyLatitude, 90);
        s.Dx.MyLongitude = ParseCoordinate(MyLongitude, 180);
        if (s.Dx.MyLatitude is null || s.Dx.MyLongitude is null)
        {
            s.Dx.MyLatitude = null;
            s.Dx.MyLongitude = null;
        }
        s.Ime.Enabled = ImeEnabled;
        s.Ime.Name = ImeName?.Value ?? ImeFieldMode.Keep;
        s.Ime.Qth = ImeQth?.Value ?? ImeFieldMode.Keep;
        s.Ime.Remarks1 = ImeRemarks1?.Value ?? ImeFieldMode.Keep;
        s.Ime.Remarks2 = ImeRemarks2?.Value ?? ImeFieldMode.Keep;
        s.Ime.AlphanumericForDx = ImeAlphanumericForDx;
        s.Watch.Enabled = WatchEnabled;
        // Capacity is held within the bounds published by WatchRepository.
        s.Watch.Capacity = Math.Clamp(WatchCapacity, WatchMinCapacity, WatchMaxCapacity);
        s.Watch.SearchOnCallsign = WatchSearchOnCallsign;
        s.Online.LicenseLookup = LicenseLookup;
        s.Online.LicenseAutoFillQth = LicenseAutoFillQth;
        // Only columns that are unchecked and allowed to hide are stored. An unchecked column that
        // cannot hide is not stored as hidden.
        s.HiddenLogColumns = LogColumnOptions.Where(o => !o.IsVisible && o.CanHide).Select(o => o.Info.Key).ToList();

        _services.SaveSettings();
        LocalizationManager.Instance.Apply(s.Language);
        _services.RaiseAppearanceChanged();
    }

    //// 設定(拡張)
    private void InitExtended(AppSettings s)
    {
        // Station devices are set up first. The remaining members cover online services, callbook,
        // cluster, contest, entry layout and the also-save-to paths.
        InitStation(s);

        var o = s.Online;
        EqslUser = o.EqslUser;
        EqslPassword = Secrets.Unprotect(o.EqslPasswordProtected);
        EqslQthNickname = o.EqslQthNickname;
        LotwLogin = o.LotwLogin;
        LotwPassword = Secrets.Unprotect(o.LotwPasswordProtected);
        TqslPath = o.TqslPath;
        TqslStationLocation = o.TqslStationLocation;
        TqslPassword = Secrets.Unprotect(o.TqslPasswordProtected);
        ClublogEmail = o.ClublogEmail;
        ClublogPassword = Secrets.Unprotect(o.ClublogPasswordProtected);
        ClublogCallsign = o.ClublogCallsign;
        ClublogApiKey = Secrets.Unprotect(o.ClublogApiKeyProtected);
        ClublogBatchUpload = o.ClublogBatchUpload;
        QrzLogbookKey = Secrets.Unprotect(o.QrzLogbookKeyProtected);
        AutoUpload = o.AutoUpload;
        // The status text reports where TQSL was found, or that it was not found. It is computed
        // once, when the settings are opened.
        var tqsl = _services.OnlineQsl.FindTqsl();
        TqslFoundText = tqsl is null
            ? LocalizationManager.Instance["Online_TqslNotFound"]
            : LocalizationManager.Instance.Format("Online_TqslFound", tqsl);
        BrowseTqslCommand = new RelayCommand(() =>
        {
            var file = _services.Dialogs.OpenFile("tqsl.exe", "tqsl.exe|tqsl.exe|*.exe|*.exe", mustExist: true);
            if (file is not null)
            {
                TqslPath = file;
                OnPropertyChanged(nameof(TqslPath));
            }
        });

        CallbookProviders =
        [
            new LocalizedOption<CallbookProvider>(CallbookProvider.None, "Callbook_None"),
            new LocalizedOption<CallbookProvider>(CallbookProvider.Qrz, "Callbook_Qrz"),
            new LocalizedOption<CallbookProvider>(CallbookProvider.HamQth, "Callbook_HamQth")
        ];
        SelectedCallbookProvider = CallbookProviders.FirstOrDefault(p => p.Value == s.Callbook.Provider)
            ?? CallbookProviders[0];
        CallbookUser = s.Callbook.User;
        CallbookPassword = Secrets.Unprotect(s.Callbook.PasswordProtected);
        CallbookAutoLookup = s.Callbook.AutoLookup;
        CallbookIncludeJapan = s.Callbook.IncludeJapan;
        TestCallbookCommand = new AsyncRelayCommand(TestCallbookAsync);

        ClusterHost = s.Cluster.Host;
        // Numeric cluster and contest values are edited as invariant-culture strings. Text that
        // does not parse at Apply time leaves the stored value unchanged.
        ClusterPort = s.Cluster.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ClusterCallsign = s.Cluster.Callsign;
        ClusterLoginCommands = s.Cluster.LoginCommands;
        ClusterAutoConnect = s.Cluster.AutoConnect;
        ClusterMaxSpots = s.Cluster.MaxSpots.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var c = s.Contest;
        ContestEnabled = c.Enabled;
        ContestId = c.ContestId;
        ContestUseSerial = c.UseSerial;
        ContestNextSerial = c.NextSerial.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ContestSentExchange = c.SentExchange;
        ContestDupeByMode = c.DupeByMode;
        ContestStart = c.StartUtc?.ToString(ContestTimeFormat, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        ContestEnd = c.EndUtc?.ToString(ContestTimeFormat, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        CategoryOperator = c.CategoryOperator;
        CategoryBand = c.CategoryBand;
        CategoryMode = c.CategoryMode;
        CategoryPower = c.CategoryPower;
        CategoryStation = c.CategoryStation;
        CategoryTransmitter = c.CategoryTransmitter;
        ContestOperators = c.Operators;
        ContestClub = c.Club;
        ContestEmail = c.Email;
        ContestAddress = c.Address;
        ContestSoapbox = c.Soapbox;
        // EntryFieldLayout.Effective turns the saved layout into rows. Passing null, as the reset
        // command does, yields the built-in layout.
        EntryLayoutRows = new ObservableCollection<EntryLayoutRow>(EntryFieldLayout.Effective(s.EntryLayout)
            .Select(f => new EntryLayoutRow(f)));
        ResetEntryLayoutCommand = new RelayCommand(() =>
        {
            EntryLayoutRows.Clear();
            foreach (var f in EntryFieldLayout.Effective(null))
            {
                EntryLayoutRows.Add(new EntryLayoutRow(f));
            }
        });
        // Blank saved paths are dropped when the list is loaded.
        AlsoSaveTo = new ObservableCollection<string>(s.AlsoSaveTo.Where(p => !string.IsNullOrWhiteSpace(p)));
        AddAlsoSaveToCommand = new RelayCommand(() =>
        {
            var l = LocalizationManager.Instance;
            var ext = LogDatabase.FileExtension;
            var file = _services.Dialogs.OpenFile(l["AlsoSave_Choose"], $"HamlogEx log (*{ext})|*{ext}", mustExist: false);
            // 既に登録済みなら追加しない
            if (file is not null && !AlsoSaveTo.Contains(file, StringComparer.OrdinalIgnoreCase))
            {
                AlsoSaveTo.Add(file);
            }
        });
        RemoveAlsoSaveToCommand = new RelayCommand(() =>
        {
            if (SelectedAlsoSaveTo is { } path)
            {
                AlsoSaveTo.Remove(path);
            }
        }, () => SelectedAlsoSaveTo is not null);
    }

    /// <summary>
    /// Each value is trimmed, or upper-cased where it is a callsign or ID. Numeric text is
    /// range-checked and stored only when it parses. Secrets are passed through Secrets.Protect.
    /// </summary>
    private void ApplyExtended(AppSettings s)
    {
        ApplyStation(s);

        var o = s.Online;
        o.EqslUser = (EqslUser ?? string.Empty).Trim();
        o.EqslPasswordProtected = Secrets.Protect(EqslPassword ?? string.Empty);
        o.EqslQthNickname = (EqslQthNickname ?? string.Empty).Trim();
        o.LotwLogin = (LotwLogin ?? string.Empty).Trim();
        o.LotwPasswordProtected = Secrets.Protect(LotwPassword ?? string.Empty);
        o.TqslPath = (TqslPath ?? string.Empty).Trim();
        o.TqslStationLocation = (TqslStationLocation ?? string.Empty).Trim();
        o.TqslPasswordProtected = Secrets.Protect(TqslPassword ?? string.Empty);
        o.ClublogEmail = (ClublogEmail ?? string.Empty).Trim();
        o.ClublogPasswordProtected = Secrets.Protect(ClublogPassword ?? string.Empty);
        o.ClublogCallsign = (ClublogCallsign ?? string.Empty).Trim().ToUpperInvariant();
        o.ClublogApiKeyProtected = Secrets.Protect((ClublogApiKey ?? string.Empty).Trim());
        o.ClublogBatchUpload = ClublogBatchUpload;
        o.QrzLogbookKeyProtected = Secrets.Protect((QrzLogbookKey ?? string.Empty).Trim());
        o.AutoUpload = AutoUpload;

        s.Callbook.Provider = SelectedCallbookProvider?.Value ?? CallbookProvider.None;
        s.Callbook.User = (CallbookUser ?? string.Empty).Trim();
        s.Callbook.PasswordProtected = Secrets.Protect(CallbookPassword ?? string.Empty);
        s.Callbook.AutoLookup = CallbookAutoLookup;
        s.Callbook.IncludeJapan = CallbookIncludeJapan;

        s.Cluster.Host = (ClusterHost ?? string.Empty).Trim();
        // The cluster port is replaced only when the text parses to 1–65535; "0" or "abc" keeps
        // the previous port.
        if (int.TryParse(ClusterPort, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var clPort) && clPort is > 0 and < 65536)
        {
            s.Cluster.Port = clPort;
        }
        s.Cluster.Callsign = (ClusterCallsign ?? string.Empty).Trim().ToUpperInvariant();
        // Windows line breaks are turned into "\n" before trimming, so stored login commands use
        // one line ending.
        s.Cluster.LoginCommands = (ClusterLoginCommands ?? string.Empty).Replace("\r\n", "\n").Trim();
        s.Cluster.AutoConnect = ClusterAutoConnect;
        if (int.TryParse(ClusterMaxSpots, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var maxSpots))
        {
            // The spot limit is clamped to 50–5000, so "10" is stored as 50.
            s.Cluster.MaxSpots = Math.Clamp(maxSpots, 50, 5000);
        }

        var c = s.Contest;
        // コンテスト ID が空のままでは何でも記録できてしまうため、ID がないときは無効
        c.Enabled = ContestEnabled && !string.IsNullOrWhiteSpace(ContestId);
        c.ContestId = (ContestId ?? string.Empty).Trim().ToUpperInvariant();
        c.UseSerial = ContestUseSerial;
        if (int.TryParse(ContestNextSerial, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var serial))
        {
            // The next serial is at least 1: "0" or "-5" stores 1, and text that does not parse
            // keeps the previous value.
            c.NextSerial = Math.Max(1, serial);
        }
        c.SentExchange = (ContestSentExchange ?? string.Empty).Trim();
        c.DupeByMode = ContestDupeByMode;
        c.StartUtc = ParseContestTime(ContestStart);
        c.EndUtc = ParseContestTime(ContestEnd);
        c.CategoryOperator = TrimUpper(CategoryOperator);
        c.CategoryBand = TrimUpper(CategoryBand);
        c.CategoryMode = TrimUpper(CategoryMode);
        c.CategoryPower = TrimUpper(CategoryPower);
        c.CategoryStation = TrimUpper(CategoryStation);
        c.CategoryTransmitter = TrimUpper(CategoryTransmitter);
        c.Operators = (ContestOperators ?? string.Empty).Trim().ToUpperInvariant();
        c.Club = (ContestClub ?? string.Empty).Trim();
        c.Email = (ContestEmail ?? string.Empty).Trim();
        c.Address = (ContestAddress ?? string.Empty).Trim();
        c.Soapbox = (ContestSoapbox ?? string.Empty).Trim();
        // The layout is compared with the defaults field by field, with widths equal within 0.001.
        // For example, a width of 120.0004 against a default of 120 still matches. A layout equal
        // to the defaults is saved as an empty list.
        var entryLayout = EntryLayoutRows.Select(r => r.Build()).ToList();
        var defaults = EntryFieldLayout.CreateDefault();
        bool matchesDefault = entryLayout.Count == defaults.Count && entryLayout.All(f => defaults.Any(d =>
            d.Key == f.Key && d.Row == f.Row && d.Order == f.Order && Math.Abs(d.Width - f.Width) < 0.001 && d.Visible == f.Visible));
        s.EntryLayout = matchesDefault ? [] : entryLayout;
        // Blank entries are removed and duplicates that differ only in letter case are collapsed,
        // keeping the first.
        s.AlsoSaveTo = AlsoSaveTo.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>GetValidationErrorを返す。</summary>
    public string? GetValidationError()
    {
        // Returns the first problem as a localized message, or null when both times are fine.
        // Either time that is non-blank but unparsable is reported first. Then an end earlier than
        // the start is reported against the end text. A blank time counts as unset and is allowed.
        var l = LocalizationManager.Instance;
        foreach (var text in new[] { ContestStart, ContestEnd })
        {
            if (!string.IsNullOrWhiteSpace(text) && ParseContestTime(text) is null)
            {
                return l.Format("Msg_ContestTimeInvalid", text.Trim());
            }
        }
        if (ParseContestTime(ContestStart) is { } startAt && ParseContestTime(ContestEnd) is { } endAt && endAt < startAt)
        {
            return l.Format("Msg_ContestTimeInvalid", ContestEnd.Trim());
        }
        return null;
    }

    /// <summary>ParseContestTimeを行う。</summary>
    public static DateTime? ParseContestTime(string? text)
    {
        // Tries ten patterns with invariant culture: slash or dash dates with or without zero
        // padding, date-only forms, and a compact form without separators. A date with no time
        // gives midnight. The text is read as UTC, and the result is marked as a UTC DateTime.
        // Blank or unmatched text gives null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        string[] formats = [ContestTimeFormat, "yyyy/MM/dd H:mm", "yyyy/M/d H:mm", "yyyy-MM-dd HH:mm", "yyyy-M-d H:mm",
            "yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd", "yyyy-M-d", "yyyyMMdd HHmm"];
        if (!DateTime.TryParseExact(text.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var value))
        {
            return null;
        }
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Needs a provider and a user name, otherwise a not-configured message is shown. Qrz uses the
    /// QRZ client, and any other provider uses the HamQTH client. The lookup is of the callsign
    /// typed in the dialog, or of the user name when that is blank. A hit lists its non-empty name,
    /// QTH, country and grid joined by " / ".
    /// </summary>
    private async Task TestCallbookAsync()
    {
        var l = LocalizationManager.Instance;
        var provider = SelectedCallbookProvider?.Value ?? CallbookProvider.None;
        if (provider == CallbookProvider.None || string.IsNullOrWhiteSpace(CallbookUser))
        {
            CallbookTestResult = l["Callbook_NotConfigured"];
            return;
        }
        Core.Online.ICallbookClient client = provider == CallbookProvider.Qrz
            ? new Core.Online.QrzCallbookClient(CallbookUser.Trim(), CallbookPassword ?? string.Empty)
            : new Core.Online.HamQthCallbookClient(CallbookUser.Trim(), CallbookPassword ?? string.Empty);
        // OP 自身のコールで試験する。設定を保存する前でも動くよう、OP 欄の入力中の値を使う
        var call = string.IsNullOrWhiteSpace(MyCallsign) ? CallbookUser.Trim() : MyCallsign.Trim();
        CallbookTestResult = l["Callbook_Searching"];
        try
        {
            var info = await client.LookupAsync(call);
            CallbookTestResult = info is null
                ? l.Format("Callbook_TestNotFound", call)
                : l.Format("Callbook_TestOk", info.Callsign, string.Join(" / ",
                    new[] { info.Name, info.Qth, info.Country, info.Grid }.Where(x => x.Length > 0)));
        }
        catch (Exception ex) when (ex is HttpRequestException or Core.Online.CallbookException
            or System.Xml.XmlException or TaskCanceledException or IOException)
        {
            // A cancelled task is reported as "timeout". Other network, callbook, XML and I/O
            // errors show their message, while other exception types are not caught here.
            CallbookTestResult = l.Format("Callbook_Failed", ex is TaskCanceledException ? "timeout" : ex.Message);
        }
    }

    /// <summary>
    /// These text fields hold account details as typed. Passwords and keys are kept here as
    /// returned by Secrets.Unprotect and written back through Secrets.Protect in ApplyExtended.
    /// </summary>
    public string EqslUser { get; set; } = string.Empty;
    public string EqslPassword { get; set; } = string.Empty;
    public string EqslQthNickname { get; set; } = string.Empty;

    public string LotwLogin { get; set; } = string.Empty;
    public string LotwPassword { get; set; } = string.Empty;
    public string TqslPath { get; set; } = string.Empty;
    public string TqslStationLocation { get; set; } = string.Empty;
    public string TqslPassword { get; set; } = string.Empty;
    public string TqslFoundText { get; private set; } = string.Empty;

    public string ClublogEmail { get; set; } = string.Empty;
    public string ClublogPassword { get; set; } = string.Empty;
    public string ClublogCallsign { get; set; } = string.Empty;
    public string ClublogApiKey { get; set; } = string.Empty;
    public bool ClublogBatchUpload { get; set; }
    public string QrzLogbookKey { get; set; } = string.Empty;
    public bool AutoUpload { get; set; }
    /// <summary>
    /// Commands and option lists declared with null! or empty defaults are assigned in InitExtended
    /// or InitStation during construction.
    /// </summary>
    public RelayCommand BrowseTqslCommand { get; private set; } = null!;

    public IReadOnlyList<LocalizedOption<CallbookProvider>> CallbookProviders { get; private set; } = [];
    public LocalizedOption<CallbookProvider>? SelectedCallbookProvider { get; set; }
    public string CallbookUser { get; set; } = string.Empty;
    public string CallbookPassword { get; set; } = string.Empty;
    public bool CallbookAutoLookup { get; set; }
    public bool CallbookIncludeJapan { get; set; }
    private string _callbookTestResult = string.Empty;
    /// <summary>CallbookTestResult を取得する。</summary>
    public string CallbookTestResult { get => _callbookTestResult; private set => SetProperty(ref _callbookTestResult, value); }

    /// <summary>TestCallbookを行う。</summary>
    public AsyncRelayCommand TestCallbookCommand { get; private set; } = null!;

    public string ClusterHost { get; set; } = string.Empty;
    public string ClusterPort { get; set; } = string.Empty;
    public string ClusterCallsign { get; set; } = string.Empty;
    public string ClusterLoginCommands { get; set; } = string.Empty;
    public bool ClusterAutoConnect { get; set; }
    public string ClusterMaxSpots { get; set; } = string.Empty;

    public bool ContestEnabled { get; set; }
    public string ContestId { get; set; } = string.Empty;
    public bool ContestUseSerial { get; set; }
    public string ContestNextSerial { get; set; } = string.Empty;
    public string ContestSentExchange { get; set; } = string.Empty;
    public bool ContestDupeByMode { get; set; }
    public string ContestStart { get; set; } = string.Empty;
    public string ContestEnd { get; set; } = string.Empty;
    public string CategoryOperator { get; set; } = string.Empty;
    public string CategoryBand { get; set; } = string.Empty;
    public string CategoryMode { get; set; } = string.Empty;
    public string CategoryPower { get; set; } = string.Empty;
    public string CategoryStation { get; set; } = string.Empty;
    public string CategoryTransmitter { get; set; } = string.Empty;
    public string ContestOperators { get; set; } = string.Empty;
    public string ContestClub { get; set; } = string.Empty;
    public string ContestEmail { get; set; } = string.Empty;
    public string ContestAddress { get; set; } = string.Empty;
    public string ContestSoapbox { get; set; } = string.Empty;
    /// <summary>EntryLayoutRows を取得する。</summary>
    public ObservableCollection<EntryLayoutRow> EntryLayoutRows { get; private set; } = [];
    /// <summary>ResetEntryLayoutを行う。</summary>
    public RelayCommand ResetEntryLayoutCommand { get; private set; } = null!;
    /// <summary>AlsoSaveTo を取得する。</summary>
    public ObservableCollection<string> AlsoSaveTo { get; private set; } = [];

    /// <summary>
    /// Changing the selection refreshes only the remove command's predicate.
    /// RemoveAlsoSaveToCommand is created in InitExtended, so the setter relies on construction
    /// having finished.
    /// </summary>
    private string? _selectedAlsoSaveTo;
    /// <summary>SelectedAlsoSaveTo を取得・設定する。</summary>
    public string? SelectedAlsoSaveTo
    {
        get => _selectedAlsoSaveTo;
        set { if (SetProperty(ref _selectedAlsoSaveTo, value)) RemoveAlsoSaveToCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>AddAlsoSaveToを行う。</summary>
    public RelayCommand AddAlsoSaveToCommand { get; private set; } = null!;
    /// <summary>RemoveAlsoSaveToを行う。</summary>
    public RelayCommand RemoveAlsoSaveToCommand { get; private set; } = null!;

    //// 機器(キーヤー/ローテーター)

    private void InitStation(AppSettings s)
    {
        // Keyer, rotator, network sharing, reference folder and the JARL contest fields are loaded
        // here.
        var k = s.Keyer;
        KeyerTypes =
        [
            new LocalizedOption<KeyerType>(KeyerType.None, "Keyer_TypeNone"),
            new LocalizedOption<KeyerType>(KeyerType.WinKeyer, "Keyer_TypeWinKeyer"),
            new LocalizedOption<KeyerType>(KeyerType.Radio, "Keyer_TypeRadio")
        ];
        SelectedKeyerType = KeyerTypes.FirstOrDefault(o => o.Value == k.Type) ?? KeyerTypes[0];
        KeyerPort = k.Port;
        KeyerWpm = k.Wpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        KeyerCutNumbers = k.CutNumbers;
        // 保存欄は8件固定なので、不足分は空欄で埋め、余分は無いものとして扱う
        CwMessages = new ObservableCollection<KeyerMessageRow>(Enumerable.Range(0, 8)
            .Select(i => new KeyerMessageRow("F" + (i + 1), i < k.CwMessages.Count ? k.CwMessages[i] : new KeyerMessage())));
        // Voice messages follow the same rule with four fixed slots, V1 to V4: missing ones are
        // blank and extra saved ones are left out.
        VoiceMessages = new ObservableCollection<KeyerMessageRow>(Enumerable.Range(0, 4)
            .Select(i => new KeyerMessageRow("V" + (i + 1), i < k.VoiceMessages.Count ? k.VoiceMessages[i] : new KeyerMessage())));
        // An empty entry is listed first. A saved device that is not currently present is
        // appended, so the saved choice is still shown.
        AudioDevices = [string.Empty, .. WavePlayer.GetDevices()];
        if (!string.IsNullOrEmpty(k.AudioDevice) && !AudioDevices.Contains(k.AudioDevice))
        {
            AudioDevices = [.. AudioDevices, k.AudioDevice];
        }
        AudioDevice = k.AudioDevice ?? string.Empty;
        VoicePtt = k.VoicePtt;
        // The interval is shown with at most one decimal: 2.5 shows as "2.5" and 3 as "3".
        CqInterval = k.CqIntervalSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        CqMaxRepeats = k.CqMaxRepeats.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SerialPorts = [.. HamlogEx.Radio.Transports.SerialCatTransport.GetPortNames()];

        // The parameter must be the message row to fill. The chosen WAV path becomes that row's
        // text.
        BrowseVoiceCommand = new RelayCommand(p =>
        {
            if (p is not KeyerMessageRow row)
            {
                return;
            }
            var file = _services.Dialogs.OpenFile(LocalizationManager.Instance["Keyer_ChooseWav"],
                "WAV (*.wav)|*.wav|All files|*.*", mustExist: true);
            if (file is not null)
            {
                row.Text = file;
            }
        });
        // The CW slots are rebuilt from the default messages. The loop reads eight of them, so
        // CreateDefaultCw must return at least eight.
        ResetCwMessagesCommand = new RelayCommand(() =>
        {
            CwMessages.Clear();
            var defaults = KeyerSettings.CreateDefaultCw();
            for (var i = 0; i < 8; i++)
            {
                CwMessages.Add(new KeyerMessageRow("F" + (i + 1), defaults[i]));
            }
        });

        var r = s.Rotator;
        RotatorTypes =
        [
            new LocalizedOption<RotatorType>(RotatorType.None, "Rotator_TypeNone"),
            new LocalizedOption<RotatorType>(RotatorType.Rotctld, "Rotator_TypeRotctld"),
            new LocalizedOption<RotatorType>(RotatorType.Gs232, "Rotator_TypeGs232")
        ];
        SelectedRotatorType = RotatorTypes.FirstOrDefault(o => o.Value == r.Type) ?? RotatorTypes[0];
        RotatorHost = r.Host;
        RotatorTcpPort = r.TcpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RotatorPort = r.Port;
        RotatorBaud = r.BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RotatorOffset = r.Offset.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        var n = s.NetShare;
        NetShareModes =
        [
            new LocalizedOption<NetShareMode>(NetShareMode.Off, "NetShare_Off"),
            new LocalizedOption<NetShareMode>(NetShareMode.Host, "NetShare_Host"),
            new LocalizedOption<NetShareMode>(NetShareMode.Client, "NetShare_Client")
        ];
        SelectedNetShareMode = NetShareModes.FirstOrDefault(o => o.Value == n.Mode) ?? NetShareModes[0];
        NetShareHost = n.Host;
        NetSharePort = n.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NetShareStation = n.StationName;
        // A non-empty plain passphrase takes priority; otherwise the protected one is unprotected.
        // ApplyStation always writes the protected form and empties the plain one, so after one
        // Apply only the protected value remains.
        NetSharePassphrase = n.Passphrase.Length > 0 ? n.Passphrase : Secrets.Unprotect(n.PassphraseProtected);
        NetShareAutoStart = n.AutoStart;
        // The machine name is exposed for display alongside the station name.
        NetShareDefaultStation = Environment.MachineName;

        ReferenceEnabled = s.Reference.Enabled;
        ReferenceFolder = s.Reference.Folder;
        BrowseReferenceFolderCommand = new RelayCommand(() =>
        {
            var path = _services.Dialogs.SelectFolder(LocalizationManager.Instance["Reference_ChooseFolder"], ReferenceFolder);
            if (path is not null)
            {
                ReferenceFolder = path;
                OnPropertyChanged(nameof(ReferenceFolder));
            }
        });

        var j = s.Contest;
        JarlContestName = j.JarlContestName;
        JarlCategoryCode = j.JarlCategoryCode;
        JarlOpCallsign = j.JarlOpCallsign;
        JarlTel = j.JarlTel;
        JarlPower = j.JarlPower;
        JarlOpPlace = j.JarlOpPlace;
        JarlPowerSupply = j.JarlPowerSupply;
        JarlFdCoeff = j.JarlFdCoeff;
        JarlRegClubNumber = j.JarlRegClubNumber;
        JarlAge = j.JarlAge;
        JarlLicenseDate = j.JarlLicenseDate;
        JarlTimeJst = j.JarlTimeJst;
        JarlEncodings = ["shift_jis", "utf-8"];
        // Only "utf-8", in any letter case, is kept as "utf-8"; every other stored value is shown
        // as "shift_jis".
        JarlEncoding = j.JarlEncoding.Equals("utf-8", StringComparison.OrdinalIgnoreCase) ? "utf-8" : "shift_jis";
    }

    private void ApplyStation(AppSettings s)
    {
        var k = s.Keyer;
        k.Type = SelectedKeyerType?.Value ?? KeyerType.None;
        k.Port = (KeyerPort ?? string.Empty).Trim();
        // Speed is clamped to 5–60 WPM, so "3" stores 5. Text that does not parse keeps the old
        // speed.
        if (int.TryParse(KeyerWpm, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var wpm))
        {
            k.Wpm = Math.Clamp(wpm, 5, 60);
        }
        k.CutNumbers = KeyerCutNumbers;
        // All eight CW and four voice rows are stored, including blank ones.
        k.CwMessages = CwMessages.Select(m => m.Build()).ToList();
        k.VoiceMessages = VoiceMessages.Select(m => m.Build()).ToList();
        k.AudioDevice = AudioDevice ?? string.Empty;
        k.VoicePtt = VoicePtt;
        // The CQ interval is clamped to 0.5–120 seconds and the repeat count to 0–999.
        if (double.TryParse(CqInterval, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var interval))
        {
            k.CqIntervalSeconds = Math.Clamp(interval, 0.5, 120);
        }
        if (int.TryParse(CqMaxRepeats, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var repeats))
        {
            k.CqMaxRepeats = Math.Clamp(repeats, 0, 999);
        }

        var r = s.Rotator;
        r.Type = SelectedRotatorType?.Value ?? RotatorType.None;
        r.Host = (RotatorHost ?? string.Empty).Trim();
        // The rotator TCP port must be 1–65535 and the baud rate positive, otherwise the stored
        // value stays as it was. The offset is clamped to ±180.
        if (int.TryParse(RotatorTcpPort, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var tcp) && tcp is > 0 and < 65536)
        {
            r.TcpPort = tcp;
        }
        r.Port = (RotatorPort ?? string.Empty).Trim();
        if (int.TryParse(RotatorBaud, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var baud) && baud > 0)
        {
            r.BaudRate = baud;
        }
        if (double.TryParse(RotatorOffset, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var offset))
        {
            r.Offset = Math.Clamp(offset, -180, 180);
        }

        var n = s.NetShare;
        n.Mode = SelectedNetShareMode?.Value ?? NetShareMode.Off;
        n.Host = (NetShareHost ?? string.Empty).Trim();
        if (int.TryParse(NetSharePort, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536)
        {
            n.Port = port;
        }
        n.StationName = (NetShareStation ?? string.Empty).Trim();
        // The passphrase is stored only in protected form, and the plain field is emptied.
        n.PassphraseProtected = Secrets.Protect(NetSharePassphrase ?? string.Empty);
        n.Passphrase = string.Empty;
        n.AutoStart = NetShareAutoStart;

        s.Reference.Enabled = ReferenceEnabled;
        s.Reference.Folder = (ReferenceFolder ?? string.Empty).Trim();

        var j = s.Contest;
        j.JarlContestName = (JarlContestName ?? string.Empty).Trim();
        j.JarlCategoryCode = (JarlCategoryCode ?? string.Empty).Trim().ToUpperInvariant();
        j.JarlOpCallsign = (JarlOpCallsign ?? string.Empty).Trim().ToUpperInvariant();
        j.JarlTel = (JarlTel ?? string.Empty).Trim();
        j.JarlPower = (JarlPower ?? string.Empty).Trim();
        j.JarlOpPlace = (JarlOpPlace ?? string.Empty).Trim();
        j.JarlPowerSupply = (JarlPowerSupply ?? string.Empty).Trim();
        j.JarlFdCoeff = (JarlFdCoeff ?? string.Empty).Trim();
        j.JarlRegClubNumber = (JarlRegClubNumber ?? string.Empty).Trim();
        j.JarlAge = (JarlAge ?? string.Empty).Trim();
        j.JarlLicenseDate = (JarlLicenseDate ?? string.Empty).Trim();
        j.JarlTimeJst = JarlTimeJst;
        // A null encoding is stored as "shift_jis".
        j.JarlEncoding = JarlEncoding ?? "shift_jis";
    }

    public IReadOnlyList<LocalizedOption<KeyerType>> KeyerTypes { get; private set; } = [];
    public LocalizedOption<KeyerType>? SelectedKeyerType { get; set; }
    public string KeyerPort { get; set; } = string.Empty;
    public string KeyerWpm { get; set; } = string.Empty;
    public bool KeyerCutNumbers { get; set; }
    public ObservableCollection<KeyerMessageRow> CwMessages { get; private set; } = [];
    public ObservableCollection<KeyerMessageRow> VoiceMessages { get; private set; } = [];
    public IReadOnlyList<string> AudioDevices { get; private set; } = [];
    public string AudioDevice { get; set; } = string.Empty;
    public bool VoicePtt { get; set; }
    public string CqInterval { get; set; } = string.Empty;
    public string CqMaxRepeats { get; set; } = string.Empty;
    public IReadOnlyList<string> SerialPorts { get; private set; } = [];
    public RelayCommand BrowseVoiceCommand { get; private set; } = null!;
    /// <summary>既定値リセットを行う。</summary>
    public RelayCommand ResetCwMessagesCommand { get; private set; } = null!;
    /// <summary>マクロ</summary>
    public static string KeyerMacroText => string.Join(" ", HamlogEx.Core.Station.KeyerMacros.Names.Select(n => "{" + n + "}"));

    public IReadOnlyList<LocalizedOption<RotatorType>> RotatorTypes { get; private set; } = [];
    public LocalizedOption<RotatorType>? SelectedRotatorType { get; set; }
    public string RotatorHost { get; set; } = string.Empty;
    public string RotatorTcpPort { get; set; } = string.Empty;
    public string RotatorPort { get; set; } = string.Empty;
    public string RotatorBaud { get; set; } = string.Empty;
    public string RotatorOffset { get; set; } = string.Empty;

    public IReadOnlyList<LocalizedOption<NetShareMode>> NetShareModes { get; private set; } = [];
    public LocalizedOption<NetShareMode>? SelectedNetShareMode { get; set; }
    public string NetShareHost { get; set; } = string.Empty;
    public string NetSharePort { get; set; } = string.Empty;
    public string NetShareStation { get; set; } = string.Empty;
    public string NetSharePassphrase { get; set; } = string.Empty;
    public bool NetShareAutoStart { get; set; }
    public string NetShareDefaultStation { get; private set; } = string.Empty;

    /// <summary>ReferenceEnabled を取得する。</summary>
    public bool ReferenceEnabled { get; set; }
    /// <summary>ReferenceFolder を取得する。</summary>
    public string ReferenceFolder { get; set; } = string.Empty;
    public RelayCommand BrowseReferenceFolderCommand { get; private set; } = null!;

    public string JarlContestName { get; set; } = string.Empty;
    public string JarlCategoryCode { get; set; } = string.Empty;
    public string JarlOpCallsign { get; set; } = string.Empty;
    public string JarlTel { get; set; } = string.Empty;
    public string JarlPower { get; set; } = string.Empty;
    public string JarlOpPlace { get; set; } = string.Empty;
    public string JarlPowerSupply { get; set; } = string.Empty;
    public string JarlFdCoeff { get; set; } = string.Empty;
    public string JarlRegClubNumber { get; set; } = string.Empty;
    public string JarlAge { get; set; } = string.Empty;
    public string JarlLicenseDate { get; set; } = string.Empty;
    public bool JarlTimeJst { get; set; } = true;
    public IReadOnlyList<string> JarlEncodings { get; private set; } = [];
    /// <summary>JarlEncoding を取得する。</summary>
    public string JarlEncoding { get; set; } = "shift_jis";

    /// <summary>
    /// These fixed category lists feed the contest category choices. Apply stores the chosen values
    /// after TrimUpper, so typed text is upper-cased too.
    /// </summary>
    public static IReadOnlyList<string> CategoryOperators { get; } = ["SINGLE-OP", "MULTI-OP", "CHECKLOG"];
    public static IReadOnlyList<string> CategoryBands { get; } = ["ALL", "160M", "80M", "40M", "20M", "15M", "10M", "6M", "2M", "222", "432", "902", "1.2G", "2.3G", "3.4G", "5.7G", "10G", "24G", "47G", "75G", "122G", "134G", "241G", "LIGHT", "VHF-3-BAND", "VHF-FM-ONLY"];
    public static IReadOnlyList<string> CategoryModes { get; } = ["MIXED", "CW", "SSB", "DIGI", "FM", "RTTY"];
    public static IReadOnlyList<string> CategoryPowers { get; } = ["HIGH", "LOW", "QRP"];
    public static IReadOnlyList<string> CategoryStations { get; } = ["FIXED", "MOBILE", "PORTABLE", "ROVER", "ROVER-LIMITED", "ROVER-UNLIMITED", "EXPEDITION", "HQ", "SCHOOL", "DISTRIBUTED"];
    public static IReadOnlyList<string> CategoryTransmitters { get; } = ["ONE", "TWO", "LIMITED", "UNLIMITED", "SWL"];
    public static IReadOnlyList<int> EntryRows { get; } = [1, 2, 3, 4];

    /// <summary>
    /// Null becomes an empty string, and other text is trimmed and upper-cased: " low " gives
    /// "LOW".
    /// </summary>
    internal static string TrimUpper(string? v) => (v ?? string.Empty).Trim().ToUpperInvariant();
}
