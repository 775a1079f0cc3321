/*
 * Backs the QSL manager screen. Any change to the view choice, JARL-only flag, JARL sort or
 * callsign search queries the log database again and rebuilds the listed QSOs, the JARL group
 * counts and a summary line. The view reports the grid's multi-selection through SetSelectedItems,
 * and the marking commands act on that selection. Printing, list printing and export act on the
 * selection, or on every listed row when nothing is selected. Marking and print-then-mark both
 * save the new QSL state with UpdateQsl and then call Refresh, so the list is queried again under
 * the current view.
 */
using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// The QSL Manager: a view×card-state switchboard over the log, rebuilt by querying the
/// <see cref="LogDatabase"/>.
/// </summary>
public sealed class QslManagerViewModel : ObservableObject
{
    public ObservableCollection<Qso> Items { get; } = new ObservableCollection<Qso>();
    public ObservableCollection<JarlGroupRow> JarlGroups { get; } = new ObservableCollection<JarlGroupRow>();
    public IReadOnlyList<LocalizedOption<QslView>> Views { get; }
    /// <summary>
    /// Refresh runs only when SetProperty reports a change, so choosing the same view again does
    /// not query again.
    /// </summary>
    public LocalizedOption<QslView> View { get => _view; set { if (SetProperty(ref _view, value)) Refresh(); } }
    public bool JarlOnly { get => _jarlOnly; set { if (SetProperty(ref _jarlOnly, value)) Refresh(); } }
    public bool SortJarl { get => _sortJarl; set { if (SetProperty(ref _sortJarl, value)) Refresh(); } }
    /// <summary>
    /// Null is stored as an empty string, so the filter built in Refresh always receives a string
    /// callsign.
    /// </summary>
    public string Search { get => _search; set { if (SetProperty(ref _search, value ?? string.Empty)) Refresh(); } }
    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }
    /// <summary>
    /// The definition is loaded each time this is read. The UI only reads it again when a
    /// notification is raised after selecting or editing a definition.
    /// </summary>
    public string CardDefinitionName => _services.LoadPrintDefinition(PrintKind.Card).Name;
    public string LabelDefinitionName => _services.LoadPrintDefinition(PrintKind.Label).Name;
    public RelayCommand RefreshCommand { get; }
    public RelayCommand MarkSentCommand { get; }
    public RelayCommand MarkReceivedCommand { get; }
    public RelayCommand UnmarkSentCommand { get; }
    public RelayCommand UnmarkReceivedCommand { get; }
    public RelayCommand MarkEqslCommand { get; }
    public RelayCommand MarkLotwCommand { get; }
    public RelayCommand PrintCardsCommand { get; }
    public RelayCommand PrintLabelsCommand { get; }
    public RelayCommand PrintListCommand { get; }
    public RelayCommand ExportMmqslAdifCommand { get; }
    public RelayCommand ExportMmqslCsvCommand { get; }
    public RelayCommand SelectCardDefinitionCommand { get; }
    public RelayCommand SelectLabelDefinitionCommand { get; }
    public RelayCommand EditCardDefinitionCommand { get; }
    public RelayCommand EditLabelDefinitionCommand { get; }
    private void EditDefinition(PrintKind kind)
    {
        _services.Dialogs.EditPrintDefinition(kind, null);
        // Both names are raised whatever the kind, so bindings read them again after the dialog
        // closes.
        OnPropertyChanged(nameof(CardDefinitionName)); OnPropertyChanged(nameof(LabelDefinitionName));
    }
    public RelayCommand OpenDefinitionFolderCommand { get; }

    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>
    /// Enables the six marking commands, which only touch the explicit selection.
    /// </summary>
    private bool HasSelection() => _selected.Count > 0;

    /// <summary>Called by the view to track the grid's multi-selection.</summary>
    public void SetSelectedItems(IEnumerable<Qso> items) { _selected = items.ToList(); CommandManagerHub.Invalidate(); }

    /// <summary>The selection the update operates on, or all the listed rows when none is selected.</summary>
    private IReadOnlyList<Qso> Targets => _selected.Count > 0 ? _selected : Items.ToList();

    /// <summary>Reapplies the current switchboard + JARL sort + callsign search.</summary>
    public void Refresh()
    {
        // Descending is off, so the query returns rows in ascending order, and the JARL sort may
        // reorder them afterwards.
        var filter = new QsoFilter { Descending = false, Callsign = Search };
        // QslView.All has no case, so neither QSL nor HQSL filter is set. The HQSL views set only
        // Hqsl and leave Qsl untouched.
        switch (View.Value)
        {
            case QslView.NotSent: filter.Qsl = QslFilter.NotSent; break;
            case QslView.SentNotReceived: filter.Qsl = QslFilter.SentNotReceived; break;
            case QslView.NotReceived: filter.Qsl = QslFilter.NotReceived; break;
            case QslView.Received: filter.Qsl = QslFilter.Received; break;
            case QslView.HqslNotSent: filter.Hqsl = HqslFilter.NotSent; break;
            case QslView.HqslReceived: filter.Hqsl = HqslFilter.Received; break;
        }
        if (JarlOnly) filter.QslVia = 'J';
        IEnumerable<Qso> rows = _db.Qsos.Query(filter);
        // The JARL sort is applied in memory, after the database query.
        if (SortJarl) rows = JarlSorter.Sort(rows);

        // Items is cleared and refilled in place because the property is get-only, and bindings
        // hold this one instance.
        Items.Clear();
        foreach (Qso qso in rows) Items.Add(qso);

        JarlGroups.Clear();
        // Groups come from Items after any sorting. GroupBy keeps the order in which each key
        // first appears.
        foreach (IGrouping<string, Qso> group in Items.GroupBy(JarlSorter.GroupOf))
            JarlGroups.Add(new JarlGroupRow(group.Key, group.Count()));

        // For example, three listed QSOs with two distinct base callsigns give a count of 3 and 2
        // for the summary.
        int callsigns = Items.Select(q => q.BaseCallsign).Distinct().Count();
        Summary = L.Format("QslManager_Summary", Items.Count, callsigns);
        // Items.Count controls whether the print and export commands are enabled, so command state
        // is checked again after each rebuild.
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Applies the change to _selected only, not to Targets; the HasSelection gate keeps this from
    /// running on an empty selection. QSOs are changed in place, saved, and then queried again.
    /// </summary>
    private void Update(Action<Qso> change)
    {
        foreach (Qso qso in _selected) change(qso);
        _db.Qsos.UpdateQsl(_selected);
        Refresh();
    }

    private void PrintItems(PrintKind kind)
    {
        IReadOnlyList<Qso> targets = Targets;
        // Stops when nothing is listed or selected, when the print filter removes every row, or
        // when no definition is returned.
        if (targets.Count == 0) return;
        targets = _services.ApplyPrintFilter(targets);
        if (targets.Count == 0) return;
        PrintDefinition? definition = _services.LoadPrintDefinitionForUse(kind);
        if (definition is null) return;
        _services.Printer.PrintQslItems(targets, definition, _services.CreateRenderContext(false), true);
        // Marking is offered only in the Not Sent view with the setting on. The confirmation comes
        // last, so the user is only asked when both hold. Only the filtered, printed targets are
        // marked.
        if (View.Value == QslView.NotSent && _services.Settings.QslPrint.AskMarkSentAfterPrint &&
            _services.Dialogs.Confirm(L["Msg_MarkSentAfterPrint"]))
        {
            foreach (Qso qso in targets) qso.Qsl = qso.Qsl.MarkSent();
            _db.Qsos.UpdateQsl(targets);
            Refresh();
        }
    }

    private void PrintList()
    {
        // Trim drops the separating space when the callsign is empty.
        string title = (_services.Settings.MyCallsign + " " + View.Label).Trim();
        _services.Printer.PrintLog(Targets, title, true);
    }

    private void ExportMmqsl(string formatId)
    {
        // First throws if no registered exporter has this id.
        IQsoExporter exporter = FormatRegistry.Exporters.First(e => e.Id == formatId);
        // The default file name is qsl_, an eight-digit year-month-day stamp and the exporter's
        // extension.
        string? path = _services.Dialogs.SaveFile(L["Dlg_ExportMmqsl"], exporter.DisplayName + "|*" + exporter.Extension,
            $"qsl_{DateTime.Now:yyyyMMdd}{exporter.Extension}");
        if (path is null) return;
        IReadOnlyList<Qso> rows = Targets;
        exporter.Export(path, rows, new ExportOptions
        {
            TimeZone = _services.Settings.TimeDisplay == Core.Settings.TimeDisplayMode.Local ? TimeZoneMode.Local : TimeZoneMode.Utc,
        });
        _services.Dialogs.ShowInfo(L.Format("Msg_ExportDone", rows.Count, path));
    }

    private void SelectDefinition(PrintKind kind)
    {
        AppServices.WriteDefaultPrintDefinitions();
        string? path = _services.Dialogs.OpenFile(L["Dlg_SelectPrintDefinition"],
            "HamlogEx print definition|*.hxprint.json|JSON|*.json", true);
        if (path is null) return;
        try
        {
            // Settings are changed and saved only after Load succeeds. The three caught exception
            // kinds show their message; any other exception propagates.
            PrintDefinition definition = PrintDefinition.Load(path);
            if (kind == PrintKind.Card) _services.Settings.QslPrint.CardDefinitionFile = path;
            else _services.Settings.QslPrint.LabelDefinitionFile = path;
            _services.SaveSettings();
            _services.Dialogs.ShowInfo(L.Format("Msg_PrintDefinitionSelected", definition.Name));
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            _services.Dialogs.ShowError(error.Message);
        }
        // Raised after both success and a handled failure, so the displayed names are always read
        // again.
        OnPropertyChanged(nameof(CardDefinitionName)); OnPropertyChanged(nameof(LabelDefinitionName));
    }

    private static void OpenDefinitionFolder()
    {
        AppServices.WriteDefaultPrintDefinitions();
        // UseShellExecute lets the operating system open the directory path in its file browser
        // instead of running it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = AppServices.PrintDefinitionDirectory,
            UseShellExecute = true,
        });
    }

    private readonly AppServices _services;
    private readonly LogDatabase _db;
    private LocalizedOption<QslView> _view;
    /// <summary>
    /// _sortJarl starts true, so the first list is JARL-sorted.
    /// </summary>
    private bool _jarlOnly, _sortJarl = true;
    private string _search = string.Empty;
    /// <summary>
    /// Starts empty, so HasSelection is false until the view reports a selection.
    /// </summary>
    private IReadOnlyList<Qso> _selected = Array.Empty<Qso>();
    private string _summary = string.Empty;

    public QslManagerViewModel(AppServices services, LogDatabase db)
    {
        _services = services; _db = db;
        Views = new[]
        {
            new LocalizedOption<QslView>(QslView.NotSent, "QslView_NotSent"),
            new LocalizedOption<QslView>(QslView.SentNotReceived, "QslView_SentNotReceived"),
            new LocalizedOption<QslView>(QslView.NotReceived, "QslView_NotReceived"),
            new LocalizedOption<QslView>(QslView.Received, "QslView_Received"),
            new LocalizedOption<QslView>(QslView.HqslNotSent, "QslView_HqslNotSent"),
            new LocalizedOption<QslView>(QslView.HqslReceived, "QslView_HqslReceived"),
            new LocalizedOption<QslView>(QslView.All, "QslView_All"),
        };
        // Assigned to the field, not the property, so the setter's Refresh does not run before the
        // commands exist.
        _view = Views[0];
        RefreshCommand = new RelayCommand(Refresh);
        MarkSentCommand = new RelayCommand(() => Update(q => q.Qsl = q.Qsl.MarkSent()), HasSelection);
        MarkReceivedCommand = new RelayCommand(() => Update(q => q.Qsl = q.Qsl.MarkReceived()), HasSelection);
        UnmarkSentCommand = new RelayCommand(() => Update(q => q.Qsl = q.Qsl.ClearSent()), HasSelection);
        UnmarkReceivedCommand = new RelayCommand(() => Update(q => q.Qsl = q.Qsl.ClearReceived()), HasSelection);
        MarkEqslCommand = new RelayCommand(() => Update(q => q.EqslReceived = true), HasSelection);
        MarkLotwCommand = new RelayCommand(() => Update(q => q.LotwReceived = true), HasSelection);
        // Print and export are enabled whenever rows are listed, even with no selection, because
        // they fall back to all listed rows.
        PrintCardsCommand = new RelayCommand(() => PrintItems(PrintKind.Card), () => Items.Count > 0);
        PrintLabelsCommand = new RelayCommand(() => PrintItems(PrintKind.Label), () => Items.Count > 0);
        PrintListCommand = new RelayCommand(PrintList, () => Items.Count > 0);
        ExportMmqslAdifCommand = new RelayCommand(() => ExportMmqsl("adif"), () => Items.Count > 0);
        ExportMmqslCsvCommand = new RelayCommand(() => ExportMmqsl("hamlog-csv"), () => Items.Count > 0);
        SelectCardDefinitionCommand = new RelayCommand(() => SelectDefinition(PrintKind.Card));
        SelectLabelDefinitionCommand = new RelayCommand(() => SelectDefinition(PrintKind.Label));
        EditCardDefinitionCommand = new RelayCommand(() => EditDefinition(PrintKind.Card));
        EditLabelDefinitionCommand = new RelayCommand(() => EditDefinition(PrintKind.Label));
        OpenDefinitionFolderCommand = new RelayCommand(OpenDefinitionFolder);
        // The first fill runs last, after every command exists, since Refresh invalidates command
        // state.
        Refresh();
    }
}
