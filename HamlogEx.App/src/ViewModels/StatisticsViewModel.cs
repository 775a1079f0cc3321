/*
 * Builds the statistics screen from the log database. The constructor works out the fixed totals,
 * a band-by-mode cross table and per-code rows once, then runs the area tally and the first chart.
 * The area rows are recomputed from a fresh database query whenever the mode field changes or the
 * refresh command runs. The chart reuses a QSO list cached on first use. Printing and Excel export
 * need the optional services object; without it their commands are disabled and the methods return
 * at once. The export writes the same area rows, band/mode table and code rows that the screen
 * shows.
 */
using System.Data;
using System.IO;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Stats;

namespace HamlogEx.App.ViewModels;

/// <summary>統計画面。</summary>
public sealed class StatisticsViewModel : ObservableObject
{
    private readonly LogDatabase _db;
    private readonly AppServices? _services;
    private LocalizedOption<ChartKind> _chartKind;
    private List<Qso>? _allQsos;
    private AreaStatisticsResult? _area;
    private string _areaModes = string.Empty;
    private string _areaSummary = string.Empty;
    private IReadOnlyList<AreaRow> _areaRows = Array.Empty<AreaRow>();

    public StatisticsViewModel(LogDatabase database, AppServices? services = null)
    {
        _db = database;
        _services = services;
        // This command has no can-execute check, so refreshing is always allowed, even without
        // services.
        RefreshAreaCommand = new RelayCommand(ComputeAreas);
        PrintAreaCommand = new RelayCommand(
            PrintAreas, () => _services is not null);
        ExportExcelCommand = new RelayCommand(
            ExportExcel, () => _services is not null);
        // These totals, the band/mode table and the code rows are computed only here and have no
        // setters, so they reflect the log as it was when the screen opened.
        TotalQsos = database.Qsos.Count();
        Stations = database.Qsos.CountDistinctStations();
        BandModeTable = BuildBandModeTable(database.Qsos.GetBandModeCounts());
        var codes = database.Qsos.GetCodeSummary();
        // Each code's name comes from the area-code table, and a code missing from that table gets
        // an empty name.
        CodeRows = codes
            .Select(c => new CodeSummaryRow(
                c.Code,
                database.AreaCodes.Find(c.Code)?.Name ?? string.Empty,
                c.Total,
                c.Received))
            .ToList();
        CodesWorked = codes.Count;
        // A code counts as confirmed when its Received count is above zero; for example, codes
        // with Received 0, 2 and 1 give 3 worked and 2 confirmed.
        CodesConfirmed = codes.Count(c => c.Received > 0);

        ComputeAreas();
        ChartKinds = [.. Enum.GetValues<ChartKind>().Select(k => new LocalizedOption<ChartKind>(k, "Chart_" + k))];
        // ChartKinds must exist before the default is taken from it, and _chartKind must be set
        // before ComputeChart reads its Value, so these three steps have to stay in this order.
        _chartKind = ChartKinds[0];
        ComputeChart();
    }

    /// <summary>作図項目の選択肢。</summary>
    public IReadOnlyList<LocalizedOption<ChartKind>> ChartKinds { get; }

    /// <summary>現在の作図項目。変更するとグラフを集計し直す。</summary>
    public LocalizedOption<ChartKind> SelectedChart
    {
        get => _chartKind;
        // A null value is ignored so a chart kind is always selected, and the chart is rebuilt
        // only when the selection actually changes.
        set { if (value is not null && SetProperty(ref _chartKind, value)) ComputeChart(); }
    }

    private IReadOnlyList<ChartPoint> _chartPoints = Array.Empty<ChartPoint>();

    /// <summary>棒グラフの系列（localize 済みラベル）。</summary>
    public IReadOnlyList<ChartPoint> ChartPoints
    {
        get => _chartPoints;
        private set => SetProperty(ref _chartPoints, value);
    }

    private void ComputeChart()
    {
        // 統計画面を開いた時点のスナップショット。
        _allQsos ??= _db.Qsos.Query(new QsoFilter { Descending = false });

        ChartPoints = QsoCharts.Compute(
            _allQsos,
            _chartKind.Value,
            TimeDisplay.ToDisplay,
            null,
            LocalizationManager.Instance["Chart_Other"]);
    }

    /// <summary>エリア別集計を更新する。</summary>
    public RelayCommand RefreshAreaCommand { get; }

    /// <summary>エリア別集計を印刷する。</summary>
    public RelayCommand PrintAreaCommand { get; }

