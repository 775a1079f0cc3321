/*
 * Backs a dialog that edits a log list definition. It keeps a working definition in `_def` and
 * puts clones of its columns into `Columns` as editable rows. Top-level setters go through
 * `Change`, and row setters go through `LogListColumnRow.Set`. Both compare serialized state
 * before and after an edit, so a real change raises `IsDirty` and refreshes `Status`.
 * `BuildDefinition` combines the two halves for saving, preview and export. `Load` replaces
 * everything and clears the dirty flag. `LogListExport` writes a definition's rows to a text file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>「ログリスト定義の編集」ダイアログ。Qso 一覧は引数で受け取る。</summary>
public sealed class LogListEditorViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Called each time a preview or export runs, so it reads the QSO list as it is at that moment
    /// rather than when the dialog opened.
    /// </summary>
    private readonly Func<IReadOnlyList<Qso>> _source;
    /// <summary>
    /// Holds the page, filter and text settings being edited. Its own column list is not kept
    /// current, because column edits go to the clones held by the rows in `Columns`.
    /// </summary>
    private LogListDefinition _def;
    private LogListColumnRow? _selectedColumn;
    private bool _dirty;

    public ObservableCollection<LogListColumnRow> Columns { get; } = new();

    public LogListEditorViewModel(AppServices services, Func<IReadOnlyList<Qso>> source)
    {
        _services = services;
        _source = source;
        _def = services.LoadLogListDefinition(strict: false);

        // Builds one option per enum member, with a resource key made of the prefix plus the
        // member name.
        Papers = Enum.GetValues<LogListPaper>()
            .Select(p => new LocalizedOption<LogListPaper>(p, "LogListPaper_" + p)).ToList();
        TextFormats = Enum.GetValues<LogListTextFormat>()
            .Select(f => new LocalizedOption<LogListTextFormat>(f, "LogListFormat_" + f)).ToList();

        AddColumnCommand = new RelayCommand(AddColumn);
        // These can-execute checks are only re-read when `CommandManagerHub.Invalidate` runs,
        // which the `SelectedColumn` setter and `Move` do.
        RemoveColumnCommand = new RelayCommand(RemoveColumn, () => SelectedColumn is not null);
        // Move up is offered only when the selection is not first, and move down only when it is
        // not last. Both need a selection.
        MoveUpCommand = new RelayCommand(() => Move(-1), () => SelectedColumn is not null && Columns.IndexOf(SelectedColumn) > 0);
        MoveDownCommand = new RelayCommand(() => Move(1), () => SelectedColumn is not null && Columns.IndexOf(SelectedColumn) < Columns.Count - 1);
        InsertFieldCommand = new RelayCommand(p => InsertField(p as string), p => p is string && SelectedColumn is not null);

        // Replacing the definition first asks about unsaved edits, and stops if the user cancels
        // or a chosen save fails.
        NewCommand = new RelayCommand(() => { if (ConfirmDiscard()) Load(AppServices.CreateDefaultLogList()); });
        OpenCommand = new RelayCommand(Open);
        SaveCommand = new RelayCommand(() => Save(saveAs: false));
        SaveAsCommand = new RelayCommand(() => Save(saveAs: true));
        UseCommand = new RelayCommand(SaveAndUse);
        UseStandardCommand = new RelayCommand(UseStandard);
        PreviewCommand = new RelayCommand(Preview);
        ExportTextCommand = new RelayCommand(ExportText);

        // `Load` fills the rows and leaves the editor clean, so opening the dialog does not count
        // as an edit.
        Load(_def);
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    public IReadOnlyList<LocalizedOption<LogListPaper>> Papers { get; }
    public IReadOnlyList<LocalizedOption<LogListTextFormat>> TextFormats { get; }
    public static IReadOnlyList<string> FieldNames => LogListBuilder.FieldNames;

    public LogListColumnRow? SelectedColumn
    {
        get => _selectedColumn;
        set
        {
            // Refreshes the enabled state of the remove, move and insert-field commands, which all
            // depend on the selection.
            if (SetProperty(ref _selectedColumn, value))
                CommandManagerHub.Invalidate();
        }
    }

    // ---- 用紙・体裁 ----

    public string Name { get => _def.Name; set => Change(() => _def.Name = value ?? string.Empty); }
    public string Title { get => _def.Title; set => Change(() => _def.Title = value ?? string.Empty); }
    public bool ShowSubtitle { get => _def.ShowSubtitle; set => Change(() => _def.ShowSubtitle = value); }

    public LocalizedOption<LogListPaper>? Paper
    {
        // Maps the stored enum back to its option, giving null if none matches. The setter ignores
        // null so that a cleared selection leaves the definition unchanged.
        get => Papers.FirstOrDefault(p => p.Value == _def.Paper);
        set { if (value is not null) Change(() => _def.Paper = value.Value); }
    }

    public bool Landscape { get => _def.Landscape; set => Change(() => _def.Landscape = value); }
    /// <summary>
    /// Out-of-range input is clamped before it is stored: a margin of 60 becomes 50, and a font
    /// size of 2 becomes 4.
    /// </summary>
    public double MarginMm { get => _def.MarginMm; set => Change(() => _def.MarginMm = Math.Clamp(value, 0, 50)); }
    public string FontFamily { get => _def.FontFamily; set => Change(() => _def.FontFamily = value ?? string.Empty); }
    public double FontSize { get => _def.FontSize; set => Change(() => _def.FontSize = Math.Clamp(value, 4, 40)); }
    public bool Zebra { get => _def.Zebra; set => Change(() => _def.Zebra = value); }
    public bool VerticalLines { get => _def.VerticalLines; set => Change(() => _def.VerticalLines = value); }
    public static IReadOnlyList<string> Encodings { get; } = ["UTF-8", "Shift_JIS"];

    // ---- 絞り込み ----

    public string Condition
    {
        get => _def.Condition ?? string.Empty;
        // A blank or whitespace-only condition is stored as null, and the getter shows it as
        // empty. `ConditionError` is raised as well, so the validation message follows every edit.
        set { Change(() => _def.Condition = string.IsNullOrWhiteSpace(value) ? null : value); OnPropertyChanged(nameof(ConditionError)); }
    }

    public string ConditionError
    {
        get
        {
            // Parses the stored condition again on every read. An empty result means valid, which
            // `Preview` and `ExportText` rely on.
            if (!QslCondition.TryParse(_def.Condition, out _, out var error))
                return error;
            return string.Empty;
        }
    }

    // ---- テキスト出力 ----

    public static IReadOnlyList<string> Aligns { get; } = ["Left", "Center", "Right"];

    public LocalizedOption<LogListTextFormat>? TextFormat
    {
        get => TextFormats.FirstOrDefault(f => f.Value == _def.TextFormat);
        set { if (value is not null) Change(() => _def.TextFormat = value.Value); }
    }

    public string TextEncoding
    {
        get => _def.TextEncoding;
        // An empty choice falls back to UTF-8, so the stored encoding is never empty through this
        // setter.
        set => Change(() => _def.TextEncoding = string.IsNullOrEmpty(value) ? "UTF-8" : value);
    }

    public bool TextHeader { get => _def.TextHeader; set => Change(() => _def.TextHeader = value); }

    // ---- 状態 ----

    private string _status = string.Empty;
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public bool IsDirty
    {
        get => _dirty;
        // The status line includes the modified mark, so it is rebuilt only when the flag actually
        // flips.
        private set { if (SetProperty(ref _dirty, value)) UpdateStatus(); }
    }

    // ---- コマンド ----

    public RelayCommand AddColumnCommand { get; }
    public RelayCommand RemoveColumnCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    public RelayCommand InsertFieldCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveAsCommand { get; }
    public RelayCommand UseCommand { get; }
    public RelayCommand UseStandardCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand ExportTextCommand { get; }

    /// <summary>列クラス（行）の編集からも未保存マークを立てるための口。</summary>
    internal void MarkDirty() => IsDirty = true;

    /// <summary>
    /// The property name comes from the calling setter, so each setter raises its own change
    /// notification.
    /// </summary>
    private void Change(Action apply, [CallerMemberName] string? name = null)
    {
        // Snapshots the definition as JSON. Assigning a value equal to the current one, or one
        // that clamps to it, notifies but does not mark the editor dirty.
        var before = _def.ToJson();
        apply();
        OnPropertyChanged(name);
        if (_def.ToJson() != before)
            IsDirty = true;
    }

    // ---- 列の編集 ----

    private void AddColumn()
    {
        // Inserts after the selected row, or at the end when nothing is selected. With row 2
        // selected, the new row lands at index 3.
        var index = SelectedColumn is null ? Columns.Count : Columns.IndexOf(SelectedColumn) + 1;
        var row = new LogListColumnRow(this, new LogListColumn
        {
            Header = "Call", Template = "{Call}", WidthMm = 20, Chars = 10
        });
        Columns.Insert(index, row);
        SelectedColumn = row;
        IsDirty = true;
    }

    private void RemoveColumn()
    {
        if (SelectedColumn is not { } column)
            return;
        var index = Columns.IndexOf(column);
        Columns.Remove(column);
        // Selects the row that now sits at the removed index, or the new last row. Removing index
        // 4 of 5 leaves 4 rows, and index 3 is selected.
        SelectedColumn = Columns.Count == 0 ? null : Columns[Math.Min(index, Columns.Count - 1)];
        IsDirty = true;
    }

    private void Move(int delta)
    {
        if (SelectedColumn is not { } column)
            return;
        var index = Columns.IndexOf(column);
        var target = index + delta;
        if (target < 0 || target >= Columns.Count)
            return;
        Columns.Move(index, target);
        // The selection is the same object as before, so the explicit `Invalidate` below is what
        // refreshes the up and down availability for its new position.
        SelectedColumn = column;
        IsDirty = true;
        CommandManagerHub.Invalidate();
    }

    private void InsertField(string? name)
    {
        if (string.IsNullOrEmpty(name) || SelectedColumn is not { } column)
            return;
        // Appends the field placeholder, adding a space unless the template is empty or already
        // ends with one. For example, "{Call}" plus Band gives "{Call} {Band}". Assigning through
        // the row marks the editor dirty.
        column.Template = (column.Template.Length == 0 || column.Template.EndsWith(' ')
            ? column.Template : column.Template + " ") + "{" + name + "}";
    }

    // ---- 読み書き ----

    public LogListDefinition BuildDefinition()
    {
        // Clones both the settings and every row model, so the result shares no objects with the
        // editor and later edits do not leak into it.
        var def = _def.Clone();
        def.Columns = Columns.Select(c => c.Model.Clone()).ToList();
        return def;
    }

    private void Load(LogListDefinition def)
    {
        // The passed definition is kept as it is, while its columns are cloned into rows.
        _def = def;
        Columns.Clear();
        foreach (var column in def.Columns)
            Columns.Add(new LogListColumnRow(this, column.Clone()));
        SelectedColumn = Columns.FirstOrDefault();
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);
        // Setting the field directly skips the `IsDirty` setter. The explicit notification and
        // `UpdateStatus` then run once, after the new state is in place.
        _dirty = false;
        OnPropertyChanged(nameof(IsDirty));
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var current = _def.FilePath;
        var file = _services.Settings.LogListDefinitionFile;
        // With no configured file, the standard list is in use, and that matches an unsaved
        // definition. Otherwise full paths are compared, ignoring case.
        var inUse = string.IsNullOrWhiteSpace(file)
            ? current is null
            : current is not null
              && string.Equals(Path.GetFullPath(current), Path.GetFullPath(file),
                  StringComparison.OrdinalIgnoreCase);

        var shownPath = current ?? L["LogList_NotSaved"];
        Status = (inUse ? L.Format("LogList_StatusInUse", shownPath) : L.Format("LogList_Status", shownPath))
                 + (IsDirty ? "  " + L["LogList_Modified"] : string.Empty);
    }

    private const string Filter = "HamlogEx log list (*.hxlist.json)|*.hxlist.json|JSON|*.json|All files|*.*";

    private void Open()
    {
        if (!ConfirmDiscard())
            return;
        var path = _services.Dialogs.OpenFile(L["LogList_Open"], Filter, true);
        if (path is null)
            return;
        try
        {
            // Read failures of the listed kinds are shown to the user and leave the current
            // definition untouched. Other exceptions propagate.
            Load(LogListDefinition.Load(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidDataException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <returns>保存したら true。</returns>
    private bool Save(bool saveAs)
    {
        var path = _def.FilePath;
        // A new path is asked for on save-as, or when the definition has never been saved.
        // Otherwise it is written back to its own file.
        if (saveAs || path is null)
        {
            Directory.CreateDirectory(AppServices.PrintDefinitionDirectory);
            // The suggested name is the list name with invalid file-name characters removed, so
            // "A/B" becomes "AB". A blank name gives "loglist".
            var name = string.Concat((string.IsNullOrWhiteSpace(_def.Name) ? "loglist" : _def.Name)
                .Split(Path.GetInvalidFileNameChars()));
            path = _services.Dialogs.SaveFile(L["LogList_SaveAs"], Filter,
                Path.Combine(AppServices.PrintDefinitionDirectory, name + ".hxlist.json"));
            if (path is null)
                return false;
            // A chosen path without a JSON extension gets one, so "mylist" becomes
            // "mylist.hxlist.json".
            if (!path.EndsWith(".hxlist.json", StringComparison.OrdinalIgnoreCase)
                && !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                path += ".hxlist.json";
        }

        try
        {
            var def = BuildDefinition();
            def.Save(path);
            // Reloading the saved copy makes it the working definition and clears the dirty flag.
            Load(def);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>保存してログリストで使う。</summary>
    private void SaveAndUse()
    {
        // Unsaved or never-saved edits are written first. A cancelled or failed save leaves the
        // settings unchanged.
        if (IsDirty || _def.FilePath is null)
        {
            if (!Save(saveAs: false))
                return;
        }
        _services.Settings.LogListDefinitionFile = _def.FilePath ?? string.Empty;
        TrySaveSettings();
        UpdateStatus();
        // Replaces the status that `UpdateStatus` just set with a confirmation naming the list.
        Status = L.Format("LogList_NowInUse", _def.Name);
    }

    /// <summary>standard に戻す。</summary>
    private void UseStandard()
    {
        // Clears the configured file so the standard list is used. Unsaved edits stay on screen,
        // and only the status is refreshed.
        _services.Settings.LogListDefinitionFile = string.Empty;
        TrySaveSettings();
        if (!IsDirty)
            Load(AppServices.CreateDefaultLogList());   // standard の内容を直ちに見せる
        else
            UpdateStatus();
    }

    private void TrySaveSettings()
    {
        try
        {
            // Settings write failures are reported instead of thrown, so the command handlers that
            // call this never see them.
            _services.SaveSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    /// <returns>未保存の編集を捨ててよければ true（保存を選んで失敗したら false）。</returns>
    public bool ConfirmDiscard()
    {
        if (!IsDirty)
            return true;
        var answer = _services.Dialogs.AskYesNoCancel(L["LogList_SaveChanges"]);
        // Yes saves and succeeds only if the save does. No discards. Cancel, or a null answer,
        // keeps the edits.
        return answer switch
        {
            true => Save(saveAs: false),
            false => true,
            _ => false,
        };
    }

    private void Preview()
    {
        var def = BuildDefinition();
        // An invalid filter stops preview and export with the parse message rather than producing
        // output.
        if (ConditionError.Length > 0)
        {
            _services.Dialogs.ShowError(ConditionError);
            return;
        }
        _services.Printer.PrintLog(_source(), def, _services.CreateRenderContext(asOriginal: false), preview: true);
    }

    private void ExportText()
    {
        if (ConditionError.Length > 0)
        {
            _services.Dialogs.ShowError(ConditionError);
            return;
        }
        LogListExport.Export(_services, BuildDefinition(), _source());
    }
}

/// <summary>ログリストの定義に従ってテキストへ書き出す。</summary>
public static class LogListExport
{
    public static void Export(AppServices services, LogListDefinition def, IReadOnlyList<Qso> qsos)
    {
        var L = LocalizationManager.Instance;
        // TSV output gets a .txt extension but its filter also lists .tsv. Any other format falls
        // back to plain .txt.
        var (ext, filter) = def.TextFormat switch
        {
            LogListTextFormat.Csv => (".csv", "CSV (*.csv)|*.csv|All files|*.*"),
            LogListTextFormat.Tsv => (".txt", "Text (*.txt;*.tsv)|*.txt;*.tsv|All files|*.*"),
            _ => (".txt", "Text (*.txt)|*.txt|All files|*.*"),
        };
        var name = string.Concat((string.IsNullOrWhiteSpace(def.Name) ? "loglist" : def.Name)
            .Split(Path.GetInvalidFileNameChars()));
        // Only a file name is suggested, with no directory, unlike the definition save dialog.
        var path = services.Dialogs.SaveFile(L["LogList_ExportText"], filter, name + ext);
        if (path is null)
            return;
        try
        {
            var context = services.CreateRenderContext(asOriginal: false);
            var rows = LogListBuilder.BuildRows(def, qsos, context);
            // Rows are built from the definition and the current QSOs, then written in the
            // definition's encoding. A `FormatException` raised along the way is reported the same
            // way as file errors.
            File.WriteAllText(path, LogListBuilder.ToText(def, rows), LogListBuilder.GetEncoding(def));
            services.Dialogs.ShowInfo(L.Format("LogList_Exported", rows.Count, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            services.Dialogs.ShowError(ex.Message);
        }
    }
}

/// <summary>ログリストの列クラスを 1 行として編集する行。変更はすぐに定義へ入る。</summary>
public sealed class LogListColumnRow : ObservableObject
{
    /// <summary>
    /// Receives `MarkDirty` calls when a real column edit happens.
    /// </summary>
    private readonly LogListEditorViewModel _owner;

    public LogListColumnRow(LogListEditorViewModel owner, LogListColumn model)
    {
        _owner = owner;
        Model = model;
    }

    /// <summary>
    /// The column object being edited. Setters write straight into it, and `BuildDefinition` clones
    /// it when saving.
    /// </summary>
    public LogListColumn Model { get; }

    public string Header { get => Model.Header; set => Set(() => Model.Header = value ?? string.Empty); }
    public string Template { get => Model.Template; set => Set(() => Model.Template = value ?? string.Empty); }
    /// <summary>
    /// Width is clamped to 0–400 and character count to 0–200. An empty alignment becomes "Left".
    /// </summary>
    public double WidthMm { get => Model.WidthMm; set => Set(() => Model.WidthMm = Math.Clamp(value, 0, 400)); }
    public int Chars { get => Model.Chars; set => Set(() => Model.Chars = Math.Clamp(value, 0, 200)); }
    public string Align { get => Model.Align; set => Set(() => Model.Align = string.IsNullOrEmpty(value) ? "Left" : value); }
    public bool Mono { get => Model.Mono; set => Set(() => Model.Mono = value); }
    public bool Bold { get => Model.Bold; set => Set(() => Model.Bold = value); }

    private void Set(Action apply, [CallerMemberName] string? name = null)
    {
        // Serializes the column before and after the edit, and marks the owner dirty only when the
        // JSON differs.
        var before = JsonSerializer.Serialize(Model);
        apply();
        OnPropertyChanged(name);
        if (JsonSerializer.Serialize(Model)
            != before)
            _owner.MarkDirty();
    }
}
