/*
 * Runs the QSO pattern checks on a background task, over either the caller's currently displayed
 * QSOs or every stored QSO, and keeps the resulting issues in a master list sorted by severity,
 * then by start time. The visible Rows collection is rebuilt from that list whenever the kind
 * filter or the results change, and export reads Rows while fixes and edits act on the selection
 * or on Rows. Fixes and edits write back to the database and set Changed; a failed fix restores
 * the affected QSO objects from clones taken beforehand. Command availability depends on
 * IsRunning, the selection and Rows, so the code that changes them calls
 * CommandManagerHub.Invalidate.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// 交信パターンチェックの結果をフィルタ・修正・編集するビューモデル。
/// </summary>
public sealed class DataCheckViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _database;
    /// <summary>
    /// Supplies the displayed QSOs; it is only called when OnlyFiltered is true at the start of a
    /// run.
    /// </summary>
    private readonly Func<IReadOnlyList<Qso>> _filtered;

    /// <summary>
    /// Every issue row from the last run, before kind filtering; Rows is rebuilt from this list.
    /// </summary>
    private List<CheckIssueRow> _allRows = [];
    private bool _isRunning;
    private bool _onlyFiltered;
    private LocalizedOption<QsoCheckKind?> _kindFilter;
    /// <summary>
    /// Non-null only while a run is in progress, so CancelCommand does nothing once the run ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    private IReadOnlyList<CheckIssueRow> _selectedRows = [];
    private string _summary = string.Empty;

    public DataCheckViewModel(AppServices services, LogDatabase database,
        Func<IReadOnlyList<Qso>> filtered)
    {
        _services = services;
        _database = database;
        _filtered = filtered;
        // Saved names are compared to enum names ignoring case; a kind not in the saved list
        // starts checked, and a saved name matching no kind has no effect.
        var disabled = new HashSet<string>(services.Settings.DisabledChecks,
            StringComparer.OrdinalIgnoreCase);
        Options = Enum.GetValues<QsoCheckKind>().Select(
            k => new CheckKindOption(k, !disabled.Contains(k.ToString()))).ToList();
        // The first entry has a null value and means no kind filter; the others use "Check_" plus
        // the kind name as their localization key.
        KindFilters = new[] { new LocalizedOption<QsoCheckKind?>(null, "Check_AllKinds") }
            .Concat(Enum.GetValues<QsoCheckKind>().Select(static k =>
                new LocalizedOption<QsoCheckKind?>(k, "Check_" + k))).ToList();
        _kindFilter = KindFilters[0];

        RunCommand = new AsyncRelayCommand(RunAsync, () => !IsRunning);
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsRunning);
        FixSelectedCommand = new RelayCommand(() => Fix(_selectedRows),
            () => !IsRunning && _selectedRows.Any(r => r.CanFix));
        FixAllCommand = new RelayCommand(() => Fix(Rows),
            () => !IsRunning && Rows.Any(r => r.CanFix));
        EditCommand = new RelayCommand(EditSelected,
            () => !IsRunning && _selectedRows.Count == 1);
        ExportCommand = new RelayCommand(Export, () => !IsRunning && Rows.Count > 0);
        // A parameter of "None" unchecks every option; any other parameter, including null, checks
        // them all.
        SelectAllChecksCommand = new RelayCommand(p =>
        {
            foreach (var option in Options)
                option.IsChecked = p as string != "None";
        });
    }

    /// <summary>検査の種類オプション。</summary>
    public IReadOnlyList<CheckKindOption> Options { get; }

    /// <summary>結果表示の種類フィルタ。</summary>
    public IReadOnlyList<LocalizedOption<QsoCheckKind?>> KindFilters { get; }

    public LocalizedOption<QsoCheckKind?> KindFilter
    {
        get => _kindFilter;
        // Changing the filter only rebuilds Rows from the stored results; it does not rerun the
        // checks.
        set { if (SetProperty(ref _kindFilter, value)) { ApplyFilter(); } }
    }

    /// <summary>
    /// true なら画面に表示中の交信だけ検査する。false なら登録済みの全交信を検査する。
    /// </summary>
    public bool OnlyFiltered
    {
        get => _onlyFiltered;
        set => SetProperty(ref _onlyFiltered, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        // The commands' CanExecute conditions read IsRunning, so buttons are refreshed on every
        // change.
        private set { if (SetProperty(ref _isRunning, value)) { CommandManagerHub.Invalidate(); } }
    }

    /// <summary>実行結果の概要。</summary>
    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>修正や更新で、登録内容が変わったかどうか。</summary>
    public bool Changed { get; private set; }

    /// <summary>表示中の結果行。</summary>
    public ObservableCollection<CheckIssueRow> Rows { get; } = [];

    public AsyncRelayCommand RunCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand FixSelectedCommand { get; }
    public RelayCommand FixAllCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand SelectAllChecksCommand { get; }

    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>結果一覧の選択行を受け取る。修正適用の状態判定などに使う。</summary>
    public void SetSelectedRows(IEnumerable<CheckIssueRow> rows)
    {
        // Stored as a list so the selection is indexable and counted by EditCommand and
        // FixSelectedCommand.
        _selectedRows = rows.ToList();
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// A fresh set is built on each call, so EditSelected can remove a kind from it without
    /// touching the options.
    /// </summary>
    private QsoCheckOptions BuildOptions() => new()
    {
        Enabled = Options.Where(o => o.IsChecked).Select(o => o.Kind).ToHashSet(),
    };

    /// <summary>チェック項目の選択を、次回以降の規定値として記録する。</summary>
    private void SaveOptions()
    {
        // Unchecked kinds are stored by enum name, which the constructor reads back as the next
        // default.
        _services.Settings.DisabledChecks = [.. Options
            .Where(o => !o.IsChecked).Select(o => o.Kind.ToString())];
        try
        {
            _services.SaveSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 規定値の保存に失敗しても検査は続ける
        }
    }

    /// <summary>チェックを非同期で実行する。</summary>
    public async Task RunAsync()
    {
        // Settings are saved even when no check is selected, before the early return below.
        SaveOptions();

        var options = BuildOptions();
        if (options.Enabled.Count == 0)
        {
            Summary = L["Check_NoneSelected"];
            return;
        }

        IsRunning = true;
        Summary = L["Check_Running"];
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // Read on the calling thread; null here makes the worker query every stored QSO in
            // ascending order instead.
            IReadOnlyList<Qso>? filtered = OnlyFiltered ? _filtered() : null;
            // 市局コードの突き合わせに台帳を使えるのは、台帳に登録があるときだけ
            bool hasCodes = _database.AreaCodes.Count() > 0;
            // Progress captures the synchronization context at creation, so the count updates
            // Summary on the UI thread.
            var progress = new Progress<int>(n => Summary = L.Format("Check_Progress", n));
            // The token is also passed to Task.Run, so cancelling before the work starts throws
            // OperationCanceledException too.
            List<QsoCheckIssue> issues = await Task.Run(
                () => QsoChecker.Check(
                    filtered ?? _database.Qsos.Query(new QsoFilter { Descending = false }),
                    options, hasCodes ? _database.AreaCodes.Find : null,
                    progress, token), token);

            // Sorted by the Severity enum's order with ties broken by start time; EditSelected
            // repeats this ordering.
            _allRows = issues
                .OrderBy(i => i.Severity).ThenBy(i => i.Qso.StartUtc)
                .Select(i => new CheckIssueRow(i)).ToList();
            ApplyFilter();
            UpdateSummary(hasCodes);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves the previous results in _allRows and Rows unchanged.
            Summary = L["Check_Cancelled"];
        }
        finally
        {
            // Runs on success, cancellation and any other exception, so the commands become usable
            // again.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Example: two errors, one warning, no information and two fixable rows format Check_Summary
    /// with 3, 2, 1, 0, 2; callers that omit hasCodes get no code-table note.
    /// </summary>
    private void UpdateSummary(bool hasCodes = true)
    {
        int errors = _allRows.Count(r => r.Severity == QsoCheckSeverity.Error);
        int warnings = _allRows.Count(r => r.Severity == QsoCheckSeverity.Warning);
        int infos = _allRows.Count(r => r.Severity == QsoCheckSeverity.Information);
        int fixable = _allRows.Count(r => r.CanFix);
        Summary = _allRows.Count == 0 ? L["Check_NoIssues"]
            : L.Format("Check_Summary", _allRows.Count, errors, warnings, infos, fixable);
        if (!hasCodes)
            Summary += "  " + L["Check_NoCodeTable"];
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        // A null filter or a null value shows every row.
        var kind = KindFilter?.Value;
        foreach (var row in _allRows.Where(r => !kind.HasValue || r.Issue.Kind == kind.Value))
            Rows.Add(row);
        CommandManagerHub.Invalidate();
    }

    /// <summary>選択行（または すべて）の修正案を交信データに適用する。</summary>
    private void Fix(IEnumerable<CheckIssueRow> rows)
    {
        // Rows without a fix suggestion are skipped; if none remain, no confirmation is shown.
        var targets = rows.Where(r => r.CanFix).ToList();
        if (targets.Count == 0) return;
        if (!_services.Dialogs.Confirm(L.Format("Check_FixConfirm", targets.Count))) return;

        // 反映に失敗したとき交信の内容を元へ戻せるよう、修正前の複製を取っておく。
        var snapshots = targets.Select(r => r.Qso).Distinct()
            .ToDictionary(q => q, q => q.Clone());
        try
        {
            // ApplyFixes returns the QSOs to store, and UpdateMany writes them in one call; an
            // exception of the caught types from either step lands in the restore path.
            List<Qso> fixedQsos = QsoChecker.ApplyFixes(targets.Select(r => r.Issue));
            _database.Qsos.UpdateMany(fixedQsos);
            Changed = true;
            // Only the fixed rows leave the list; other issues on the same QSO stay.
            foreach (var row in targets) _allRows.Remove(row);
            ApplyFilter();
            UpdateSummary();
            // The fix count is put in front of the counts that UpdateSummary just wrote.
            Summary = L.Format("Check_Fixed", targets.Count) + "  " + Summary;
        }
        catch (Exception ex) when (ex is
            System.Data.Common.DbException or InvalidOperationException or ArgumentException)
        {
            // Every QSO touched by the selected fixes is restored from its clone, whichever step
            // threw.
            foreach (var (qso, snapshot) in snapshots)
                qso.CopyFrom(snapshot);
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>選択行の交信を編集する。</summary>
    private void EditSelected()
    {
        if (_selectedRows.Count != 1) return;
        var qso = _selectedRows[0].Qso;
        // When the dialog returns false, nothing is marked changed or rechecked.
        if (!_services.Dialogs.EditQso(qso, _database)) return;
        Changed = true;
        // 編集した交信の他の指摘は古いので差し替える
        _allRows.RemoveAll(r => ReferenceEquals(r.Qso, qso) && r.Issue.Kind != QsoCheckKind.UnknownCode);
        var options = BuildOptions();
        options.Enabled.Remove(QsoCheckKind.UnknownCode);
        bool hasCodes = _database.AreaCodes.Count() > 0;
        // Only the edited QSO is rechecked, synchronously and without progress or cancellation.
        _allRows.AddRange(QsoChecker.Check([qso], options,
            hasCodes ? _database.AreaCodes.Find : null)
            .Select(i => new CheckIssueRow(i)));
        // Appended rows would otherwise sit at the end, out of the order RunAsync produces.
        _allRows = _allRows.OrderBy(r => r.Severity).ThenBy(r => r.Qso.StartUtc).ToList();
        ApplyFilter();
        UpdateSummary(hasCodes);
    }

    /// <summary>結果をCSVファイルに書き出す。</summary>
    private void Export()
    {
        string? path = _services.Dialogs.SaveFile(L["Check_Export"], "CSV|*.csv", "datacheck.csv");
        if (path is null) return;
        var sb = new StringBuilder();
        sb.AppendLine(CsvParser.FormatLineForSpreadsheet([
            L["Check_ColSeverity"], L["Check_ColKind"], L["Field_Date"], L["Field_Call"],
            L["Check_ColField"], L["Check_ColDetail"], L["Check_ColSuggested"], "ID"]));
        // Only the rows passing the current kind filter are written, not every stored issue.
        foreach (var row in Rows)
        {
            string[] fields =
            [
                row.SeverityText, row.KindText, row.DateText, row.Callsign,
                row.FieldText, row.Detail, row.Suggested,
                row.Qso.Id.ToString(CultureInfo.InvariantCulture),
            ];
            sb.AppendLine(CsvParser.FormatLineForSpreadsheet(fields));
        }
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }
}