    /// <summary>Excel で書き出す。</summary>
    public RelayCommand ExportExcelCommand { get; }

    /// <summary>エリア別集計の対象モード欄（カンマまたは空白区切り）。</summary>
    public string AreaModes
    {
        get => _areaModes;
        // A null value is stored as empty, which means all modes, and every real change queries
        // the full log again.
        set { if (SetProperty(ref _areaModes, value ?? string.Empty)) ComputeAreas(); }
    }

    /// <summary>エリア別集計の表。</summary>
    public IReadOnlyList<AreaRow> AreaRows
    {
        get => _areaRows;
        private set => SetProperty(ref _areaRows, value);
    }

    /// <summary>
    /// The field is split on ASCII commas, Japanese commas, spaces and ideographic spaces, with
    /// empty pieces dropped; for example, "cw、 ssb" gives "cw", "" and "ssb", which become CW and
    /// SSB. The list is rebuilt on every access.
    /// </summary>
    private IReadOnlyList<string> ModeList => [.. AreaModes
        .Split(new[] { ',', '、', ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(m => m.Trim().ToUpperInvariant())];

    public string AreaSummary
    {
        get => _areaSummary;
        private set => SetProperty(ref _areaSummary, value);
    }

    private void ComputeAreas()
    {
        var loc = LocalizationManager.Instance;
        var r = AreaStatistics.Compute(
            _db.Qsos.Query(new QsoFilter { Descending = false }),
            ModeList);
        // The raw result is kept so the Excel export can add the satellite count, which has no row
        // of its own.
        _area = r;

        var rows = new List<AreaRow>();
        foreach (var d in r.Domestic)
        {
            // The domestic key "?" gets the unknown-area label; any other key is inserted into the
            // numbered-area format.
            rows.Add(new AreaRow(
                d.Key == "?" ? loc["Area_Unknown"]
                    : loc.Format("Area_Number", d.Key),
                d.Qsos,
                d.Stations,
                false));
        }
        // Three fixed rows follow the domestic areas, and the last argument is true only for the
        // domestic total and the grand total.
        rows.Add(new AreaRow(loc["Area_DomesticTotal"], r.DomesticTotal.Qsos, r.DomesticTotal.Stations, true));
        rows.Add(new AreaRow(loc["Area_Dx"], r.Dx.Qsos, r.Dx.Stations, false));
        rows.Add(new AreaRow(loc["Area_Total"], r.TotalQsos, r.TotalStations, true));
        AreaRows = rows;

        AreaSummary = loc.Format("Area_Summary", r.TotalQsos, r.TotalStations, r.Satellite);
    }

    // ---------------------------------------------------------- 印刷 / ファイル書き出し
    private string AreaTitle => LocalizationManager.Instance["Area_Title"];

    private string AreaSubtitle
    {
        get
        {
            var loc = LocalizationManager.Instance;
            // An empty mode list is shown as the all-modes label, not as a blank.
            string modes = ModeList.Count == 0
                ? loc["Area_AllModes"]
                : string.Join(", ", ModeList);
            // The subtitle is built on each access and includes the current time to the minute, so
            // a print and an export each carry their own time stamp.
            return $"{Path.GetFileName(_db.FilePath)}  {loc["Filter_Mode"]}: {modes}  " +
                   $"{AreaSummary}  ({DateTime.Now:yyyy/MM/dd HH:mm})";
        }
    }

    private void PrintAreas()
    {
        if (_services is null) return;
        var loc = LocalizationManager.Instance;
        string[] headers = [loc["Area_Column"], loc["Stats_TotalQsos"], loc["Area_Stations"]];
        // Counts are formatted with "N0" in the current culture, so 12345 prints as "12,345" in
        // cultures that use a comma as the group separator.
        var rows = AreaRows
            .Select(r => (IReadOnlyList<string>)[r.Area, r.Qsos.ToString("N0"), r.Stations.ToString("N0")])
            .ToList();
        _services.Printer.PrintTable(AreaTitle, AreaSubtitle, headers, rows, preview: true);
    }

    private void ExportExcel()
    {
        if (_services is null) return;
        var loc = LocalizationManager.Instance;
        // For a log file named main.db, the suggested name is main_statistics.xlsx.
        string defaultName = Path.GetFileNameWithoutExtension(_db.FilePath) + "_statistics.xlsx";
        string? path = _services.Dialogs.SaveFile(
            loc["Area_ExportExcel"], "Excel|*.xlsx", defaultName);
        // A null path means the dialog was cancelled, and nothing is written.
        if (path is null) return;

        var wb = new XlsxWriter();

        var area = wb.AddSheet(loc["Area_Title"]);
        area.AddRow(AreaSubtitle);
        area.AddHeader(loc["Area_Column"], loc["Stats_TotalQsos"], loc["Area_Stations"]);
        foreach (var r in AreaRows)
        {
            area.AddRow(r.Area, r.Qsos, r.Stations);
        }
        // The satellite count goes in an extra row after the total row.
        if (_area is not null)
        {
            area.AddRow(loc["Area_Satellite"], _area.Satellite);
        }
        area.SetColumnWidth(0, 18).SetColumnWidth(1, 12).SetColumnWidth(2, 12);

        var band = wb.AddSheet(loc["Stats_BandMode"]);
        // The view always wraps the table built in BuildBandModeTable, so its columns come out as
        // Band, each mode, then Total.
        var dt = BandModeTable.Table!;
        band.AddHeader([.. dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)]);
        foreach (DataRow row in dt.Rows)
        {
            // ItemArray values are passed as they are, so the counts stay numeric cells.
            band.AddRow(row.ItemArray);
        }
        band.SetColumnWidth(0, 12);

        var codes = wb.AddSheet(loc["Stats_Codes"]);
        codes.AddHeader(loc["Col_Code"], loc["Stats_AreaName"],
            loc["Stats_Worked"], loc["Stats_Confirmed"]);
        foreach (var c in CodeRows)
        {
            codes.AddRow(c.Code, c.Name, c.Worked, c.Confirmed);
        }
        codes.SetColumnWidth(0, 12).SetColumnWidth(1, 30);

        // Only I/O and access errors are turned into an error dialog; any other exception escapes
        // this method.
        try
        {
            wb.Save(path);
            _services.Dialogs.ShowInfo(loc.Format("Msg_ExcelSaved", path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>総交信数。</summary>
    public int TotalQsos { get; }

    /// <summary>局数。</summary>
    public int Stations { get; }

    /// <summary>コード数（ワーク）。</summary>
    public int CodesWorked { get; }

    /// <summary>コード数（確認）。</summary>
    public int CodesConfirmed { get; }

    /// <summary>バンド別×モード別（列 = モード）。</summary>
    public DataView BandModeTable { get; }

    /// <summary>コード別集計。</summary>
    public IReadOnlyList<CodeSummaryRow> CodeRows { get; }

    /// <summary>バンド別 × モード別のクロス集計を <see cref="DataView"/> にする。</summary>
    private static DataView BuildBandModeTable(List<(string Band, string Mode, int Count)> counts)
    {
        // Empty modes are grouped under "Other" and the modes are sorted alphabetically to become
        // the columns.
        var modes = counts
            .Select(c => string.IsNullOrEmpty(c.Mode) ? "Other" : c.Mode)
            .Distinct()
            .OrderBy(m => m)
            .ToList();
        var bandOrder = BandPlan.BandNames.ToList();
        // Bands follow their BandPlan order, and a band missing from that list gets int.MaxValue,
        // so it sorts to the end. For example, 14MHz, Other and 7MHz become 7MHz, 14MHz, Other
        // when only the two MHz bands are in the list.
        var bands = counts
            .Select(c => string.IsNullOrEmpty(c.Band) ? "Other" : c.Band)
            .Distinct()
            // バンド表の順。バンド表にないものは末尾へ。
            .OrderBy(b => bandOrder.IndexOf(b) is var i && i < 0 ? int.MaxValue : i)
            .ToList();

        var table = new DataTable("BandMode");
        table.Columns.Add("Band", typeof(string));
        foreach (var m in modes)
        {
            table.Columns.Add(m, typeof(int));
        }
        // 行合計
        table.Columns.Add("Total", typeof(int));

        foreach (var band in bands)
        {
            var row = table.NewRow();
            row["Band"] = band;
            int total = 0;
            foreach (var m in modes)
            {
                // Each cell adds up every count with the same band and mode after the "Other"
                // mapping, so empty values merge with a literal "Other". A band/mode pair with no
                // data becomes 0, not a missing value.
                int n = counts
                    .Where(c => (string.IsNullOrEmpty(c.Band) ? "Other" : c.Band) == band &&
                                (string.IsNullOrEmpty(c.Mode) ? "Other" : c.Mode) == m)
                    .Sum(c => c.Count);
                row[m] = n;
                total += n;
            }
            row["Total"] = total;
            table.Rows.Add(row);
        }
        // The view is returned, and the export reaches the table again through its Table property.
        return table.DefaultView;
    }
}
