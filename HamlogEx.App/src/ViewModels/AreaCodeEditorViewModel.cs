/*
 * Keeps an editable copy of the area code table: each AreaCodeRow holds one stored record as text
 * fields, with IsNew and IsDirty flags, and raises Edited on every real change. The editor keeps
 * every row in a master list, and Rows holds only the rows that pass the current filters.
 * Deletions are held as the codes the rows were stored under. Save sends the dirty rows and those
 * codes to the database in one call. CSV import and the bundled list write straight to the
 * database and then rebuild the rows, so they first ask what to do with unsaved work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// One editable area_code row.  Code is the key and can only be edited until the
/// row is saved; Kind is the type code (JCC/JCG/Ku/Town or user-defined);
/// coordinates are decimal degrees kept as text so partially typed values survive.
/// A non-empty Deleted marks the record as deleted.
/// </summary>
public sealed class AreaCodeRow : ObservableObject
{
    private string _code;
    private string _name;
    private string _kind;
    private string _latitude;
    private string _longitude;
    private string _deleted;

    public AreaCodeRow(AreaCode c, bool isNew = false)
    {
        _code = c.Code;
        _name = c.Name;
        _kind = c.Kind;
        // Prints up to six decimals and drops trailing zeros, so 35.5 becomes "35.5"; a missing
        // coordinate becomes empty text.
        _latitude = c.Latitude?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty;
        _longitude = c.Longitude?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty;
        _deleted = c.Deleted ?? string.Empty;
        // The key the record had when the row was made or last saved; DeleteSelected queues this
        // value for removal.
        OriginalCode = c.Code;
        IsNew = isNew;
        // New rows start dirty, so Save writes them and HasChanges is true even before any field
        // is typed.
        IsDirty = isNew;
    }

    public string OriginalCode { get; private set; }
    public bool IsNew { get; private set; }
    public bool IsDirty { get; private set; }

    public bool CanEditCode => IsNew;

    public string Code
    {
        get => _code;
        set
        {
            // Once a row is saved its code is locked; the new value is dropped with no change
            // notice.
            if (!IsNew)
            {
                return;
            }
            // Stored trimmed and upper-cased, so " 1001a " becomes "1001A"; Touch runs only when
            // the stored text actually changes.
            if (SetProperty(ref _code, (value ?? string.Empty).Trim().ToUpperInvariant()))
            {
                Touch();
            }
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            // Only null is turned into empty text here; spaces are kept while typing and trimmed
            // by Validate and ToModel.
            if (SetProperty(ref _name, value ?? string.Empty))
            {
                Touch();
            }
        }
    }

    public string Kind
    {
        get => _kind;
        set
        {
            if (SetProperty(ref _kind, (value ?? string.Empty).Trim()))
            {
                Touch();
            }
        }
    }

    public string Latitude
    {
        get => _latitude;
        set
        {
            if (SetProperty(ref _latitude, (value ?? string.Empty).Trim()))
            {
                Touch();
            }
        }
    }

    public string Longitude
    {
        get => _longitude;
        set
        {
            if (SetProperty(ref _longitude, (value ?? string.Empty).Trim()))
            {
                Touch();
            }
        }
    }

    public string Deleted
    {
        get => _deleted;
        set
        {
            if (SetProperty(ref _deleted, (value ?? string.Empty).Trim()))
            {
                Touch();
            }
        }
    }

    public bool IsDeleted => Deleted.Length > 0;

    /// <summary>
    /// Empty text makes TryCoordinate return true with a null value, so the HasValue checks are
    /// needed; both must parse within range and be present.
    /// </summary>
    public bool HasLocation => TryCoordinate(Latitude, 90, out double? lat) && lat.HasValue
                               && TryCoordinate(Longitude, 180, out double? lon) && lon.HasValue;

    public event EventHandler? Edited;

    /// <summary>
    /// IsDeleted and HasLocation are computed from the fields, so their change notices go out with
    /// every edit; Edited lets the editor refresh its status and commands.
    /// </summary>
    private void Touch()
    {
        IsDirty = true;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsDeleted));
        OnPropertyChanged(nameof(HasLocation));
        Edited?.Invoke(this, EventArgs.Empty);
    }

    public void MarkSaved()
    {
        // Clearing IsNew locks the code and stops ApplyFilter from always showing the row;
        // OriginalCode now follows the code just written.
        IsNew = false;
        IsDirty = false;
        OriginalCode = Code;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanEditCode));
    }

    /// <summary>
    /// True when the text parses to a finite value inside the given limit,
    /// or when it is empty (a record with no location at all is legal).
    /// </summary>
    public static bool TryCoordinate(string text, double limit, out double? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // Example: "-33.5" with limit 90 gives true and -33.5, "91" gives false, and "abc" gives
        // false.
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            || Math.Abs(d) > limit)
        {
            return false;
        }
        value = d;
        return true;
    }

    /// <summary>
    /// Null when the row is a complete record; otherwise a localized reason to
    /// show to the user.
    /// </summary>
    public string? Validate()
    {
        LocalizationManager l = LocalizationManager.Instance;
        if (Code.Length == 0)
        {
            return l["AreaCode_ErrEmptyCode"];
        }
        if (Name.Trim().Length == 0)
        {
            return l.Format("AreaCode_ErrEmptyName", Code);
        }
        // Checks run in order and only the first failure is reported; a latitude without a
        // longitude, or the reverse, fails as well.
        if (!TryCoordinate(Latitude, 90, out double? lat) || !TryCoordinate(Longitude, 180, out double? lon)
            || lat.HasValue != lon.HasValue)
        {
            return l.Format("AreaCode_ErrLocation", Code);
        }
        return null;
    }

    public AreaCode ToModel()
    {
        // Return values are ignored: text that does not parse becomes null here, so the result is
        // only sound for rows that pass Validate.
        TryCoordinate(Latitude, 90, out double? lat);
        TryCoordinate(Longitude, 180, out double? lon);
        // An empty Deleted is stored as null.
        return new AreaCode(Code, Name.Trim(), Kind, lat, lon, IsDeleted ? Deleted : null);
    }
}

/// <summary>
/// The area code editor.  It is not tied to the current log and edits
/// <see cref="LogDatabase.AreaCodes"/> directly: rows can be added, changed and
/// removed, imported from and exported to CSV, or reloaded from the bundled list.
/// </summary>
public sealed class AreaCodeEditorViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;
    /// <summary>
    /// Every loaded and added row, whatever the filters; Rows is rebuilt from this list.
    /// </summary>
    private readonly List<AreaCodeRow> _all = new();
    /// <summary>
    /// Codes of stored rows removed since the last save; new rows never go here because they were
    /// never stored.
    /// </summary>
    private readonly List<string> _removed = new();
    private string _search = string.Empty;
    private string _kindFilter = string.Empty;
    private bool _showDeleted = true;
    private string _status = string.Empty;
    private bool _onlyWithoutLocation;
    private IReadOnlyList<AreaCodeRow> _selectedRows = Array.Empty<AreaCodeRow>();

    public AreaCodeEditorViewModel(AppServices services, LogDatabase db)
    {
        _services = services;
        _db = db;
        AddCommand = new RelayCommand(Add);
        // The Can-execute checks are read again after each CommandManagerHub.Invalidate call,
        // which is why selection, edits and saves all call it.
        DeleteCommand = new RelayCommand(DeleteSelected, () => _selectedRows.Count > 0);
        SaveCommand = new RelayCommand(() => Save(), () => HasChanges);
        ImportCsvCommand = new RelayCommand(ImportCsv);
        ExportCsvCommand = new RelayCommand(ExportCsv, () => _all.Count > 0);
        LoadBundledCommand = new RelayCommand(LoadBundled);
        Reload();
    }

    public ObservableCollection<AreaCodeRow> Rows { get; } = new();

    public string Search
    {
        get => _search;
        set
        {
            if (SetProperty(ref _search, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public string KindFilter
    {
        get => _kindFilter;
        set
        {
            if (SetProperty(ref _kindFilter, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public bool ShowDeleted
    {
        get => _showDeleted;
        set
        {
            if (SetProperty(ref _showDeleted, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>Shows only rows that still lack coordinates.</summary>
    public bool OnlyWithoutLocation
    {
        get => _onlyWithoutLocation;
        set
        {
            if (SetProperty(ref _onlyWithoutLocation, value))
            {
                ApplyFilter();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool HasChanges => _removed.Count > 0 || _all.Any(r => r.IsDirty);

    /// <summary>True once the table has been saved, imported or reloaded from the bundled list.</summary>
    public bool Changed { get; private set; }

    /// <summary>Choices for the kind filter; the empty entry shows all kinds.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["", "JCC", "JCG", "Ku", "Town"];

    public static IReadOnlyList<string> KindValues { get; } = ["JCC", "JCG", "Ku", "Town"];

    public RelayCommand AddCommand { get; }

    public RelayCommand DeleteCommand { get; }

    public RelayCommand SaveCommand { get; }

    public RelayCommand ImportCsvCommand { get; }

    public RelayCommand ExportCsvCommand { get; }

    public RelayCommand LoadBundledCommand { get; }

    private static LocalizationManager L => LocalizationManager.Instance;

    public void SetSelectedRows(IEnumerable<AreaCodeRow> rows)
    {
        // Takes a copy, so later changes to the caller's sequence do not alter the selection.
        _selectedRows = rows.ToList();
        CommandManagerHub.Invalidate();
    }

    private void Reload()
    {
        // Rows being thrown away are unhooked first, so they no longer update the status.
        foreach (AreaCodeRow row in _all)
        {
            row.Edited -= OnRowEdited;
        }
        _all.Clear();
        // Pending deletions are dropped too; ImportCsv and LoadBundled call ConfirmDiscard before
        // they reach this.
        _removed.Clear();
        foreach (AreaCode c in _db.AreaCodes.All())
        {
            AreaCodeRow row = new(c);
            row.Edited += OnRowEdited;
            _all.Add(row);
        }
        ApplyFilter();
    }

    private void OnRowEdited(object? sender, EventArgs e)
    {
        UpdateStatus();
        CommandManagerHub.Invalidate();
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        string search = Search.Trim();
        foreach (AreaCodeRow r in _all)
        {
            // Unsaved new rows skip every filter, so a row just added never vanishes while its
            // fields are empty.
            if (r.IsNew)
            {
                Rows.Add(r);
                continue;   // unsaved additions are always shown
            }
            if (KindFilter.Length > 0 && !r.Kind.Equals(KindFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!ShowDeleted && r.IsDeleted)
            {
                continue;
            }
            if (OnlyWithoutLocation && r.HasLocation)
            {
                continue;
            }
            // A row matches the search by a code prefix or by a name substring, both
            // case-insensitive: "12" matches code "1201" or any name containing "12".
            if (search.Length > 0
                && !r.Code.StartsWith(search, StringComparison.OrdinalIgnoreCase)
                && !r.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Rows.Add(r);
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Arguments are the visible count, the total count, the rows with a location and the
        // deleted rows; the unsaved note is added while HasChanges is true.
        Status = L.Format("AreaCode_Status", Rows.Count, _all.Count,
                          _all.Count(r => r.HasLocation), _all.Count(r => r.IsDeleted))
                 + (HasChanges ? "  " + L["AreaCode_Unsaved"] : string.Empty);
    }

    private void Add()
    {
        // A blank row with kind JCC goes at the top of both lists, and RowAdded is raised only
        // after it is in Rows.
        AreaCodeRow row = new(new AreaCode(string.Empty, string.Empty, "JCC"), isNew: true);
        row.Edited += OnRowEdited;
        _all.Insert(0, row);
        Rows.Insert(0, row);
        RowAdded?.Invoke(this, row);
        UpdateStatus();
        CommandManagerHub.Invalidate();
    }

    /// <summary>Raised with each newly added row.</summary>
    public event EventHandler<AreaCodeRow>? RowAdded;

    private void DeleteSelected()
    {
        // Copied because _selectedRows is replaced at the end of the loop.
        List<AreaCodeRow> selected = _selectedRows.ToList();
        if (selected.Count == 0)
        {
            return;
        }
        if (!_services.Dialogs.Confirm(L.Format("AreaCode_DeleteConfirm", selected.Count)))
        {
            return;
        }
        foreach (AreaCodeRow row in selected)
        {
            row.Edited -= OnRowEdited;
            _all.Remove(row);
            Rows.Remove(row);
            if (!row.IsNew)
            {
                _removed.Add(row.OriginalCode);
            }
        }
        _selectedRows = Array.Empty<AreaCodeRow>();
        UpdateStatus();
        CommandManagerHub.Invalidate();
    }

    public bool Save()
    {
        // Only dirty rows are validated, and the first invalid row stops the save before anything
        // is written.
        List<AreaCodeRow> dirty = _all.Where(r => r.IsDirty).ToList();
        foreach (AreaCodeRow row in dirty)
        {
            if (row.Validate() is { } reason)
            {
                _services.Dialogs.ShowError(reason);
                return false;
            }
        }
        // Duplicates are checked across all rows, not only dirty ones, ignoring case.
        IGrouping<string, AreaCodeRow>? dup = _all.GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
                                                  .FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            _services.Dialogs.ShowError(L.Format("AreaCode_ErrDuplicate", dup.Key));
            return false;
        }
        try
        {
            // Changes and removals go in one call; on a database or invalid-operation error
            // nothing is marked saved, so the rows stay dirty and the removals stay queued for
            // another try.
            _db.AreaCodes.SaveChanges(dirty.Select(r => r.ToModel()).ToList(), _removed.ToList());
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            _services.Dialogs.ShowError(ex.Message);
            return false;
        }
        foreach (AreaCodeRow row in dirty)
        {
            row.MarkSaved();
        }
        // Counts both writes and removals, for example 3 edited rows and 2 deletions report 5.
        int saved = dirty.Count + _removed.Count;
        _removed.Clear();
        Changed = true;
        UpdateStatus();
        // The status is rebuilt first, so the saved message is placed in front of the new counts.
        Status = L.Format("AreaCode_Saved", saved) + "  " + Status;
        CommandManagerHub.Invalidate();
        return true;
    }

    /// <summary>
    /// Asks about unsaved work before discarding it — for import/bundled, and for
    /// the window closing.  True when the caller may go ahead.
    /// </summary>
    public bool ConfirmDiscard()
    {
        if (!HasChanges)
        {
            return true;
        }
        // Yes proceeds only if the save succeeds, No discards the work, and Cancel stops the
        // caller.
        return _services.Dialogs.AskYesNoCancel(L["AreaCode_SaveChanges"]) switch
        {
            true => Save(),
            false => true,
            null => false
        };
    }

    private void ImportCsv()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        string? path = _services.Dialogs.OpenFile(L["Dlg_ImportAreaCodes"], "CSV|*.csv;*.txt|All files|*.*", true);
        if (path is null)
        {
            return;
        }
        try
        {
            int n = _db.AreaCodes.ImportCsv(path);
            Changed = true;
            // The database has changed, so the rows are rebuilt from it; local edits were already
            // settled by ConfirmDiscard.
            Reload();
            Status = L.Format("Msg_AreaCodesImported", n) + "  " + Status;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    private void ExportCsv()
    {
        string? path = _services.Dialogs.SaveFile(L["AreaCode_Export"], "CSV|*.csv", "areacodes.csv");
        if (path is null)
        {
            return;
        }
        try
        {
            // Only rows visible under the current filters are written, and rows that fail Validate
            // are skipped without notice.
            _db.AreaCodes.ExportCsv(path, Rows.Where(r => r.Validate() is null).Select(r => r.ToModel()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }

    private void LoadBundled()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        // Cancel stops here; Yes replaces the table and No merges, keeping stored locations.
        if (_services.Dialogs.AskYesNoCancel(L["AreaCode_LoadBundledConfirm"]) is not { } replace)
        {
            return;
        }
        try
        {
            AreaCodeMergeMode mode = replace ? AreaCodeMergeMode.Replace : AreaCodeMergeMode.MergeKeepLocation;
            int n = _db.AreaCodes.ImportBundled(mode);
            Changed = true;
            Reload();
            Status = L.Format("AreaCode_BundledLoaded", n) + "  " + Status;
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or IOException)
        {
            _services.Dialogs.ShowError(ex.Message);
        }
    }
}
