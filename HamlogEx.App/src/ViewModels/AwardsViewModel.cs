/*
 * Drives the awards progress window. Each filter property setter calls Refresh when its value
 * actually changes. Refresh builds AwardOptions, runs AwardEngine.Compute over all QSOs of the log
 * in ascending order, and publishes the bands, mode columns, filtered entities and summary texts.
 * Band, mode, date, station and deletion conditions go into the engine, while the status filter is
 * applied afterwards to the returned entities. The constructor calls Refresh once, so the window
 * opens showing results.
 */
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Awards;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// アワードの進捗画面。選んだアワードを設定の QSL 確認方法で数え、エンティティごとの状況と
/// バンド別・モード別の印（W 交信済み / C 確認）を出す。条件を変えるたびに数え直す。
/// </summary>
public sealed class AwardsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;
    private AwardOption _award;
    private LocalizedOption<AwardFilter> _filter;
    private LocalizedOption<AwardSatelliteFilter> _satellite;
    private string _band = string.Empty;
    private string _mode = string.Empty;
    private string _modeCategory = string.Empty;
    private string _stationCallsign = string.Empty;
    private DateTime? _fromDate;
    private DateTime? _toDate;
    private bool _excludeDeleted;
    private bool _byMode;
    private IReadOnlyList<AwardEntityResult> _entities = [];
    private IReadOnlyList<string> _bands = [];
    private IReadOnlyList<string> _modeColumns = [];
    private string _summary = string.Empty;
    private string _bandSummary = string.Empty;

    public AwardsViewModel(AppServices services, LogDatabase db)
    {
        _services = services;
        _db = db;
        // Only one award is offered, a DXCC option built on services.Cty.
        Awards = [new AwardOption(new DxccAward(services.Cty))];
        _award = Awards[0];
        // Each value gets the resource key "AwardFilter_" plus its name, such as
        // AwardFilter_Confirmed. The default is All, the first enum value.
        Filters = [.. Enum.GetValues<AwardFilter>().Select(f => new LocalizedOption<AwardFilter>(f, "AwardFilter_" + f))];
        _filter = Filters[0];
        Satellites = [.. Enum.GetValues<AwardSatelliteFilter>().Select(f => new LocalizedOption<AwardSatelliteFilter>(f, "AwardSatellite_" + f))];
        _satellite = Satellites[0];
        RefreshCommand = new RelayCommand(Refresh);
        // Refresh reads Filter and Satellite, so it must run after both are assigned; calling it
        // earlier would dereference a null option.
        Refresh();
    }

    public IReadOnlyList<AwardOption> Awards { get; }

    public IReadOnlyList<LocalizedOption<AwardFilter>> Filters { get; }

    public IReadOnlyList<LocalizedOption<AwardSatelliteFilter>> Satellites { get; }

    /// <summary>バンドの選択肢（空は全バンド）。</summary>
    public static IReadOnlyList<string> BandOptions { get; } = ["", .. BandPlan.BandNames];

    /// <summary>モード区分の選択肢（空は全区分）。</summary>
    public static IReadOnlyList<string> ModeCategories { get; } = ["", "CW", "PHONE", "DIGI"];

    /// <summary>
    /// A null selection is ignored, so a combo box clearing its selection keeps the current award
    /// and does not trigger a recount.
    /// </summary>
    public AwardOption Award { get => _award; set { if (value is not null && SetProperty(ref _award, value)) Refresh(); } }

    public LocalizedOption<AwardFilter> Filter { get => _filter; set { if (value is not null && SetProperty(ref _filter, value)) Refresh(); } }

    public LocalizedOption<AwardSatelliteFilter> Satellite { get => _satellite; set { if (value is not null && SetProperty(ref _satellite, value)) Refresh(); } }

    /// <summary>
    /// Null text is stored as empty, which stands for all bands, matching the blank first entry of
    /// BandOptions.
    /// </summary>
    public string Band { get => _band; set { if (SetProperty(ref _band, value ?? string.Empty)) Refresh(); } }

    /// <summary>モード（"SSB|CW" のように複数可）。</summary>
    public string Mode { get => _mode; set { if (SetProperty(ref _mode, value ?? string.Empty)) Refresh(); } }

    public string ModeCategory { get => _modeCategory; set { if (SetProperty(ref _modeCategory, value ?? string.Empty)) Refresh(); } }

    /// <summary>運用したコールサイン（空はすべて）。</summary>
    public string StationCallsign { get => _stationCallsign; set { if (SetProperty(ref _stationCallsign, value ?? string.Empty)) Refresh(); } }

    /// <summary>期間の初日（表示の時間帯）。</summary>
    public DateTime? FromDate { get => _fromDate; set { if (SetProperty(ref _fromDate, value)) Refresh(); } }

    /// <summary>期間の最終日（この日を含む）。</summary>
    public DateTime? ToDate { get => _toDate; set { if (SetProperty(ref _toDate, value)) Refresh(); } }

    public bool ExcludeDeleted { get => _excludeDeleted; set { if (SetProperty(ref _excludeDeleted, value)) Refresh(); } }

    /// <summary>true ならモードを区分（CW/PHONE/DIGI）でなくモード名ごとに分ける。</summary>
    public bool ByMode { get => _byMode; set { if (SetProperty(ref _byMode, value)) Refresh(); } }

    /// <summary>表示するエンティティ。</summary>
    public IReadOnlyList<AwardEntityResult> Entities { get => _entities; private set => SetProperty(ref _entities, value); }

    /// <summary>ログに現れたバンド（列の並び）。</summary>
    public IReadOnlyList<string> Bands { get => _bands; private set => SetProperty(ref _bands, value); }

    /// <summary>モードの列。</summary>
    public IReadOnlyList<string> ModeColumns { get => _modeColumns; private set => SetProperty(ref _modeColumns, value); }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    /// <summary>バンドごとの交信済み / 確認の数。</summary>
    public string BandSummary { get => _bandSummary; private set => SetProperty(ref _bandSummary, value); }

    public RelayCommand RefreshCommand { get; }

    /// <summary>今の条件で数え直す。</summary>
    public void Refresh()
    {
        var options = new AwardOptions
        {
            Band = Band,
            Mode = Mode.Trim(),
            ModeCategory = ModeCategory,
            Satellite = Satellite.Value,
            FromUtc = FromDate is { } from ? TimeDisplay.ToUtc(from.Date) : null,
            ToUtc = ToDate is { } to ? TimeDisplay.ToUtc(to.Date.AddDays(1)) : null,
            StationCallsign = StationCallsign.Trim(),
            ExcludeDeleted = ExcludeDeleted,
            ModeGrouping = ByMode ? AwardModeGrouping.Mode : AwardModeGrouping.Category,
        };
        var filter = Filter.Value;
        // The flag is true only for All and Unworked, the two views in which entities that were
        // not worked pass the filter below.
        var result = AwardEngine.Compute(Award.Award, _db.Qsos.Query(new QsoFilter { Descending = false }),
            _services.Settings.Dx.Confirmation, filter is AwardFilter.All or AwardFilter.Unworked, options);
        Bands = result.Bands;
        ModeColumns = result.ModeColumns;
        // Status filtering runs on the computed entities. For example, WorkedNotConfirmed keeps
        // entities that are worked but have Confirmed false.
        Entities = [.. result.Entities.Where(e => filter switch
        {
            AwardFilter.Worked => e.Worked,
            AwardFilter.Confirmed => e.Confirmed,
            AwardFilter.WorkedNotConfirmed => e.Worked && !e.Confirmed,
            AwardFilter.Unworked => !e.Worked,
            _ => true,
        })];
        // When the engine reports no Total, the count of entities it returned is used instead.
        Summary = LocalizationManager.Instance.Format("Award_SummaryWithTotal",
            result.Worked, result.Confirmed, result.Total ?? result.Entities.Count);
        // Each band appears as "band worked/confirmed", with two spaces between bands, for example
        // "20m 120/85  40m 90/60".
        BandSummary = string.Join("  ", result.BandTotals.Select(t => $"{t.Band} {t.Worked}/{t.Confirmed}"));
    }
}
