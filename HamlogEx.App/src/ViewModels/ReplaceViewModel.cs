/*
 * Drives a find-and-replace over one text field of logged QSOs. The user picks a field, a match
 * mode, a scope and an optional condition, previews the matching changes as rows, unticks any to
 * skip, and then applies the rest. Every option setter calls Invalidate, which bumps a version
 * counter and clears the preview, so Apply only ever acts on rows built from the current options.
 * PreviewAsync computes changes off the UI thread and drops results whose version has gone stale.
 * ApplyAsync can first write a zip backup, snapshots each affected QSO, applies and saves the
 * changes, and on failure copies the snapshots back before rethrowing.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// One previewed change shown as a grid row, with its date, callsign and the field's text before
/// and after.
/// </summary>
public sealed class ReplacePreviewRow : ObservableObject
{
    /// <summary>
    /// Rows start ticked, so every match is applied unless the user unticks it.
    /// </summary>
    private bool _include = true;
    public ReplacePreviewRow(ReplaceChange change) { Change = change; }
    public ReplaceChange Change { get; }
    public string DateText => TimeDisplay.FormatDate(Change.Qso.StartUtc) + " " + TimeDisplay.FormatTime(Change.Qso.StartUtc);
    public string Callsign => Change.Qso.Callsign;
    public string Before => Change.Before;
    public string After => Change.After;
    public bool Include { get => _include; set => SetProperty(ref _include, value); }
}

public sealed class ReplaceViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _database;
    private readonly Func<IReadOnlyList<Qso>> _filtered;
    private readonly IReadOnlyList<Qso> _selected;
    private LocalizedOption<QsoTextField> _field;
    private LocalizedOption<ReplaceMatchMode> _match;
    private LocalizedOption<ReplaceScope> _scope;
    /// <summary>
    /// Incremented by every Invalidate and at the start of every preview; a preview publishes its
    /// rows only if the counter is unchanged when it finishes.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// Field the current rows were computed for; it is null whenever no valid preview exists, and
    /// ApplyAsync then does nothing.
    /// </summary>
    private QsoTextField? _previewField;
    private bool _caseSensitive;
    private bool _isBusy;
    private string _find = string.Empty, _replacement = string.Empty;
    private string _condition = string.Empty, _conditionError = string.Empty;
    private string _status = string.Empty;
    private bool _backupBefore = true;

    public ReplaceViewModel(AppServices services, LogDatabase database, Func<IReadOnlyList<Qso>> filtered,
                            IReadOnlyList<Qso> selected)
    {
        _services = services; _database = database; _filtered = filtered; _selected = selected;
        Fields = QsoFieldAccess.All.Select(f => new LocalizedOption<QsoTextField>(f, "QField_" + f)).ToList();
        _field = Fields.First(f => f.Value == QsoTextField.Callsign);
        Matches = Enum.GetValues<ReplaceMatchMode>().Select(m => new LocalizedOption<ReplaceMatchMode>(m, "Match_" + m)).ToList();
        _match = Matches[0];
        Scopes = new[]
        {
            new LocalizedOption<ReplaceScope>(ReplaceScope.All, "Scope_All"),
            new LocalizedOption<ReplaceScope>(ReplaceScope.Filtered, "Scope_Filtered"),
            new LocalizedOption<ReplaceScope>(ReplaceScope.Selected, "Scope_Selected")
        };
        // Defaults to Selected scope only when more than one QSO is selected; a single selection
        // starts with All.
        _scope = selected.Count > 1 ? Scopes[2] : Scopes[0];
        PreviewCommand = new AsyncRelayCommand(PreviewAsync, () => !IsBusy && ValidationError == null);
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, () => !IsBusy && Rows.Any(r => r.Include));
        // Any parameter other than the string "None" ticks every row, including null; "None"
        // unticks them all. The hub is invalidated so Apply's enablement follows the ticks.
        IncludeAllCommand = new RelayCommand(p => { foreach (var r in Rows) r.Include = p as string != "None"; CommandManagerHub.Invalidate(); });
        // Adds "field=" to the condition and joins it with " and " when text is already there,
        // e.g. condition "X=1" plus field "Y" gives "X=1 and Y=".
        InsertFieldCommand = new RelayCommand(p => { if (p is string field) Condition = (Condition.Trim().Length > 0 ? Condition.TrimEnd() + " and " : string.Empty) + field + "="; });
    }

    public ObservableCollection<ReplacePreviewRow> Rows { get; } = new();
    public IReadOnlyList<LocalizedOption<QsoTextField>> Fields { get; }
    public IReadOnlyList<LocalizedOption<ReplaceMatchMode>> Matches { get; }
    public IReadOnlyList<LocalizedOption<ReplaceScope>> Scopes { get; }
    public static IReadOnlyList<string> ConditionFields => QslCondition.FieldNames;
    public LocalizedOption<QsoTextField> Field { get => _field; set { if (SetProperty(ref _field, value)) Invalidate(); } }
    public LocalizedOption<ReplaceMatchMode> Match
    {
        get => _match;
        set { if (SetProperty(ref _match, value)) { OnPropertyChanged(nameof(UsesFind)); OnPropertyChanged(nameof(CanBeCaseSensitive)); Invalidate(); } }
    }
    public LocalizedOption<ReplaceScope> Scope { get => _scope; set { if (SetProperty(ref _scope, value)) Invalidate(); } }
    /// <summary>
    /// Append and Prepend need no search text, so Find and the case option apply only to the other
    /// modes.
    /// </summary>
    public bool UsesFind => Match?.Value is not (ReplaceMatchMode.Append or ReplaceMatchMode.Prepend);
    public bool CanBeCaseSensitive => UsesFind;
    public string Find { get => _find; set { if (SetProperty(ref _find, value ?? string.Empty)) Invalidate(); } }
    public string Replacement { get => _replacement; set { if (SetProperty(ref _replacement, value ?? string.Empty)) Invalidate(); } }
    public bool CaseSensitive { get => _caseSensitive; set { if (SetProperty(ref _caseSensitive, value)) Invalidate(); } }
    public string Condition
    {
        get => _condition;
        // Re-parses the condition on every edit and keeps the parser's message, or an empty string
        // when it parses.
        set { if (SetProperty(ref _condition, value ?? string.Empty)) { ConditionError = QslCondition.TryParse(_condition, out _, out var e) ? string.Empty : e; Invalidate(); } }
    }
    public string ConditionError { get => _conditionError; private set => SetProperty(ref _conditionError, value); }
    public bool BackupBefore { get => _backupBefore; set => SetProperty(ref _backupBefore, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) CommandManagerHub.Invalidate(); } }
    public bool Changed { get; private set; }
    public AsyncRelayCommand PreviewCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand IncludeAllCommand { get; }
    public RelayCommand InsertFieldCommand { get; }
    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>
    /// Null combo selections fall back to Callsign and Contains.
    /// </summary>
    private ReplaceOptions BuildOptions() => new()
    {
        Field = Field?.Value ?? QsoTextField.Callsign, Find = Find, Replacement = Replacement,
        Match = Match?.Value ?? ReplaceMatchMode.Contains, CaseSensitive = CaseSensitive, Condition = Condition
    };

    /// <summary>
    /// Maps the replacer's "EmptyFind" code to a localized message and passes other errors through.
    /// When the options themselves are valid, Selected scope with nothing selected is still
    /// reported as an error.
    /// </summary>
    public string? ValidationError => QsoReplacer.Validate(BuildOptions()) switch
    {
        "EmptyFind" => L["Replace_EmptyFind"],
        { } error => error,
        null => Scope?.Value == ReplaceScope.Selected && _selected.Count == 0 ? L["Replace_NoSelection"] : null
    };

    /// <summary>
    /// Discards the current preview so that rows never reflect older options, shows any validation
    /// error as the status, and refreshes the commands' enabled state.
    /// </summary>
    private void Invalidate()
    {
        _previewVersion++;
        _previewField = null;
        if (Rows.Count > 0) Rows.Clear();
        Status = ValidationError ?? string.Empty;
        OnPropertyChanged(nameof(ValidationError));
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Filtered calls the delegate each time, so it sees the filter as it is at preview time; All
    /// queries the whole log in ascending order.
    /// </summary>
    private IReadOnlyList<Qso> Targets() => Scope?.Value switch
    {
        ReplaceScope.Filtered => _filtered(),
        ReplaceScope.Selected => _selected,
        _ => _database.Qsos.Query(new QsoFilter { Descending = false })
    };

    public async Task PreviewAsync()
    {
        var options = BuildOptions();
        int version = ++_previewVersion;
        IsBusy = true;
        try
        {
            var ctx = _services.CreateRenderContext(false);
            // The render context is created before leaving the UI thread, while Targets, including
            // any database query, runs inside the background task.
            var changes = await Task.Run(() => QsoReplacer.Preview(Targets(), options, ctx));
            // An option changed while the task ran, so Invalidate has already bumped the counter;
            // these results are discarded.
            if (version != _previewVersion) return;
            _previewField = options.Field;
            Rows.Clear();
            foreach (var change in changes) Rows.Add(new ReplacePreviewRow(change));
            Status = changes.Count == 0 ? L["Replace_NoMatch"] : L.Format("Replace_PreviewCount", changes.Count);
        }
        catch (ArgumentException ex) { Status = ex.Message; }
        catch (RegexMatchTimeoutException ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    public async Task ApplyAsync()
    {
        var rows = Rows.Where(r => r.Include).ToList();
        // Needs ticked rows and a preview field, because the rows hold changes computed only for
        // _previewField.
        if (rows.Count == 0 || _previewField is not { } field) return;
        if (!_services.Dialogs.Confirm(L.Format("Replace_Confirm", rows.Count, L["QField_" + field])))
            return;
        IsBusy = true;
        try
        {
            if (BackupBefore)
            {
                var backupPath = Path.Combine(_services.BackupFolder,
                    $"HamlogEx_BeforeReplace_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                await Task.Run(() => BackupService.Create(backupPath, _services.CreateBackupSource(_database)));
            }
            var changes = rows.Select(r => r.Change).ToList();
            // Distinct keeps one clone per QSO even when several rows reference the same record.
            var originals = changes.Select(c => c.Qso).Distinct().ToDictionary(q => q, q => q.Clone());
            try
            {
                // Changes are applied in memory first, then every touched QSO is saved in one
                // UpdateMany call.
                QsoReplacer.Apply(changes, field);
                _database.Qsos.UpdateMany(originals.Keys);
            }
            catch
            {
                // Restores the in-memory QSOs from their clones so the UI does not show edits that
                // were never saved, then rethrows to the handler below.
                foreach (var (target, original) in originals) target.CopyFrom(original);
                throw;
            }
            // Tells the caller that the log was modified.
            Changed = true;
            Rows.Clear();
            Status = L.Format("Replace_Done", changes.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Data.Common.DbException or InvalidOperationException or ArgumentException)
        {
            _services.Dialogs.ShowError(L.Format("Replace_Failed", ex.Message));
        }
        finally { IsBusy = false; }
    }
}
