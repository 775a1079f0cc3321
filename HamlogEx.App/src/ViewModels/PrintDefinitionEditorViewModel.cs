/*
 * Lets the user edit a print definition in place, with undo built from whole-definition JSON
 * snapshots. Every change from the property setters, the element view models, nudges and commands
 * goes through Edit. Edit pushes the current JSON onto the undo stack, clears redo, applies the
 * change, then refreshes Issues and command states and raises RenderRequested. Undo and redo swap
 * snapshots between the two stacks and rebuild the element list with Reload, keeping the file path
 * and the selected position. A drag pushes one snapshot at BeginDrag and reapplies geometry from
 * the drag-start element on each update until EndDrag. IsDirty compares the current JSON with the
 * JSON last loaded, opened or saved.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// 印刷定義（*.hxprint.json）のレイアウトエディタ。要素の追加・移動・書式の変更を
/// 元に戻す履歴つきで受け付け、保存したファイルのパスを <see cref="CloseRequested"/> で返す。
/// </summary>
public sealed class PrintDefinitionEditorViewModel : ObservableObject
{
    private const string Filter = "HamlogEx print definition (*.hxprint.json)|*.hxprint.json|JSON|*.json";

    private readonly AppServices _services;
    /// <summary>
    /// Each entry is a full JSON snapshot of Definition taken before a change.
    /// </summary>
    private readonly Stack<string> _undo = new();
    /// <summary>
    /// Holds snapshots of the state that undo moved away from.
    /// </summary>
    private readonly Stack<string> _redo = new();
    private PrintElementViewModel? _selected;
    /// <summary>
    /// Baseline JSON for IsDirty, updated only after a successful open or save.
    /// </summary>
    private string _savedJson;
    private double _zoom = 1;
    private double _gridMm = 1;
    private bool _snapToGrid = true;
    /// <summary>
    /// True between BeginDrag and EndDrag, so Edit skips pushing a snapshot for each intermediate
    /// drag update.
    /// </summary>
    private bool _dragging;

    public PrintDefinitionEditorViewModel(AppServices services, PrintDefinition definition)
    {
        _services = services;
        Definition = definition;
        // Taken at construction so a freshly opened editor is not dirty.
        _savedJson = definition.ToJson();
        QslRenderContext c = services.CreateRenderContext();
        // Copies the station fields from a fresh render context and forces hidden elements and
        // placeholders to be drawn, so every element is visible in the preview.
        PreviewContext = new QslRenderContext
        {
            MyCallsign = c.MyCallsign, MyQth = c.MyQth, MyName = c.MyName, MyGrid = c.MyGrid,
            ZoneName = c.ZoneName, ToDisplayTime = c.ToDisplayTime, RigAnt = c.RigAnt, UserLists = c.UserLists,
            ShowHiddenElements = true, ShowPlaceholders = true,
        };

        // Save runs with close true here, so a successful save also raises CloseRequested.
        SaveCommand = new RelayCommand(() => Save());
        OpenCommand = new RelayCommand(Open);
        ZoomInCommand = new RelayCommand(() => Zoom *= 1.25);
        ZoomOutCommand = new RelayCommand(() => Zoom /= 1.25);
        // Undo pops from the undo stack and pushes the current state onto redo, and redo does the
        // reverse. Their availability follows the stack counts and is re-evaluated whenever
        // Changed invalidates commands.
        UndoCommand = new RelayCommand(() => Step(_undo, _redo), () => _undo.Count > 0);
        RedoCommand = new RelayCommand(() => Step(_redo, _undo), () => _redo.Count > 0);
        AddCommand = new RelayCommand(p => Add((PrintElementType)p!), p => p is PrintElementType);
        DuplicateCommand = new RelayCommand(Duplicate, () => Selected is not null);
        DeleteCommand = new RelayCommand(Delete, () => Selected is not null);
        // Appends "{name}" to the selected Text or QrCode element, so a parameter Call turns "TO "
        // into "TO {Call}". The change goes through the element's Text setter and is therefore
        // undoable.
        InsertPlaceholderCommand = new RelayCommand(
            p => Selected!.Text += "{" + p + "}",
            p => p is string && Selected is { Model.Type: PrintElementType.Text or PrintElementType.QrCode });
        // Adds a space only when a condition already exists. For example, "" plus Band gives
        // "Band", and "Band" plus Mode gives "Band Mode".
        InsertConditionCommand = new RelayCommand(
            p => Selected!.Condition = (Selected.Condition.Length == 0 ? string.Empty : Selected.Condition + " ") + p,
            p => p is string && Selected is not null);
        ApplyPresetCommand = new RelayCommand(p => ApplyPreset((PagePreset)p!), p => p is PagePreset);
        // Builds the element view models and raises notifications for every property before the
        // window first shows.
        Reload();
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>プレビューの描き直しが要るとき。</summary>
    public event EventHandler? RenderRequested;

    /// <summary>保存して閉じるとき（保存したパス）。</summary>
    public event EventHandler<string>? CloseRequested;

    /// <summary>
    /// Replaced by a new instance on undo, redo and open, so the element view models are rebuilt
    /// then; they wrap model objects of the instance that was current when they were made.
    /// </summary>
    public PrintDefinition Definition { get; private set; }

    /// <summary>見本の交信（1 面に載せる件数分）。</summary>
    public QslItem PreviewItem => new(PrintLayout.CreateSampleQsos(Math.Max(1, Definition.MaxQsosPerItem)));

    /// <summary>条件に関係なく全要素を見せる描画条件。</summary>
    public QslRenderContext PreviewContext { get; }

    public ObservableCollection<PrintElementViewModel> Elements { get; } = [];

    public PrintElementViewModel? Selected
    {
        get => _selected;
        set
        {
            // Runs only when the selection really changes: it re-evaluates Duplicate, Delete and
            // the insert commands and redraws the preview to show the new selection.
            if (!SetProperty(ref _selected, value)) return;
            CommandManagerHub.Invalidate();
            RenderRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Clamped before storing and not part of the definition, so zoom is never undone. Zooming in
    /// from 1 by 1.25 gives about 7.45 after nine steps, and the tenth step, about 9.31, is clamped
    /// to 8.
    /// </summary>
    public double Zoom { get => _zoom; set => SetProperty(ref _zoom, Math.Clamp(value, 0.25, 8)); }
    public double GridMm { get => _gridMm; set => SetProperty(ref _gridMm, Math.Clamp(value, 0.5, 20)); }
    public bool SnapToGrid { get => _snapToGrid; set => SetProperty(ref _snapToGrid, value); }

    /// <summary>
    /// Recomputed on every read, so undoing back to the saved state makes the editor clean again.
    /// </summary>
    public bool IsDirty => Definition.ToJson() != _savedJson;

    public static IReadOnlyList<PagePreset> Presets => PagePreset.All;
    public static IReadOnlyList<string> PlaceholderNames => QslPlaceholders.Names;
    public static IReadOnlyList<string> ConditionFields => QslCondition.FieldNames;

    /// <summary>レイアウトの点検結果（はみ出し・不明な置換語など）。</summary>
    public IReadOnlyList<string> Issues => PrintLayout.Validate(Definition)
        .Select(i => (i.ElementIndex >= 0 ? $"#{i.ElementIndex + 1} " : string.Empty)
                     + L["PdIssue_" + i.Kind] + (i.Detail.Length > 0 ? "  " + i.Detail : string.Empty))
        .ToList();

    // ---- 定義（用紙・面付け） ----

    public string Name { get => Definition.Name; set => Set(() => Definition.Name = value ?? string.Empty); }
    /// <summary>
    /// Each page setting goes through Set, which makes it one undo step and notifies the setter's
    /// own property name.
    /// </summary>
    public double PageWidthMm { get => Definition.PageWidthMm; set => Set(() => Definition.PageWidthMm = value); }
    public double PageHeightMm { get => Definition.PageHeightMm; set => Set(() => Definition.PageHeightMm = value); }
    /// <summary>
    /// Columns and Rows never go below 1.
    /// </summary>
    public int Columns { get => Definition.Columns; set => Set(() => Definition.Columns = Math.Max(1, value)); }
    public int Rows { get => Definition.Rows; set => Set(() => Definition.Rows = Math.Max(1, value)); }
    public double OffsetXMm { get => Definition.OffsetXMm; set => Set(() => Definition.OffsetXMm = value); }
    public double OffsetYMm { get => Definition.OffsetYMm; set => Set(() => Definition.OffsetYMm = value); }
    public double CellWidthMm { get => Definition.CellWidthMm; set => Set(() => Definition.CellWidthMm = Math.Max(0, value)); }
    public double CellHeightMm { get => Definition.CellHeightMm; set => Set(() => Definition.CellHeightMm = Math.Max(0, value)); }
    public double GapXMm { get => Definition.GapXMm; set => Set(() => Definition.GapXMm = value); }
    public double GapYMm { get => Definition.GapYMm; set => Set(() => Definition.GapYMm = value); }
    public int MaxQsosPerItem { get => Definition.MaxQsosPerItem; set => Set(() => Definition.MaxQsosPerItem = Math.Max(1, value)); }
    public string FontFamily { get => Definition.FontFamily; set => Set(() => Definition.FontFamily = value ?? string.Empty); }
    /// <summary>
    /// For example, 100 is stored as 200 and 8000 as 6000.
    /// </summary>
    public int ImageWidthPx { get => Definition.ImageWidthPx; set => Set(() => Definition.ImageWidthPx = Math.Clamp(value, 200, 6000)); }
    public string BackgroundImage
    {
        get => Definition.BackgroundImage ?? string.Empty;
        // A blank path is stored as null, while the getter shows empty text.
        set => Set(() => Definition.BackgroundImage = string.IsNullOrWhiteSpace(value) ? null : value);
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand ZoomInCommand { get; }
    public RelayCommand ZoomOutCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RedoCommand { get; }
    public RelayCommand AddCommand { get; }
    public RelayCommand DuplicateCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand InsertPlaceholderCommand { get; }
    public RelayCommand InsertConditionCommand { get; }
    public RelayCommand ApplyPresetCommand { get; }

    /// <summary>1 回の変更（履歴に積み、描き直す）。ドラッグ中は開始時の 1 段だけを積む。</summary>
    internal void Edit(Action apply)
    {
        // The snapshot is taken before applying, so undo restores the state before the change.
        // During a drag it is skipped because BeginDrag already pushed one.
        if (!_dragging) PushUndo();
        apply();
        Changed();
    }

    private void Set(Action apply, [CallerMemberName] string? name = null)
    {
        Edit(apply);
        // Notifies the calling setter's name after Edit has already raised the common
        // notifications.
        OnPropertyChanged(name);
    }

    public void BeginDrag()
    {
        // Pushes the snapshot and clears redo before setting the flag, so the whole drag undoes as
        // one step.
        PushUndo();
        _dragging = true;
    }

    public void EndDrag() => _dragging = false;

    /// <summary>
    /// ドラッグ中の位置・大きさ。<paramref name="original"/> はドラッグ開始時の要素、
    /// dx/dy はそこからの移動量（mm）。スナップ時は動かす点を方眼に合わせる。
    /// </summary>
    public void DragUpdate(PrintElementViewModel el, PrintElement original, double dxMm, double dyMm,
        PrintDragMode mode, bool snap, MmRect? renderedBounds)
    {
        // Snaps only when the caller asks and SnapToGrid is on; otherwise it rounds to 0.01 mm.
        double S(double v) => snap && SnapToGrid ? PrintLayout.Snap(v, GridMm) : Math.Round(v, 2);
        // Geometry is reset to the drag-start values before the total offset is applied, so each
        // update is absolute, not added onto the previous update.
        PrintElement m = el.Model;
        (m.X, m.Y, m.X2, m.Y2, m.Width, m.Height) = (original.X, original.Y, original.X2, original.Y2, original.Width, original.Height);
        switch (mode)
        {
            case PrintDragMode.Move:
                // The moved position is snapped, and its difference from the original position is
                // the amount moved. The snapped target, not the raw offset, therefore decides
                // where the element lands.
                PrintLayout.Move(m, S(original.X + dxMm) - original.X, S(original.Y + dyMm) - original.Y);
                break;
            // Moves only the line's first point; X2 and Y2 stay as they were at the start.
            case PrintDragMode.LineStart:
                (m.X, m.Y) = (S(original.X + dxMm), S(original.Y + dyMm));
                break;
            // Moves a line's end point to the snapped target.
            case PrintDragMode.ResizeEnd when el.IsLine:
                PrintLayout.ResizeTo(m, S(original.X2 + dxMm), S(original.Y2 + dyMm));
                break;
            // Other elements are resized by their bottom-right corner. The bounds the renderer
            // reported are used when given, otherwise estimated bounds for at least one QSO.
            default:
                MmRect b = renderedBounds ?? PrintLayout.EstimateBounds(original, Math.Max(1, Definition.MaxQsosPerItem));
                PrintLayout.ResizeTo(m, S(b.Right + dxMm), S(b.Bottom + dyMm));
                break;
        }
        // The model was changed directly rather than through the element setters, so every element
        // property is re-notified. Changed then redraws without adding an undo step.
        el.Refresh();
        Changed();
    }

    /// <summary>選択要素を方向キーで動かす。</summary>
    public void Nudge(double dxMm, double dyMm)
    {
        if (Selected is not { } el) return;
        // Each nudge is its own undo step.
        Edit(() => PrintLayout.Move(el.Model, dxMm, dyMm));
        el.Refresh();
    }

    /// <returns>未保存の変更を捨ててよければ true（保存を選んで保存できなければ false）。</returns>
    /// <param name="close">保存したら <see cref="CloseRequested"/> で閉じるか（別のファイルを開く前なら false）。</param>
    public bool ConfirmDiscard(bool close = true)
    {
        if (!IsDirty) return true;
        // Yes saves, and returns false if the save fails or the save dialog is cancelled. No
        // discards the changes. Cancel keeps the editor as it is.
        return _services.Dialogs.AskYesNoCancel(L["Pd_SaveChanges"]) switch
        {
            true => Save(close),
            false => true,
            _ => false,
        };
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Issues));
        CommandManagerHub.Invalidate();
        RenderRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PushUndo()
    {
        // Any new edit clears redo, so redo only replays a chain of undos with no edits in
        // between.
        _undo.Push(Definition.ToJson());
        _redo.Clear();
    }

    private void Step(Stack<string> from, Stack<string> to)
    {
        // The current state goes onto the opposite stack first, so this step can be reversed.
        to.Push(Definition.ToJson());
        // The selection is remembered by position because Reload creates new element view models.
        int index = Selected is null ? -1 : Elements.IndexOf(Selected);
        // The file path is carried over to the restored instance, so a later save still targets
        // the same file.
        string? path = Definition.FilePath;
        Definition = PrintDefinition.FromJson(from.Pop());
        Definition.FilePath = path;
        Reload(index);
    }

    /// <summary>定義から要素一覧を作り直し、全表示を更新する。</summary>
    private void Reload(int selectIndex = -1)
    {
        Elements.Clear();
        foreach (PrintElement e in Definition.Elements) Elements.Add(new PrintElementViewModel(e, this));
        // An out-of-range index leaves nothing selected. The field is set directly, and the
        // blanket notification below covers Selected.
        _selected = selectIndex >= 0 && selectIndex < Elements.Count ? Elements[selectIndex] : null;
        // An empty property name tells bindings that all properties changed.
        OnPropertyChanged(string.Empty);
        Changed();
    }

    private void Add(PrintElementType type)
    {
        PrintElement element = PrintLayout.CreateElement(type, Definition);
        Edit(() => Definition.Elements.Add(element));
        // Selects the newly appended element.
        Reload(Definition.Elements.Count - 1);
    }

    private void Duplicate()
    {
        int index = Elements.IndexOf(Selected!);
        PrintElement copy = Selected!.Model.Clone();
        // The copy is offset by 2 mm right and down before Edit, so it appears next to the
        // original and the offset is not a separate undo step.
        PrintLayout.Move(copy, 2, 2);
        // The copy is inserted directly after the original.
        Edit(() => Definition.Elements.Insert(index + 1, copy));
        Reload(index + 1);
    }

    private void Delete()
    {
        int index = Elements.IndexOf(Selected!);
        Edit(() => Definition.Elements.RemoveAt(index));
        // Keeps the same position selected, or the new last element. For example, deleting index 2
        // of 3 selects index 1, and deleting the only element gives -1, so nothing is selected.
        Reload(Math.Min(index, Definition.Elements.Count - 1));
    }

    private void ApplyPreset(PagePreset p)
    {
        // All page fields change in one Edit, so applying a preset is a single undo step. The gaps
        // are reset to 0 because presets carry none.
        Edit(() =>
        {
            (Definition.PageWidthMm, Definition.PageHeightMm, Definition.Columns, Definition.Rows) =
                (p.PageWidthMm, p.PageHeightMm, p.Columns, p.Rows);
            (Definition.CellWidthMm, Definition.CellHeightMm, Definition.OffsetXMm, Definition.OffsetYMm) =
                (p.CellWidthMm, p.CellHeightMm, p.OffsetXMm, p.OffsetYMm);
            (Definition.GapXMm, Definition.GapYMm) = (0, 0);
        });
        // Set is not used here, so every bound property is notified at once.
        OnPropertyChanged(string.Empty);
    }

    private void Open()
    {
        // close false, so saving the current file before opening another does not close the
        // editor.
        if (!ConfirmDiscard(close: false)) return;
        string? path = _services.Dialogs.OpenFile(L["Dlg_SelectPrintDefinition"], Filter);
        if (path is null) return;
        try
        {
            // If loading fails, the current definition stays untouched.
            Definition = PrintDefinition.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _services.Dialogs.ShowError(L.Format("Pd_OpenFailed", path, ex.Message));
            return;
        }
        // Baseline and history are reset, so undo cannot return to the previous file's content.
        _savedJson = Definition.ToJson();
        _undo.Clear();
        _redo.Clear();
        Reload();
    }

    /// <returns>保存したら true。保存先は定義のファイル、無ければ尋ねる。<paramref name="close"/> なら保存したパスで閉じる。</returns>
    private bool Save(bool close = true)
    {
        string? path = Definition.FilePath;
        if (path is null)
        {
            // The default folder is created so the save dialog can start in it.
            Directory.CreateDirectory(AppServices.PrintDefinitionDirectory);
            // Invalid file-name characters are removed by splitting on them and joining the parts,
            // and a blank name becomes "print". For example, "A/B" becomes "AB".
            string name = string.Concat((string.IsNullOrWhiteSpace(Definition.Name) ? "print" : Definition.Name)
                .Split(Path.GetInvalidFileNameChars()));
            path = _services.Dialogs.SaveFile(L["Pd_SaveAs"], Filter,
                Path.Combine(AppServices.PrintDefinitionDirectory, name + PrintDefinition.FileExtension));
            if (path is null) return false;
            // A name already ending in .json is kept as typed; otherwise the definition extension
            // is appended.
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) path += PrintDefinition.FileExtension;
        }
        try
        {
            Definition.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Dialogs.ShowError(ex.Message);
            return false;
        }
        // The baseline is updated only after the file was written.
        _savedJson = Definition.ToJson();
        if (close) CloseRequested?.Invoke(this, Definition.FilePath!);
        return true;
    }
}
