/*
 * Backs the QSO entry form: each property holds one input field, normalizes what is typed, and
 * raises change notices for the display values that depend on it. A callsign change runs
 * OnCallsignChanged, which fires CallsignChanged, re-runs the DX and duplicate checks, starts
 * delayed license and callbook lookups, and fills blank fields from the latest past QSO.
 * Programmatic fills (Clear, Load, Fill, history and watch fills) set _suppressLookup so the
 * Callsign, Mode and Code setters skip those side effects. Load enters edit mode by keeping the
 * original Qso in _editing. BuildQso turns the fields into a Qso, and Save either updates that
 * original or inserts a new record and clears the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Lists;
using HamlogEx.Core.Online;
using HamlogEx.Core.Settings;
using HamlogEx.Radio;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// QSO 入力画面の ViewModel。
/// * コールサイン入力で日時を自動設定し、過去交信から各欄を補完する
/// * CD(CR) で入力欄クリア・NOW で現在日時に戻す
/// * 既存 QSO を Load すると編集モードになる
/// </summary>
public sealed partial class QsoEntryViewModel : ObservableObject
{
    /// <summary>
    /// Called on every use rather than cached, so the current log is always used; a null result
    /// means no log is open, and saving, duplicate checks, history and area-code lookup then do
    /// nothing.
    /// </summary>
    private readonly Func<LogDatabase?> _database;
    private readonly AppSettings _settings;
    private readonly AppServices? _services;
    /// <summary>
    /// The QSO loaded by Load; non-null means edit mode. BuildQso clones it, and Save copies the
    /// result back into this same instance.
    /// </summary>
    private Qso? _editing;

    public QsoEntryViewModel(Func<LogDatabase?> database, AppServices services)
        : this(database, services.Settings, services)
    {
    }

    public QsoEntryViewModel(Func<LogDatabase?> database, AppSettings settings, AppServices? services = null)
    {
        _database = database;
        _settings = settings;
        _services = services;

        // Save is enabled only with an open log, a non-empty callsign and no log operation in
        // progress; the Callsign setter and IsLogBusy re-raise this check.
        SaveCommand = new RelayCommand(Save, () => _database() is not null && Callsign.Length > 0 && !IsLogBusy);
        ClearCommand = new RelayCommand(Clear);
        NowCommand = new RelayCommand(SetNow);
        // Watch entries are new-entry only, so the command stays disabled in edit mode or when the
        // watch feature is switched off in settings.
        SaveWatchCommand = new RelayCommand(SaveWatch,
            () => _database() is not null && Callsign.Length > 0 && !IsEditMode && _settings.Watch.Enabled);
        UseLicenseQthCommand = new RelayCommand(() =>
        {
            if (License is { } info)
            {
                Qth = info.Location;
            }
        }, () => License is { Location: { Length: > 0 } });
        OpenMapCommand = new RelayCommand(OpenMap, () => MapUrl is not null);
        // Runs last so the first blank form gets the same defaults as every later clear: RST for
        // the current mode, QSL via, TX power, station callsign and contest exchange.
        Clear();
    }

    // --- フィールド -------------------------------------------------------

    private string _state = string.Empty;
    private string _callsign = string.Empty;
    private string _dateText = string.Empty;
    private string _timeText = string.Empty;
    private string _rstSent = string.Empty;
    private string _rstReceived = string.Empty;
    private string _frequencyText = string.Empty;
    private string _mode = string.Empty;
    private string _code = string.Empty;
    private string _gridLocator = string.Empty;
    /// <summary>
    /// Only a starting value; Clear replaces it with InitialQslVia before the form is first shown.
    /// </summary>
    private string _qslVia = "J";
    private string _qslSentMark = string.Empty;
    private string _qslReceivedMark = string.Empty;
    private string _name = string.Empty;
    private string _qth = string.Empty;
    private string _remarks1 = string.Empty;
    private string _remarks2 = string.Empty;
    private string _txPower = string.Empty;
    private string _stationCallsign = string.Empty;
    private string _message = string.Empty;
    private string _codeName = string.Empty;
    /// <summary>
    /// The RST that ApplyModeRst last wrote. An RST field still equal to it counts as untouched and
    /// may be replaced on a mode change; any other value counts as typed by hand.
    /// </summary>
    private string _autoRst = string.Empty;
    /// <summary>
    /// The QSL via value last set automatically. OnCallsignChanged replaces QslVia from history
    /// only while it still equals this, so a manual choice survives callsign edits.
    /// </summary>
    private string _autoQslVia = string.Empty;
    private DxEvaluation? _dx;
    private IReadOnlyList<UserListMatch> _userListMatches = Array.Empty<UserListMatch>();
    private string _licenseText = string.Empty;
    private string _callbookText = string.Empty;
    private bool _qslSent;
    private bool _qslReceived;
    private bool _isDuplicate;
    private string _potaRef = string.Empty;
    private string _sotaRef = string.Empty;
    private string _wwffRef = string.Empty;
    private string _iota = string.Empty;
    private string _myPotaRef = string.Empty;
    private string _contestSent = string.Empty;
    private string _contestReceived = string.Empty;
    private bool _isContestDuplicate;
    /// <summary>
    /// While true, the Callsign, Mode and Code setters skip lookups, RST defaults and QTH filling.
    /// Every setter of it restores false in a finally block.
    /// </summary>
    private bool _suppressLookup;
    private AreaCode? _areaCode;
    private GeoVector? _vector;
    private string? _mapUrl;
    private LicenseInfo? _license;
    /// <summary>
    /// Token of the newest license lookup; each new lookup, Clear and Load cancel the previous one
    /// so a late reply cannot overwrite the form.
    /// </summary>
    private CancellationTokenSource? _licenseCts;
    private CancellationTokenSource? _callbookCts;
    /// <summary>
    /// Display strings captured by Load. BuildQso compares the fields against them to tell whether
    /// the user changed date, time or frequency while editing.
    /// </summary>
    private string _loadedDateText = string.Empty;
    private string _loadedTimeText = string.Empty;
    private string _loadedFrequencyText = string.Empty;
    /// <summary>
    /// Set from outside while a log operation runs; the save command and duplicate check both look
    /// at it.
    /// </summary>
    private bool _isLogBusy;

    // --- コマンド ---------------------------------------------------------

    public RelayCommand SaveCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand NowCommand { get; }

    /// <summary>交信せず WATCH リストに登録する。ログ DB には書かない。</summary>
    public RelayCommand SaveWatchCommand { get; }

    /// <summary>免許情報の QTH を QTH 欄へ入れる。</summary>
    public RelayCommand UseLicenseQthCommand { get; }

    /// <summary>交信相手の位置を地図で開く。</summary>
    public RelayCommand OpenMapCommand { get; }

    /// <summary>
    /// Raised after every successful save, with the edited instance in edit mode or the new QSO
    /// otherwise.
    /// </summary>
    public event EventHandler<Qso>? Saved;
    /// <summary>
    /// Raised only for new inserts, before Saved and before the form is cleared.
    /// </summary>
    public event EventHandler<Qso>? Inserted;
    /// <summary>コールサインが変わったときの通知。</summary>
    public event EventHandler<string>? CallsignChanged;
    public event EventHandler<WatchEntry>? WatchSaved;

    // --- プロパティ -------------------------------------------------------

    public bool IsEditMode => _editing is not null;
    public string TimeZoneLabel => TimeDisplay.ZoneName;

    public string Callsign
    {
        get => _callsign;
        set
        {
            // Null becomes empty, and the value is trimmed and uppercased, so " ja1abc " is stored
            // as "JA1ABC".
            var v = (value ?? string.Empty).Trim().ToUpperInvariant();
            // Captured before SetProperty changes the field; the time is stamped only on the
            // transition from empty to non-empty, not on every keystroke.
            var wasEmpty = _callsign.Length == 0;
            // An unchanged value (for example the same call in other case) stops here, so no
            // lookups or time stamping are repeated.
            if (!SetProperty(ref _callsign, v)) return;
            UpdateUserLists();
            // コールを入力し始めたときに日時を押さえておく（ハムログ準拠）
            if (wasEmpty && v.Length > 0 && AutoTime && !IsEditMode)
            {
                // In edit mode the loaded date and time are never overwritten, and AutoTime can
                // turn this stamping off.
                SetNow();
            }
            // Skipped during programmatic fills; Fill calls OnCallsignChanged itself once all
            // fields are set.
            if (!_suppressLookup)
            {
                OnCallsignChanged();
            }
            SaveCommand.RaiseCanExecuteChanged();
            SaveWatchCommand?.RaiseCanExecuteChanged();
        }
    }

    public string DateText
    {
        get => _dateText;
        set => SetProperty(ref _dateText, value ?? string.Empty);
    }

    public string TimeText
    {
        get => _timeText;
        set => SetProperty(ref _timeText, value ?? string.Empty);
    }

    public string RstSent
    {
        get => _rstSent;
        set => SetProperty(ref _rstSent, value ?? string.Empty);
    }

    public string RstReceived
    {
        get => _rstReceived;
        set => SetProperty(ref _rstReceived, value ?? string.Empty);
    }

    public string FrequencyText
    {
        get => _frequencyText;
        set
        {
            // The band follows the frequency text, and duplicates are keyed by band, so both are
            // re-checked on every change.
            if (SetProperty(ref _frequencyText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(BandText));
                CheckDuplicate();
            }
        }
    }

    /// <summary>周波数欄から逆引きしたバンド名（表示用。入力はしない）。</summary>
    public string BandText =>
        BandPlan.TryParseHamlogFrequency(FrequencyText, out _, out var band) ? band?.Name ?? string.Empty : string.Empty;

    public string Mode
    {
        get => _mode;
        set
        {
            // Mode is trimmed and uppercased before comparison, so "cw" and "CW" count as the same
            // value and cause no re-check.
            if (!SetProperty(ref _mode, (value ?? string.Empty).Trim().ToUpperInvariant())) return;
            CheckDuplicate();
            // RST defaults apply only to new entries typed by the user; Load and Fill set Mode
            // under suppression so their stored RST values stay.
            if (!IsEditMode && !_suppressLookup) ApplyModeRst();
        }
    }

    /// <summary>モードに応じた RST 自動入力。手入力した RST は上書きしない。</summary>
    private void ApplyModeRst()
    {
        // Example: if the old default was "59" and the new mode gives "599", an RstSent of "59"
        // becomes "599", while a hand-typed "57" is kept.
        var rst = EntryDefaults.RstFor(_settings, Mode);
        // Same default as before: nothing to change, and _autoRst stays as it is.
        if (rst == _autoRst) return;
        // Each RST field is handled on its own, so a hand-typed sent report can stay while the
        // received one still follows the mode.
        if (RstSent.Length == 0 || RstSent == _autoRst) RstSent = rst;
        if (RstReceived.Length == 0 || RstReceived == _autoRst) RstReceived = rst;
        _autoRst = rst;
    }

    /// <summary>QSL 発送方法の初期値: 設定により前回ログした値、なければ既定値。</summary>
    private string InitialQslVia()
        => (_settings.QslViaDefault == QslViaDefaultMode.LastEntered
            ? _settings.LastQslVia is { } v and not (' ' or '\0') ? v : _settings.DefaultQslVia
            : _settings.DefaultQslVia).ToString();

    public string Code
    {
        get => _code;
        set
        {
            // The value is trimmed only, not uppercased. An unchanged value returns early, so the
            // area table is not searched again.
            if (!SetProperty(ref _code, (value ?? string.Empty).Trim())) return;
            // With no log open this gives null, which clears CodeName and removes the area code as
            // a location source.
            var area = _database()?.AreaCodes.Find(_code);
            _areaCode = area;
            CodeName = area?.Name ?? string.Empty;
            // The area name fills QTH only when QTH is blank and the user typed the code; history
            // and watch fills run suppressed and leave QTH alone.
            if (area is not null && string.IsNullOrWhiteSpace(Qth) && !_suppressLookup) Qth = area.Name;
            UpdateLocation();
        }
    }

    /// <summary>
    /// Resolves the current code again and recomputes the location, but unlike the Code setter it
    /// never writes QTH.
    /// </summary>
    public void RefreshCode()
    {
        var area = _database()?.AreaCodes.Find(_code);
        _areaCode = area;
        CodeName = area?.Name ?? string.Empty;
        UpdateLocation();
    }

    /// <summary>コードの名称。</summary>
    public string CodeName
    {
        get => _codeName;
        private set => SetProperty(ref _codeName, value);
    }

    public string GridLocator
    {
        get => _gridLocator;
        set
        {
            if (!SetProperty(ref _gridLocator, (value ?? string.Empty).Trim().ToUpperInvariant())) return;
            UpdateLocation();
        }
    }

    public string State
    {
        get => _state;
        set => SetProperty(ref _state, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>CTY と交信済み索引によるコールサイン判定結果。</summary>
    public DxEvaluation? Dx
    {
        get => _dx;
        private set
        {
            // Raises the four display properties derived from _dx, then recomputes the location,
            // because the CTY info in Dx is one of the position sources.
            if (!SetProperty(ref _dx, value)) return;
            OnPropertyChanged(nameof(DxStatus));
            OnPropertyChanged(nameof(DxStatusText));
            OnPropertyChanged(nameof(DxInfoText));
            OnPropertyChanged(nameof(HasDxStatus));
            UpdateLocation();
        }
    }

    /// <summary>海外局らしいコールか(国内プレフィックスを除く)。</summary>
    public bool IsDxStation => CallsignHelper.GetBaseCallsign(Callsign).Length >= 3 && !CallsignHelper.IsJapanese(Callsign);

    /// <summary>状態表示色用の分類。</summary>
    public DxStatus? DxStatus => _dx?.Status;

    /// <summary>状態表示欄を表示するか。</summary>
    public bool HasDxStatus => _dx is { Status: not (HamlogEx.Core.Dx.DxStatus.Unknown or HamlogEx.Core.Dx.DxStatus.Domestic) };
    /// <summary>
    /// The localization key is built from the status name, for example "DxStatus_Unknown".
    /// </summary>
    public string DxStatusText
        => _dx is null ? string.Empty : LocalizationManager.Instance["DxStatus_" + _dx.Status];

    /// <summary>相手の国・大陸・ゾーン・WPX プレフィックスの表示文字列。CTY 情報がなければ WPX のみ、それもなければ空。</summary>
    public string DxInfoText
    {
        get
        {
            // Without CTY info the text falls back to "WPX " plus the prefix, or to empty when
            // there is no prefix either.
            if (_dx?.Info is not { } info) return _dx?.WpxPrefix is { Length: > 0 } p ? $"WPX {p}" : string.Empty;
            var text = $"{info.Entity.Name} ({info.Entity.PrimaryPrefix})  {info.Continent}  CQ{info.CqZone} ITU{info.ItuZone}  WPX {_dx.WpxPrefix}";
            // Appended only when the evaluation marks the entity as confirmed.
            if (_dx.EntityConfirmed) text += "  CFM";
            return text;
        }
    }

    /// <summary>相手方向ベクトル。</summary>
    public GeoVector? Vector
    {
        get => _vector;
        private set
        {
            // HasBearing, BearingDegrees and LocationText are all read from _vector, so they are
            // raised together.
            if (!SetProperty(ref _vector, value)) return;
            OnPropertyChanged(nameof(HasBearing));
            OnPropertyChanged(nameof(BearingDegrees));
            OnPropertyChanged(nameof(LocationText));
        }
    }

    /// <summary>
    /// Reports 0 when no vector exists; check HasBearing to tell that apart from a real bearing of
    /// due north.
    /// </summary>
    public double BearingDegrees => _vector?.BearingDeg ?? 0;

    /// <summary>相手の方位が分かっているか (ローテーターの「相手方向」)。</summary>
    public bool HasBearing => _vector is not null;

    /// <summary>QSL 発送方法の初期値 (LastEntered) のため、最後に登録した値を覚えておく。</summary>
    private void RememberQslVia(char via) => _settings.LastQslVia = via;

    /// <summary>
    /// Distance, bearing rounded to whole degrees, compass point, and a localized name of the
    /// source the position came from.
    /// </summary>
    public string LocationText
        => _vector is { } v
            ? $"{CtyFiles.FormatDistance(v.DistanceKm)}  {v.BearingDeg:0}° {v.Compass}  ({LocalizationManager.Instance["GeoSource_" + v.Target.Source]})"
            : string.Empty;

    public string? MapUrl
    {
        get => _mapUrl;
        // The open-map command's enabled state tracks whether a URL exists.
        private set { if (SetProperty(ref _mapUrl, value)) OpenMapCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// Called after any change to area code, grid, QTH or DX info; it recomputes both the bearing
    /// vector and the map URL from scratch.
    /// </summary>
    private void UpdateLocation()
    {
        var geo = GeoLocation.Resolve(_areaCode, GridLocator, Dx?.Info);
        // The service's position is used first; when there are no services or no position, one is
        // built from the latitude, longitude and grid in the DX settings.
        var my = _services?.MyPosition ?? GeoLocation.MyPosition(_settings.Dx.MyLatitude, _settings.Dx.MyLongitude, _settings.Dx.MyGrid);
        Vector = GeoLocation.Vector(my, geo);
        // The URL is left null only when callsign, resolved position and QTH are all empty;
        // otherwise GeoLocation.MapUrl decides from the position and QTH.
        MapUrl = Callsign.Length == 0 && geo is null && string.IsNullOrWhiteSpace(Qth)
            ? null
            : GeoLocation.MapUrl(geo, Qth);
    }

    private void OpenMap()
    {
        // Recomputed first so the map reflects the latest fields even if a change did not pass
        // through a setter.
        UpdateLocation();
        if (MapUrl is { } url) _services?.OpenUrl(url);
    }

    /// <summary>コールに関連するユーザーリストの候補。表示欄にはリスト名のみを並べ、詳細はツールチップへ出す。</summary>
    public IReadOnlyList<UserListMatch> UserListMatches
    {
        get => _userListMatches;
        private set
        {
            if (!SetProperty(ref _userListMatches, value)) return;
            OnPropertyChanged(nameof(UserListText));
            OnPropertyChanged(nameof(UserListToolTip));
        }
    }
    /// <summary>
    /// Matches are joined with a full-width space.
    /// </summary>
    public string UserListText => string.Join("　", _userListMatches.Select(m => m.ToString()));
    /// <summary>
    /// One line per match; TrimEnd drops the trailing space when Info is empty.
    /// </summary>
    public string UserListToolTip
        => string.Join(Environment.NewLine, _userListMatches.Select(m => $"{m.ListName}: {m.Callsign} {m.Info}".TrimEnd()));

    private void UpdateUserLists()
    {
        // Searched only when user lists exist and are non-empty and the base callsign has at least
        // three characters; otherwise the match list is emptied.
        UserListMatches = _services?.UserLists is { IsEmpty: false } lists && CallsignHelper.GetBaseCallsign(Callsign).Length >= 3
            ? lists.Find(Callsign)
            : Array.Empty<UserListMatch>();
    }

    public void RefreshUserLists() => UpdateUserLists();

    /// <summary>総務省公開局リストから取得した免許人情報。</summary>
    public LicenseInfo? License
    {
        get => _license;
        // The "use license QTH" command depends on License having a non-empty location.
        private set { if (SetProperty(ref _license, value)) UseLicenseQthCommand.RaiseCanExecuteChanged(); }
    }

    public string LicenseText
    {
        get => _licenseText;
        private set => SetProperty(ref _licenseText, value);
    }

    public static string LicenseCredit => "このサービスは、総務省 電波利用ポータルのWeb-API 機能を利用して取得した情報をもとに作成しているが、サービスの内容は総務省によって保証されたものではない";

    /// <summary>
    /// async void, so callers never wait; stale replies are dropped by the token and by comparing
    /// the call against the current Callsign.
    /// </summary>
    private async void LookupLicense()
    {
        // The old lookup is cancelled and the display cleared before any checks, so even calls
        // that do no lookup (edit mode, setting off) remove the previous call's result.
        _licenseCts?.Cancel();
        _licenseCts = null;
        License = null;
        LicenseText = string.Empty;
        // Lookups need the service bundle, the license lookup setting, and a new entry.
        if (_services is null || !_settings.Online.LicenseLookup || IsEditMode) return;
        var call = Callsign;
        // Calls the client does not treat as lookup targets return here with the display already
        // blank.
        if (!LicenseLookupClient.IsLookupTarget(call)) return;

        // Stored in _licenseCts so the next call, Clear or Load can cancel this lookup.
        var cts = new CancellationTokenSource();
        _licenseCts = cts;
        var loc = LocalizationManager.Instance;
        try
        {
            // キャッシュ済みならすぐ返す。未取得の呼出符号だけ、タイピング途中の照会を避けるため少し待つ。
            if (!_services.LicenseClient.TryGetCached(call, out _))
            {
                // A keystroke inside the 800 ms wait cancels this token, and the
                // OperationCanceledException is swallowed silently by the first catch.
                await Task.Delay(800, cts.Token);
            }
            LicenseText = loc["License_Searching"];
            var info = await _services.LicenseClient.LookupAsync(call, cts.Token);
            // The reply is dropped if this lookup was cancelled or the callsign has since changed;
            // the comparison ignores case.
            if (cts.IsCancellationRequested || !string.Equals(call, Callsign, StringComparison.OrdinalIgnoreCase)) return;
            License = info;
            // License is already set to null here, so the use-license-QTH command stays disabled.
            if (info is null)
            {
                LicenseText = loc["License_NotFound"];
                return;
            }
            LicenseText = loc.Format("License_Info", info.Location, info.ValidTerms);
            // 入力済みの QTH は保護する。空欄のときだけ自動補完する。
            if (_settings.Online.LicenseAutoFillQth && string.IsNullOrWhiteSpace(Qth) && info.Location.Length > 0)
            {
                Qth = info.Location;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or IOException or InvalidOperationException or OperationCanceledException)
        {
            // Failures are shown only for the current lookup; an OperationCanceledException not
            // caused by this token, such as a timeout in the client, is reported as "timeout".
            if (!cts.IsCancellationRequested) LicenseText = loc.Format("License_Failed", ex is OperationCanceledException ? "timeout" : ex.Message);
        }
    }

    public string CallbookText
    {
        get => _callbookText;
        private set => SetProperty(ref _callbookText, value);
    }

    /// <summary>コールブックを照会し、空欄だけ補完する。遅れて完了した結果は表示中のコールと一致するときだけ使う。</summary>
    private async void LookupCallbook()
    {
        // Same cancel-and-clear pattern as LookupLicense; it runs first so edit mode or a disabled
        // provider still clears the old text.
        _callbookCts?.Cancel();
        _callbookCts = null;
        CallbookText = string.Empty;
        if (_services is null || IsEditMode) return;
        var cb = _settings.Callbook;
        // Needs a configured provider and automatic lookup both switched on.
        if (cb.Provider == CallbookProvider.None || !cb.AutoLookup) return;
        var call = Callsign.Trim().ToUpperInvariant();
        var lookup = CallsignHelper.GetBaseCallsign(call);
        // Checks use the base callsign (at least three characters, valid, and Japanese calls only
        // when IncludeJapan is set), but the lookup itself uses the full call.
        if (lookup.Length < 3 || !CallsignHelper.IsValid(lookup) || (!cb.IncludeJapan && CallsignHelper.IsJapanese(lookup))) return;

        var cts = new CancellationTokenSource();
        _callbookCts = cts;
        var loc = LocalizationManager.Instance;
        try
        {
            // Uncached calls wait 900 ms; a new keystroke cancels the token and ends the lookup
            // silently.
            if (!_services.IsCallbookCached(call)) await Task.Delay(900, cts.Token);
            CallbookText = loc["Callbook_Searching"];
            var info = await _services.LookupCallbookAsync(call, cts.Token);
            // Compared with the trimmed current callsign, ignoring case; a reply for an older call
            // is dropped.
            if (cts.IsCancellationRequested || !string.Equals(call, Callsign.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            if (info is null)
            {
                CallbookText = loc["Callbook_NotFound"];
                return;
            }
            // Only the non-blank parts among name, QTH, state, country and grid are shown,
            // separated by " / ".
            CallbookText = string.Join(" / ", new[] { info.Name, info.Qth, info.State, info.Country, info.Grid }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // 利用者の入力を勝手に上書きしないよう、空欄のときだけ補完する。
            _suppressLookup = true;
            try
            {
                if (string.IsNullOrWhiteSpace(Name) && info.Name.Length > 0) Name = info.Name;
                if (string.IsNullOrWhiteSpace(Qth))
                {
                    // Example: QTH "Springfield" and state "IL" give "Springfield, IL"; when both
                    // are blank QTH stays empty.
                    var q = string.Join(", ", new[] { info.Qth, info.State }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (q.Length > 0) Qth = q;
                }
                // A grid shorter than four characters is ignored.
                if (string.IsNullOrWhiteSpace(GridLocator) && info.Grid.Length >= 4) { GridLocator = info.Grid; }
            }
            finally { _suppressLookup = false; }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex) when (ex is HttpRequestException or CallbookException or System.Xml.XmlException or IOException or OperationCanceledException)
        {
            // Same reporting rule as the license lookup: nothing for a cancelled lookup, "timeout"
            // for cancellation from elsewhere, the exception message otherwise.
            if (!cts.IsCancellationRequested) CallbookText = loc.Format("Callbook_Failed", ex is OperationCanceledException ? "timeout" : ex.Message);
        }
    }

    /// <summary>現在の入力内容を WATCH に登録する。登録後は入力欄をクリアする。</summary>
    public void SaveWatch()
    {
        // Runs before the log is fetched or any field is read.
        PendingEdits.Commit();
        var db = _database();
        // A base callsign under three characters saves nothing and shows no message.
        if (db is null || CallsignHelper.GetBaseCallsign(Callsign).Length < 3) return;
        var loc = LocalizationManager.Instance;
        // Only when both fields are blank is the current time used; if just one is blank, the
        // parse below fails and the current UTC time is used instead.
        if (string.IsNullOrWhiteSpace(DateText) && string.IsNullOrWhiteSpace(TimeText)) SetNow();
        // Fallback used whenever date or time does not parse; a parsed date and time are converted
        // from display time to UTC.
        var utc = DateTime.UtcNow;
        if (HamlogCsvFormat.TryParseDate(DateText, out var date)
            && HamlogCsvFormat.TryParseTime(TimeText, out var time, out _))
        {
            utc = TimeDisplay.ToUtc(date + time);
        }
        var watch = new WatchEntry
        {
            Callsign = Callsign, Utc = utc,
            Mode = Mode, Rst = RstReceived.Trim(), Name = Name.Trim(), Qth = Qth.Trim(), Code = Code,
            GridLocator = GridLocator,
            Remarks = string.Join(" ", new[] { Remarks1.Trim(), Remarks2.Trim() }.Where(r => r.Length > 0))
        };
        if (BandPlan.TryParseHamlogFrequency(FrequencyText, out var mhz, out var watchBand))
        {
            watch.FrequencyMHz = mhz; watch.Band = watchBand?.Name ?? string.Empty;
        }
        // The configured capacity is passed along with the entry; what happens at the limit is
        // decided by the watch list.
        db.Watches.Add(watch, _settings.Watch.Capacity);
        WatchSaved?.Invoke(this, watch);
        // Listeners get the entry before the form is cleared.
        Clear();
        // Set after Clear, which empties Message.
        Message = loc.Format("Watch_Saved", watch.Callsign);
    }

    /// <summary>WATCH の行を入力欄へ取り込む。</summary>
    public void FillFromWatch(WatchEntry w)
    {
        // Fill clears the form first and then copies the watch data in as a new entry.
        Fill(w.ToQso());
        // 入力開始日時を現在にする。
        if (AutoTime) SetNow();
        // Fill never copies QTH or code, so they are taken from the watch entry here; suppression
        // keeps the Code setter from writing the area name over the QTH just set.
        _suppressLookup = true;
        try
        {
            if (!string.IsNullOrEmpty(w.Qth)) Qth = w.Qth;
            if (!string.IsNullOrEmpty(w.Code)) Code = w.Code;
        }
        finally { _suppressLookup = false; }
        // Set last, after Fill's Clear has emptied Message.
        Message = LocalizationManager.Instance.Format("Watch_Filled", w.Callsign);
    }

    /// <summary>
    /// Runs at the start of every duplicate check, so DX status follows callsign, band and mode
    /// changes.
    /// </summary>
    private void EvaluateDx()
    {
        var index = _services?.WorkedIndex;
        // Calls shorter than three characters get no evaluation and the status display hides.
        if (Callsign.Length < 3) { Dx = null; return; }
        // When there is no worked index, or it returns null, the status falls back to Unknown with
        // only the CTY lookup and WPX prefix filled in.
        Dx = index?.Evaluate(Callsign, BandText, Mode)
             ?? new DxEvaluation(HamlogEx.Core.Dx.DxStatus.Unknown, _services?.Cty?.Lookup(Callsign), WpxPrefix.Get(Callsign), false, false, false, 0);
    }

    /// <summary>QSL 発送方法。J=Bureau / D=Direct / E=eQSL / L=LoTW / M・N=その他。先頭 1 文字だけを保持する。</summary>
    public string QslVia
    {
        get => _qslVia;
        // Empty input becomes a single space; otherwise only the first character is kept,
        // uppercased, so "direct" is stored as "D".
        set => SetProperty(ref _qslVia, string.IsNullOrEmpty(value) ? " " : value[..1].ToUpperInvariant());
    }

    /// <summary>QSL 発送済みか。</summary>
    public bool QslSent
    {
        get => _qslSent;
        set => SetProperty(ref _qslSent, value);
    }

    /// <summary>QSL 受領済みか。</summary>
    public bool QslReceived
    {
        get => _qslReceived;
        set => SetProperty(ref _qslReceived, value);
    }
    /// <summary>送信 Q の記号。</summary>
    public string QslSentMark
    {
        get => _qslSentMark;
        set => SetProperty(ref _qslSentMark, NormalizeMark(value));
    }
    /// <summary>受信 Q の記号。</summary>
    public string QslReceivedMark
    {
        get => _qslReceivedMark;
        set => SetProperty(ref _qslReceivedMark, NormalizeMark(value));
    }

    /// <summary>
    /// Keeps at most one character of a QSL mark. Example: " ab" becomes "a", and "*x" or blank
    /// becomes empty.
    /// </summary>
    private static string NormalizeMark(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length is 0) return string.Empty;
        // A leading '*' gives empty, the same as no mark at all.
        return trimmed[0] is '*' ? string.Empty : trimmed[..1];
    }

    /// <summary>
    /// An empty mark becomes '\0', the value BuildQso also uses when no card was sent or received.
    /// </summary>
    private static char MarkChar(string mark) => mark.Length > 0 ? mark[0] : '\0';

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    /// <summary>QTH。</summary>
    public string Qth
    {
        get => _qth;
        // QTH is a position source and a map URL input, so each change recomputes the location.
        set { if (SetProperty(ref _qth, value ?? string.Empty)) UpdateLocation(); }
    }

    public string Remarks1
    {
        get => _remarks1;
        set => SetProperty(ref _remarks1, value ?? string.Empty);
    }

    public string Remarks2
    {
        get => _remarks2;
        set => SetProperty(ref _remarks2, value ?? string.Empty);
    }

    /// <summary>送信電力。空ならクリア時に設定の既定値を入れる。</summary>
    public string TxPower
    {
        get => _txPower;
        set => SetProperty(ref _txPower, value ?? string.Empty);
    }

    /// <summary>運用局コール。空ならクリア時に設定の自局コールを入れる。</summary>
    public string StationCallsign
    {
        get => _stationCallsign;
        set => SetProperty(ref _stationCallsign, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>POTA 参照番号。</summary>
    public string PotaRef
    {
        get => _potaRef;
        set => SetProperty(ref _potaRef, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>SOTA 参照番号。</summary>
    public string SotaRef
    {
        get => _sotaRef;
        set => SetProperty(ref _sotaRef, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>WWFF 参照番号。</summary>
    public string WwffRef
    {
        get => _wwffRef;
        set => SetProperty(ref _wwffRef, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>IOTA 参照番号。</summary>
    public string Iota
    {
        get => _iota;
        set => SetProperty(ref _iota, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>自局の運用場所の POTA 番号。</summary>
    public string MyPotaRef
    {
        get => _myPotaRef;
        set => SetProperty(ref _myPotaRef, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>コンテストモード中か（設定で有効かつ編集モードでない場合のみ）。</summary>
    public bool IsContestMode => _settings.Contest.Enabled && !IsEditMode;

    /// <summary>コンテスト送信交換。Clear/RefreshContest で既定値を設定し、手入力で上書きできる。</summary>
    public string ContestSent
    {
        get => _contestSent;
        // ContestSent is overwritten by Clear and RefreshContest, so a hand-typed exchange lasts
        // only until the next save or clear.
        set => SetProperty(ref _contestSent, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>コンテスト受信交換。シリアル部分を切り出して Qso.SerialReceived に入れる。</summary>
    public string ContestReceived
    {
        get => _contestReceived;
        set => SetProperty(ref _contestReceived, (value ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>入力中のコールがコンテスト期間内の同コンテスト重複か。</summary>
    public bool IsContestDuplicate
    {
        get => _isContestDuplicate;
        private set => SetProperty(ref _isContestDuplicate, value);
    }

    /// <summary>重複判定と DX 判定を再計算する。</summary>
    public void RefreshDuplicate() => CheckDuplicate();

    public void RefreshContest()
    {
        // Builds the sent exchange from the current next serial, replacing any manual text, and
        // empties it when contest mode is off in settings.
        ContestSent = _settings.Contest.Enabled ? ContestHelper.SentExchange(_settings.Contest, _settings.Contest.NextSerial) : string.Empty;
        OnPropertyChanged(nameof(IsContestMode));
        CheckDuplicate();
    }

    /// <summary>コールサイン入力時に日時を自動設定するか。変更は設定へ保存する。</summary>
    public bool AutoTime
    {
        get => _settings.AutoDateTimeOnCallsign;
        set
        {
            // Assigning the current value does nothing, so the settings file is not written again.
            if (_settings.AutoDateTimeOnCallsign == value) return;
            _settings.AutoDateTimeOnCallsign = value;
            OnPropertyChanged(nameof(AutoTime));
            // A failed save (IO or access error) is ignored; the new value still holds in memory
            // for this session.
            try { _services?.SaveSettings(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>設定が外部で変わったときに表示を更新する。</summary>
    public void RefreshSettings() => OnPropertyChanged(nameof(AutoTime));

    /// <summary>入力中コールが既存 QSO と重複か。</summary>
    public bool IsDuplicate
    {
        get => _isDuplicate;
        private set => SetProperty(ref _isDuplicate, value);
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    // --- 動作 -------------------------------------------------------------

    /// <summary>日付・時刻を現在にする。</summary>
    public void SetNow()
    {
        // Converted into the display time zone and formatted with the invariant culture, so the
        // texts always read as "yyyy/MM/dd" and "HH:mm" regardless of system locale.
        var now = TimeDisplay.ToDisplay(DateTime.UtcNow);
        DateText = now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        TimeText = now.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>入力欄をすべてクリアする（CD(CR)）。</summary>
    public void Clear()
    {
        // Cleared before the setters run, so they all act in new-entry mode.
        _editing = null;
        // Blanking the callsign here must not start lookups or history fills; CallsignChanged is
        // raised once at the end instead.
        _suppressLookup = true;
        try
        {
            // Mode and frequency are never reset, so the next entry keeps the current band and
            // mode.
            Callsign = string.Empty;
            DateText = string.Empty;
            TimeText = string.Empty;
            // The RST default is taken from the mode that stays set, and _autoRst records it so
            // ApplyModeRst can replace it later.
            _autoRst = EntryDefaults.RstFor(_settings, Mode);
            RstSent = _autoRst;
            RstReceived = _autoRst;
            Code = string.Empty;
            GridLocator = string.Empty;
            State = string.Empty;
            // When the QSL-via setting asks for the last entered value, the last logged via is
            // used unless it is blank or NUL; otherwise the configured default.
            QslVia = InitialQslVia();
            // Recorded so OnCallsignChanged can tell this default apart from a value chosen by
            // hand.
            _autoQslVia = QslVia;
            QslSent = false;
            QslReceived = false;
            QslSentMark = string.Empty;
            QslReceivedMark = string.Empty;
            Name = string.Empty;
            Qth = string.Empty;
            Remarks1 = string.Empty;
            Remarks2 = string.Empty;
            // Power and station callsign are refilled from settings only when empty; a value
            // entered for the last QSO carries over.
            if (string.IsNullOrEmpty(TxPower)) TxPower = _settings.DefaultTxPower;
            // 運用局コールが空なら設定の自局コールを入れる
            if (string.IsNullOrEmpty(StationCallsign)) StationCallsign = _settings.MyCallsign;
        }
        finally { _suppressLookup = false; }
        // These are set outside the suppression block; the reference setters ignore the
        // suppression flag anyway.
        IsDuplicate = false;
        IsContestDuplicate = false;
        PotaRef = string.Empty;
        SotaRef = string.Empty;
        WwffRef = string.Empty;
        Iota = string.Empty;
        // MyPotaRef は運用場所の値なのでクリアしない。
        ContestReceived = string.Empty;
        // Picks up the next serial, which Save has already advanced after a contest insert.
        ContestSent = _settings.Contest.Enabled ? ContestHelper.SentExchange(_settings.Contest, _settings.Contest.NextSerial) : string.Empty;
        OnPropertyChanged(nameof(IsContestMode));
        Dx = null;
        _areaCode = null;
        Message = string.Empty;
        // Pending lookups are cancelled so a late reply for the old callsign cannot fill the
        // cleared form.
        _licenseCts?.Cancel();
        License = null;
        LicenseText = string.Empty;
        _callbookCts?.Cancel();
        CallbookText = string.Empty;
        UpdateLocation();
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(TimeZoneLabel));
        // Raised by hand with an empty string, because the suppressed Callsign setter did not
        // raise it.
        CallsignChanged?.Invoke(this, string.Empty);
    }

    /// <summary>既存 QSO を編集モードで読み込む。</summary>
    public void Load(Qso qso)
    {
        // Everything below is a stored value; suppression stops lookups, RST defaults and
        // area-name QTH filling from changing it.
        _suppressLookup = true;
        try
        {
            // Set first so IsEditMode is already true while the fields are assigned; this stops
            // time stamping and RST defaults.
            _editing = qso;
            Callsign = qso.Callsign;
            DateText = TimeDisplay.ToDisplay(qso.StartUtc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            TimeText = TimeDisplay.ToDisplay(qso.StartUtc).ToString("HH:mm", CultureInfo.InvariantCulture);
            RstSent = qso.RstSent;
            RstReceived = qso.RstReceived;
            // Converted to the display form; the snapshot is taken after this so the comparison in
            // BuildQso uses the same text format.
            FrequencyText = BandPlan.ToHamlogFrequency(qso.FrequencyMHz, qso.Band);
            // 読み込み時の値を覚えておき、変更がなければ保存時に元の値を使う。
            _loadedDateText = DateText;
            _loadedTimeText = TimeText;
            _loadedFrequencyText = FrequencyText;
            // Mode is set after the frequency snapshot; the duplicate check it would run is
            // repeated at the end in any case.
            Mode = qso.Mode;
            Code = qso.Code;
            GridLocator = qso.GridLocator;
            State = qso.State;
            QslVia = qso.Qsl.Via.ToString();
            QslSent = qso.Qsl.Sent;
            QslReceived = qso.Qsl.Received;
            // A mark is shown only for a card flagged as sent; otherwise the field stays empty.
            QslSentMark = qso.Qsl.Sent ? qso.Qsl.SentChar.ToString() : string.Empty;
            QslReceivedMark = qso.Qsl.Received ? qso.Qsl.ReceivedChar.ToString() : string.Empty;
            Name = qso.Name;
            Qth = qso.Qth;
            Remarks1 = qso.Remarks1;
            Remarks2 = qso.Remarks2;
            TxPower = qso.TxPower;
            StationCallsign = qso.StationCallsign;
            PotaRef = qso.PotaRef;
            SotaRef = qso.SotaRef;
            WwffRef = qso.WwffRef;
            Iota = qso.Iota;
            MyPotaRef = qso.MyPotaRef;
        }
        finally { _suppressLookup = false; }
        // 編集モードでは照会せず、前に入力したコールの免許・コールブックの情報を取り消して消すだけ
        LookupLicense();
        // Both lookups return early in edit mode after cancelling and clearing, so this only
        // removes results left from the previous call.
        LookupCallbook();
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(TimeZoneLabel));
        // Run after the suppressed block so the duplicate check excludes this QSO's own Id and
        // sees the final band and mode.
        CheckDuplicate();
        UpdateLocation();
        SaveWatchCommand.RaiseCanExecuteChanged();
    }

    /// <summary>QSO の内容を新規入力として入力欄へ転記する。</summary>
    public void Fill(Qso qso)
    {
        // Leaves edit mode and applies defaults; Fill then only copies the fields it sets.
        Clear();
        // Because the form was just cleared, the Callsign setter still stamps the current time
        // when AutoTime is on; the DateText and TimeText lines right after it replace that with
        // the QSO's time.
        _suppressLookup = true;
        try
        {
            Callsign = qso.Callsign;
            DateText = TimeDisplay.ToDisplay(qso.StartUtc).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            TimeText = TimeDisplay.ToDisplay(qso.StartUtc).ToString("HH:mm", CultureInfo.InvariantCulture);
            RstSent = qso.RstSent;
            RstReceived = qso.RstReceived;
            // Written as plain MHz with up to six decimals; when the QSO has no frequency the
            // current frequency text stays.
            if (qso.FrequencyMHz is { } mhz) FrequencyText = mhz.ToString("0.######", CultureInfo.InvariantCulture);
            Mode = qso.Mode;
            GridLocator = qso.GridLocator;
            // Blank values in the source QSO do not overwrite the defaults Clear just put in.
            if (!string.IsNullOrEmpty(qso.Name)) Name = qso.Name;
            if (!string.IsNullOrEmpty(qso.TxPower)) TxPower = qso.TxPower;
            if (!string.IsNullOrEmpty(qso.Remarks1)) Remarks1 = qso.Remarks1;
            if (!string.IsNullOrEmpty(qso.Remarks2)) Remarks2 = qso.Remarks2;
        }
        finally { _suppressLookup = false; }
        // Runs the lookups, duplicate check and history fill once, now that all fields are set.
        OnCallsignChanged();
    }

    /// <summary>デジタルモードのソフトから受け取った周波数・モードを反映する（編集モードでは変更しない）。</summary>
    public void ApplyDigitalStatus(decimal dialMHz, string? mode)
    {
        // Ignored in edit mode, when rig following is off, or for a frequency of zero or less; a
        // blank mode leaves Mode unchanged.
        if (IsEditMode || !_settings.FollowRig || dialMHz <= 0) return;
        FrequencyText = dialMHz.ToString("0.######", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(mode)) Mode = mode;
    }

    /// <summary>リグ連携で来た周波数・モードを入力欄へ反映する（編集モードでは変更しない）。</summary>
    public void ApplyRigState(RadioState state)
    {
        // Same guards as ApplyDigitalStatus; a frequency of zero leaves the field unchanged, but
        // the mode may still update.
        if (IsEditMode || !_settings.FollowRig) return;
        if (state.FrequencyHz > 0)
        {
            FrequencyText = state.FrequencyMHz.ToString("0.######", CultureInfo.InvariantCulture);
        }
        // A rig mode with no log equivalent gives null and is handled by the data-mode branch
        // below.
        var mode = state.Mode.ToLogMode();
        // デジタルモード運用中にリグが USB/LSB を返しても SSB へ戻さない。
        if (mode == "SSB" && ModeCategory.IsDigital(Mode)
            && state.Mode is RadioMode.USB or RadioMode.LSB)
        {
            return;
        }
        // Any mapped mode is applied as is, and the Mode setter then runs the duplicate check and
        // RST defaults.
        if (mode is not null) Mode = mode;
        else if (state.Mode.IsData() && !RadioModeExtensions.FromLogMode(Mode, state.FrequencyHz).IsData())
        {
            // A data rig mode with no log mapping becomes FT8, unless the current Mode already
            // counts as data at this frequency.
            Mode = "FT8";
        }
    }

    /// <summary>現在の入力内容から QSO を作る（入力検証付き）。</summary>
    public Qso? BuildQso()
    {
        // Each failed check sets Message and returns null; Save shows that message and stores
        // nothing.
        var loc = LocalizationManager.Instance;
        // The rule is at least three characters in the base callsign.
        if (CallsignHelper.GetBaseCallsign(Callsign).Length < 3)
        {
            Message = loc["Entry_InvalidCall"];
            return null;
        }
        // As in SaveWatch, only a fully blank date and time gets the current time; a half-filled
        // pair fails the parse below.
        if (string.IsNullOrWhiteSpace(DateText) && string.IsNullOrWhiteSpace(TimeText)) SetNow();
        if (!HamlogCsvFormat.TryParseDate(DateText, out var date))
        {
            Message = loc["Entry_InvalidDate"];
            return null;
        }
        if (!HamlogCsvFormat.TryParseTime(TimeText, out var time, out _))
        {
            Message = loc["Entry_InvalidTime"];
            return null;
        }

        // A copy, so the loaded QSO stays unchanged until Save copies the result back.
        var qso = _editing?.Clone() ?? new Qso();
        qso.Callsign = Callsign;
        // Edited date and time texts that still match the loaded display strings mean the user did
        // not change them.
        var unchangedLocalTime = _editing is not null
            && DateText == _loadedDateText
            && TimeText == _loadedTimeText;
        // Keeping the original UTC value avoids losing seconds, because the display text holds
        // only hours and minutes.
        qso.StartUtc = unchangedLocalTime ? _editing!.StartUtc : TimeDisplay.ToUtc(date + time);
        qso.RstSent = RstSent.Trim();
        qso.RstReceived = RstReceived.Trim();
        // 周波数欄が変わったときだけ周波数とバンドを解析し直す。
        if (_editing is null || FrequencyText != _loadedFrequencyText)
        {
            // Reset before parsing, so a blank frequency saves no band and no frequency rather
            // than keeping the old values.
            qso.Band = string.Empty;
            qso.FrequencyMHz = null;
            if (BandPlan.TryParseHamlogFrequency(FrequencyText, out var mhz, out var band))
            {
                qso.Band = band?.Name ?? string.Empty;
                qso.FrequencyMHz = mhz;
            }
            else if (!string.IsNullOrWhiteSpace(FrequencyText))
            {
                // Reached only for non-blank text that does not parse; blank text is allowed.
                Message = loc["Entry_InvalidFreq"];
                return null;
            }
        }
        qso.Mode = Mode;
        qso.Code = Code;
        qso.GridLocator = GridLocator;
        qso.State = State;
        // Repeats the one-character rule of the QslVia setter.
        var via = string.IsNullOrEmpty(QslVia) ? " " : QslVia[..1];
        // Dates are kept when already set; newly flagged cards get the current UTC date, and
        // unflagged cards lose both date and mark.
        qso.Qsl = qso.Qsl with
        {
            Via = via[0],
            Sent = QslSent,
            Received = QslReceived,
            SentMark = QslSent ? MarkChar(QslSentMark) : '\0',
            ReceivedMark = QslReceived ? MarkChar(QslReceivedMark) : '\0',
            SentDate = QslSent ? qso.Qsl.SentDate ?? DateTime.UtcNow.Date : null,
            ReceivedDate = QslReceived ? qso.Qsl.ReceivedDate ?? DateTime.UtcNow.Date : null
        };
        qso.Name = Name.Trim();
        qso.Qth = Qth.Trim();
        qso.Remarks1 = Remarks1.Trim();
        qso.Remarks2 = Remarks2.Trim();
        qso.TxPower = TxPower.Trim();
        qso.StationCallsign = StationCallsign;
        qso.PotaRef = PotaRef;
        qso.SotaRef = SotaRef;
        qso.WwffRef = WwffRef;
        qso.Iota = Iota;
        qso.MyPotaRef = MyPotaRef;
        // Contest fields are written only for new entries with contest mode on; edited QSOs keep
        // what the clone already holds.
        if (IsContestMode)
        {
            var s = _settings.Contest;
            qso.ContestId = s.ContestId;
            // The serial used is the current NextSerial; Save increments it only after a
            // successful insert.
            qso.SerialSent = s.UseSerial ? ContestHelper.FormatSerial(s.NextSerial) : string.Empty;
            qso.ExchangeSent = ContestSent;
            qso.ExchangeReceived = ContestReceived;
            // The serial is cut out of the received exchange text only when the contest uses
            // serials.
            qso.SerialReceived = s.UseSerial ? ContestHelper.SerialOf(ContestReceived) : string.Empty;
        }
        return qso;
    }

    /// <summary>
    /// Setting the same value does nothing. Clearing the flag re-runs the duplicate check, because
    /// CheckDuplicate reports no duplicate while busy.
    /// </summary>
    public bool IsLogBusy { get => _isLogBusy; set { if (_isLogBusy == value) return; _isLogBusy = value; SaveCommand.RaiseCanExecuteChanged(); if (!value) CheckDuplicate(); } }

    /// <summary>入力内容で新規登録するか、編集中の QSO を更新する。</summary>
    public void Save()
    {
        // Runs before the log is fetched or any field is read.
        PendingEdits.Commit();
        var db = _database();
        if (db is null) return;
        // Shows a message instead of saving while a log operation runs.
        if (IsLogBusy) { Message = LocalizationManager.Instance["Entry_Busy"]; return; }

        // BuildQso has already set Message when it returns null.
        var qso = BuildQso();
        if (qso is null) return;
        // The third argument tells the enricher whether an existing QSO is being updated.
        if (_settings.Dx.AutoFillDxInfo) QsoEnricher.Enrich(qso, _services?.Cty, _editing is not null);

        if (_editing is not null)
        {
            // The clone holds the edited values; after the database update they are copied into
            // the original instance.
            db.Qsos.Update(qso);
            // Listeners that hold the loaded instance see the change; the form stays in edit mode
            // with the same values.
            _editing.CopyFrom(qso);
            Message = LocalizationManager.Instance["Entry_Updated"];
            Saved?.Invoke(this, _editing);
        }
        else
        {
            // Insert, worked index, remembered via and event all happen before the serial is
            // advanced or the form cleared.
            db.Qsos.Insert(qso);
            _services?.AddWorked(qso);
            // Stored for the next clear when the QSL-via default is set to the last entered value.
            RememberQslVia(qso.Qsl.Via);
            Inserted?.Invoke(this, qso);
            // コンテストモードではシリアル番号を進めて設定を保存する。
            if (IsContestMode && _settings.Contest.UseSerial)
            {
                // Example: with NextSerial 5 this QSO was logged with serial 5; the counter
                // becomes 6, and Clear below builds the next sent exchange from 6.
                _settings.Contest.NextSerial++;
                try { _services?.SaveSettings(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Saved is raised while the form still shows the new QSO.
            Saved?.Invoke(this, qso);
            // Built before Clear, which would otherwise blank the callsign used in the text and
            // the message itself.
            var message = LocalizationManager.Instance.Format("Entry_Saved", qso.Callsign);
            Clear();
            Message = message;
        }
    }

    // --- 内部処理 ----------------------------------------------------

    private void OnCallsignChanged()
    {
        // Listeners and checks run before the history fill below, so they see the callsign with
        // the old Name, QTH and other fields still in place.
        CallsignChanged?.Invoke(this, Callsign);
        OnPropertyChanged(nameof(IsDxStation));
        SaveWatchCommand.RaiseCanExecuteChanged();
        CheckDuplicate();
        // Both lookups start here and run on their own after their delay; they do not hold up the
        // history fill.
        LookupLicense();
        LookupCallbook();
        // The SameStation setting takes the QSL via from the last QSO with this station.
        var useLastViaDefault = _settings.QslViaDefault == QslViaDefaultMode.SameStation;
        // Edit mode never pulls history, and with both history fill and SameStation off there is
        // nothing to do.
        if (IsEditMode || (!_settings.AutoFillFromHistory && !useLastViaDefault)) return;
        var db = _database();
        if (db is null) return;
        // Only the latest past QSO is read, and calls shorter than three characters do not search
        // at all.
        var hist = Callsign.Length < 3 ? null : db.Qsos.FindHistory(Callsign, 1).FirstOrDefault();
        // QSL 発送方法は自動で入れた値のままのときだけ過去交信の値に置き換える(手入力した値は上書きしない)。
        if (useLastViaDefault && QslVia == _autoQslVia)
        {
            // No history, or a history via that is blank or NUL, gives the usual default from
            // InitialQslVia.
            QslVia = hist is { Qsl.Via: var v and not (' ' or '\0') } ? v.ToString() : InitialQslVia();
            _autoQslVia = QslVia;
        }
        // The via step above needs no history record, but filling Name, QTH, Code and grid does,
        // and also needs the history fill setting.
        if (hist is null || !_settings.AutoFillFromHistory) return;
        // Suppression keeps the Code setter from putting the area name into a QTH that the history
        // left blank.
        _suppressLookup = true;
        try
        {
            if (string.IsNullOrWhiteSpace(Name)) Name = hist.Name;
            if (string.IsNullOrWhiteSpace(Qth)) Qth = hist.Qth;
            if (string.IsNullOrWhiteSpace(Code)) Code = hist.Code;
            if (string.IsNullOrWhiteSpace(GridLocator)) GridLocator = hist.GridLocator;
        }
        finally { _suppressLookup = false; }
    }

    /// <summary>
    /// Called from band, mode, callsign, contest and busy-state changes.
    /// </summary>
    private void CheckDuplicate()
    {
        // The DX evaluation runs even when the duplicate check below is skipped.
        EvaluateDx();
        var db = _database();
        // Without a log, while busy, or with a call under three characters, an unknown band or an
        // empty mode, both duplicate flags are cleared.
        if (db is null || IsLogBusy || Callsign.Length < 3 || BandText.Length == 0 || Mode.Length == 0)
        { IsDuplicate = false; IsContestDuplicate = false; return; }
        // The id of the QSO being edited is passed so it does not count as its own duplicate; 0 is
        // passed for new entries.
        IsDuplicate = db.Qsos.IsDuplicate(Callsign, BandText, Mode, _editing?.Id ?? 0);

        // コンテストモードのときだけ同コンテスト内の重複を判定する。
        var s = _settings.Contest;
        // Mode is passed only when the contest counts duplicates per mode; null checks the band
        // alone, within the contest's start and end times.
        IsContestDuplicate = IsContestMode && s.ContestId.Length > 0
            && db.Qsos.IsContestDuplicate(Callsign, s.ContestId, BandText,
                s.DupeByMode ? Mode : null, s.StartUtc, s.EndUtc);
    }

    // --- 選択肢 -----------------------------------------------------------

    public static IReadOnlyList<string> ModeOptions { get; } = new[]
    {
        "SSB", "CW", "FM", "AM", "RTTY", "FT8", "FT4", "DV", "C4FM", "PSK31", "SSTV", "JT65", "Q65", "ATV", "DATA"
    };

    /// <summary>
    /// The single-character codes listed on the QslVia property.
    /// </summary>
    public static IReadOnlyList<string> QslViaOptions { get; } = new[] { "J", "D", "E", "L", "M", "N" };
}
