/*
 * Runs a WPF layout editor that draws a paper-sized preview of a print definition, lays a grid and
 * a hit-test overlay over it, and turns mouse, wheel and keyboard input into view-model calls.
 * View-model render requests and Zoom changes are merged by ScheduleRender into one Render per
 * dispatcher pass. Each Render sizes four layers, rebuilds the rendered item, then redraws the
 * grid and the overlay. Overlay shapes carry a HitTag naming their element and drag mode. Mouse
 * down records a clone and the measured bounds, mouse move sends the total offset in mm to
 * DragUpdate, and mouse up or lost capture ends the drag.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Qsl;
using Path = System.Windows.Shapes.Path;

namespace HamlogEx.App.Views;

/// <summary>
/// QSL 印字定義のレイアウトエディタ。左にオブジェクト一覧、中央に
/// ズーム可能な用紙プレビュー（方眼ガイド・ドラッグ移動・右下隅でのリサイズ）、
/// 右に選択オブジェクトの座標・文言・書式のプロパティを編集する。
/// 編集結果は <see cref="PrintDefinitionEditorViewModel" /> で印刷プレビューに
/// 即時反映され、ユーザー定義ファイルとして保存される。
/// </summary>
public partial class PrintDefinitionEditorWindow : Window
{
    /// <summary>mm 当たりの DIP（Canvas / Line の論理座標単位）。</summary>
    private static readonly double DipPerMm = QslRenderer.Mm(1);

    /// <summary>
    /// Stays true from scheduling until the queued pass runs, so later requests in the same gap add
    /// no second pass.
    /// </summary>
    private readonly PrintDefinitionEditorViewModel _vm;
    private bool _renderPending;

    /// <summary>
    /// Per-drag state: set in OnOverlayMouseDown, used by OnOverlayMouseMove and cleared in
    /// EndDrag.
    /// </summary>
    private PrintElementViewModel? _dragElement;
    /// <summary>
    /// Snapshot of the model at drag start, so every move is computed from this original plus the
    /// total offset, not from the last step.
    /// </summary>
    private PrintElement? _dragOriginal;
    private PrintDragMode _dragMode;
    /// <summary>
    /// Bounds measured at drag start; may be null when the element was not found in the rendered
    /// panel.
    /// </summary>
    private MmRect? _dragBounds;

    /// <summary>
    /// Set only in OnCloseRequested, to the path the view model reports when it asks to close.
    /// </summary>
    public string? ResultPath { get; private set; }

    private Point _dragStart;
    /// <summary>
    /// Stays false until the pointer passes the click threshold, so BeginDrag and EndDrag run only
    /// for real drags.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Set when the view model itself closes the window, so OnClosing skips the unsaved-changes
    /// prompt.
    /// </summary>
    private bool _closeConfirmed;

    public PrintDefinitionEditorWindow(PrintDefinitionEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // Explicit render requests and Zoom changes both go through ScheduleRender, so a burst of
        // edits costs one redraw.
        vm.RenderRequested += (_, _) => ScheduleRender();
        vm.CloseRequested += OnCloseRequested;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        PreviewKeyDown += OnWindowPreviewKeyDown;
        // Render runs first so the layers have their size, then FitToWindow reads the viewport;
        // its Zoom change schedules one more render.
        Loaded += (_, _) =>
        {
            Render();
            FitToWindow();
            Overlay.Focus();    // キーボード操作（方向キー・Delete）を受け取れるように
        };
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrintDefinitionEditorViewModel.Zoom))
        {
            ScheduleRender();
        }
    }

    /// <summary>複数の更新が重なっても描画は 1 回にまとめる。</summary>
    private void ScheduleRender()
    {
        // Five calls before the dispatcher runs still queue only one pass.
        if (_renderPending)
        {
            return;
        }

        _renderPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Render, so a request raised during the render queues a
            // fresh pass instead of being lost.
            _renderPending = false;
            Render();
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>プレビューをテンプレートから描画し、方眼・選択ハイライト・ハンドルを重ねる。</summary>
    private void Render()
    {
        var definition = _vm.Definition;
        // Both sides are at least 1 mm, so a zero or negative cell size still gives a visible
        // surface.
        double w = QslRenderer.Mm(Math.Max(1, definition.EffectiveCellWidthMm));
        double h = QslRenderer.Mm(Math.Max(1, definition.EffectiveCellHeightMm));

        FrameworkElement rendered;
        try
        {
            rendered = QslRenderer.BuildItem(_vm.PreviewItem, definition, _vm.PreviewContext);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            rendered = new TextBlock
            {
                Text = ex.Message,
                Foreground = Brushes.Red,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8),
            };
        }

        // All four layers share one size, so overlay and grid coordinates line up with the
        // rendered item.
        foreach (var layer in new FrameworkElement[] { PaperShadow, RenderHost, GridLayer, Overlay })
        {
            layer.Width = w;
            layer.Height = h;
        }

        RenderHost.Child = rendered;
        try
        {
            // Forces layout so the ActualWidth and ActualHeight that MeasureRendered reads are
            // current; a failure here replaces the child with the message.
            RenderHost.UpdateLayout();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            RenderHost.Child = new TextBlock
            {
                Text = ex.Message,
                Foreground = Brushes.Red,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8),
            };
        }

        DrawGrid(w, h);
        // When the result is not a Panel, for example the error TextBlock, MeasureRendered returns
        // null and the overlay uses estimated bounds.
        BuildOverlay(rendered as Panel);
    }

    // ---------- 方眼ガイド ----------

    private void DrawGrid(double w, double h)
    {
        // True when mm is a multiple of 10 within 1e-6, which absorbs the error that repeated
        // addition builds up; 10 is major, 15 is minor.
        bool IsMajor(double mm) => Math.Abs(mm / 10 - Math.Round(mm / 10)) < 1e-6;

        GridLayer.Children.Clear();
        double zoom = Math.Max(0.1, _vm.Zoom);
        // The spacing is at least 5 mm below zoom 2 and at least 1 mm from zoom 2 up. With GridMm
        // 1, zoom 1 draws 5 mm lines and zoom 2.5 draws 1 mm lines.
        double gridMm = Math.Max(_vm.GridMm, zoom >= 2 ? 1 : 5);

        var minor = new GeometryGroup();
        var major = new GeometryGroup();
        double maxX = w / DipPerMm;
        double maxY = h / DipPerMm;
        // Starts one step in and stops before the edge, so no line is drawn on the paper border.
        for (double x = gridMm; x < maxX; x += gridMm)
        {
            (IsMajor(x) ? major : minor).Children.Add(new LineGeometry(
                new Point(x * DipPerMm, 0), new Point(x * DipPerMm, h)));
        }

        for (double y = gridMm; y < maxY; y += gridMm)
        {
            (IsMajor(y) ? major : minor).Children.Add(new LineGeometry(
                new Point(0, y * DipPerMm), new Point(w, y * DipPerMm)));
        }
        // Frozen geometry cannot be changed afterwards; both groups are rebuilt on every render.
        minor.Freeze();
        major.Freeze();

        // Stroke widths scale inversely with Zoom. At zoom 2 the minor stroke is 0.25 DIP and the
        // major stroke 0.4 DIP.
        var minorPath = new Path
        {
            Data = minor,
            Stroke = new SolidColorBrush(Color.FromArgb(0x30, 0x0F, 0x6C, 0xBD)),
            StrokeThickness = 0.5 / zoom,
        };
        GridLayer.Children.Add(minorPath);

        var majorPath = new Path
        {
            Data = major,
            Stroke = new SolidColorBrush(Color.FromArgb(0x60, 0x0F, 0x6C, 0xBD)),
            StrokeThickness = 0.8 / zoom,
        };
        GridLayer.Children.Add(majorPath);
    }

    // ---------- ヒットテスト領域とハンドル ----------

    private void BuildOverlay(Panel? rendered)
    {
        // The overlay is rebuilt from scratch on every render, so shapes always match the current
        // Elements and Selected.
        Overlay.Children.Clear();
        double zoom = Math.Max(0.1, _vm.Zoom);
        var accent = (Brush?)TryFindResource("Brush.Accent") ?? Brushes.DodgerBlue;
        // An alpha-1 brush keeps unselected shapes almost invisible while they still take mouse
        // hits.
        var hit = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
        // At least 1; used only when the estimated bounds are the fallback.
        int bands = Math.Max(1, _vm.Definition.MaxQsosPerItem);

        foreach (var el in _vm.Elements)
        {
            var m = el.Model;
            bool selected = ReferenceEquals(el, _vm.Selected);

            // Lines get a stroke-shaped hit target that is at least 8/zoom DIP wide, so thin rules
            // stay easy to grab.
            if (m.Type == PrintElementType.Line)
            {
                var line = new Line
                {
                    X1 = Dip(m.X), Y1 = Dip(m.Y), X2 = Dip(m.X2), Y2 = Dip(m.Y2),
                    Stroke = selected ? accent : hit,
                    StrokeThickness = Math.Max(8 / zoom, Dip(m.Thickness)),
                    Opacity = selected ? 0.35 : 1,
                    Tag = new HitTag(el, PrintDragMode.Move),
                    Cursor = Cursors.SizeAll,
                };
                Overlay.Children.Add(line);
                if (selected)
                {
                    // A selected line gets one handle at (X, Y) for LineStart and one at (X2, Y2)
                    // for ResizeEnd.
                    AddHandle(el, PrintDragMode.LineStart, Dip(m.X), Dip(m.Y), zoom, accent);
                    AddHandle(el, PrintDragMode.ResizeEnd, Dip(m.X2), Dip(m.Y2), zoom, accent);
                }
                continue;
            }

            // Prefers the real bounds of the rendered element and falls back to PrintLayout's
            // estimate when it is absent or unplaced.
            var bounds = MeasureRendered(rendered, m) ?? PrintLayout.EstimateBounds(m, bands);
            // Keeps empty or tiny items clickable: a measured width of 0 becomes a 3 mm box.
            const double MinSizeMm = 3;

            var rect = new Rectangle
            {
                Width = Dip(Math.Max(MinSizeMm, bounds.Width)),
                Height = Dip(Math.Max(MinSizeMm, bounds.Height)),
                Fill = hit,
                Stroke = selected ? accent : new SolidColorBrush(Color.FromArgb(0x50, 0x80, 0x80, 0x80)),
                StrokeThickness = (selected ? 1.5 : 0.75) / zoom,
                StrokeDashArray = selected ? null : new DoubleCollection { 3, 3 },
                Tag = new HitTag(el, PrintDragMode.Move),
                Cursor = Cursors.SizeAll,
                ToolTip = el.DisplayName,
            };
            Canvas.SetLeft(rect, Dip(bounds.X));
            Canvas.SetTop(rect, Dip(bounds.Y));
            Overlay.Children.Add(rect);

            if (selected)
            {
                // The resize handle sits at the bottom-right of the clamped box, matching the
                // rectangle drawn above.
                AddHandle(el, PrintDragMode.ResizeEnd,
                    Dip(bounds.X + Math.Max(MinSizeMm, bounds.Width)),
                    Dip(bounds.Y + Math.Max(MinSizeMm, bounds.Height)), zoom, accent);
            }

        }
    }

    private void AddHandle(PrintElementViewModel el, PrintDragMode mode, double x, double y, double zoom, Brush accent)
    {
        // The handle is 9/zoom DIP square and centred on (x, y) by offsetting half its size.
        double size = 9 / zoom;
        var handle = new Rectangle
        {
            Width = size,
            Height = size,
            Fill = Brushes.White,
            Stroke = accent,
            StrokeThickness = 1.5 / zoom,
            Tag = new HitTag(el, mode),
            Cursor = mode == PrintDragMode.ResizeEnd && !el.IsLine ? Cursors.SizeNWSE : Cursors.Cross,
        };
        Canvas.SetLeft(handle, x - (size / 2));
        Canvas.SetTop(handle, y - (size / 2));
        Overlay.Children.Add(handle);
    }

    /// <summary>描画済み要素の mm 境界。見つからない・未配置なら null。</summary>
    private static MmRect? MeasureRendered(Panel? rendered, PrintElement e)
    {
        if (rendered == null)
        {
            return null;
        }

        // Searches only the panel's direct children for the one whose Tag is this exact model
        // instance; the first match wins.
        foreach (var fe in rendered.Children.OfType<FrameworkElement>())
        {
            if (!ReferenceEquals(fe.Tag, e))
            {
                continue;
            }

            double left = Canvas.GetLeft(fe);
            double top = Canvas.GetTop(fe);
            // Canvas coordinates come back as NaN when unset, which counts as unplaced; otherwise
            // the DIP values are divided into mm.
            return double.IsNaN(left) || double.IsNaN(top)
                ? null
                : new MmRect(left / DipPerMm, top / DipPerMm,
                    fe.ActualWidth / DipPerMm, fe.ActualHeight / DipPerMm);
        }

        return null;
    }

    private static double Dip(double mm) => mm * DipPerMm;

    /// <summary>オーバーレイ図形に付けるヒットテスト情報（対象要素と操作の種類）。</summary>
    private sealed record HitTag(PrintElementViewModel Element, PrintDragMode Mode);

    // ---------- マウス操作 ----------

    private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        Overlay.Focus();

        // A click on bare surface, or on anything without a HitTag, clears the selection and
        // starts no drag.
        if (e.OriginalSource is not FrameworkElement source || source.Tag is not HitTag tag)
        {
            _vm.Selected = null;
            return;
        }

        _vm.Selected = tag.Element;

        // A double-click on a text element opens the first property tab and focuses the text box
        // at Input priority, after the tab switch has been processed; no drag starts.
        if (e.ClickCount == 2 && tag.Element.IsText)
        {
            PropertyTabs.SelectedIndex = 0;
            Dispatcher.BeginInvoke(() =>
            {
                ElementTextBox.Focus();
                ElementTextBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
            e.Handled = true;
            return;
        }

        _dragElement = tag.Element;
        // Clone gives DragUpdate a fixed starting geometry for the whole drag.
        _dragOriginal = tag.Element.Model.Clone();
        _dragBounds = MeasureRendered(RenderHost.Child as Panel, tag.Element.Model);
        _dragMode = tag.Mode;
        _dragStart = e.GetPosition(Overlay);
        _dragging = false;
        // Capture keeps move and up events coming to the overlay when the pointer leaves it;
        // OnOverlayMouseMove ignores moves without it.
        Overlay.CaptureMouse();
        e.Handled = true;
    }

    private void OnOverlayMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragElement == null || _dragOriginal == null || !Overlay.IsMouseCaptured)
        {
            return;
        }

        var pos = e.GetPosition(Overlay);
        double dxDip = pos.X - _dragStart.X;
        double dyDip = pos.Y - _dragStart.Y;
        if (!_dragging)
        {
            // The overlay offset times Zoom is checked against 3. At zoom 2 a 1 DIP offset counts
            // as 2 and is ignored, and a drag starts only once either axis reaches 3.
            if (Math.Abs(dxDip) * _vm.Zoom < 3 && Math.Abs(dyDip) * _vm.Zoom < 3)
            {
                return;     // クリック扱い（3 DIP 未満のブレは移動しない）
            }

            _dragging = true;
            _vm.BeginDrag();
        }

        bool snap = (Keyboard.Modifiers & ModifierKeys.Alt) == 0;   // Alt でスナップ無効
        // Offsets are totals since mouse down, converted from DIP to mm and applied against
        // _dragOriginal.
        _vm.DragUpdate(_dragElement, _dragOriginal, dxDip / DipPerMm, dyDip / DipPerMm, _dragMode, snap, _dragBounds);
    }

    private void OnOverlayMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing capture raises the lost-capture handler, which runs EndDrag; without capture
        // EndDrag is called directly.
        if (Overlay.IsMouseCaptured)
        {
            Overlay.ReleaseMouseCapture();
        }
        else
        {
            EndDrag();
        }
    }

    private void OnOverlayLostCapture(object sender, MouseEventArgs e) => EndDrag();

    private void EndDrag()
    {
        // EndDrag on the view model runs only when BeginDrag did, so the two stay paired.
        if (_dragging)
        {
            _vm.EndDrag();
        }

        _dragging = false;
        _dragElement = null;
        _dragOriginal = null;
        _dragBounds = null;
    }

    private void OnSurfaceMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;     // 通常のホイールはスクロール
        }

        // Each Ctrl+wheel step multiplies or divides by 1.1, rounded to two decimals: 1 goes to
        // 1.1 and then 1.21, or down to 0.91.
        _vm.Zoom = Math.Round(_vm.Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 2);
        e.Handled = true;
    }

    private void OnZoomFitClick(object sender, RoutedEventArgs e) => FitToWindow();

    /// <summary>ビューポートに収まるズーム率を計算して適用する（端に余白を 40 px ずつ残す）。</summary>
    private void FitToWindow()
    {
        var definition = _vm.Definition;
        // 80 DIP are added to each side length to leave a 40 DIP margin on each edge.
        double w = QslRenderer.Mm(Math.Max(1, definition.EffectiveCellWidthMm)) + 80;
        double h = QslRenderer.Mm(Math.Max(1, definition.EffectiveCellHeightMm)) + 80;
        // Before the first layout the viewport size is 0, so ActualWidth and ActualHeight are
        // used; if those are 0 too, the zoom is left unchanged.
        double vw = SurfaceScroll.ViewportWidth > 0 ? SurfaceScroll.ViewportWidth : SurfaceScroll.ActualWidth;
        double vh = SurfaceScroll.ViewportHeight > 0 ? SurfaceScroll.ViewportHeight : SurfaceScroll.ActualHeight;
        if (vw <= 0 || vh <= 0)
        {
            return;
        }

        // Clamped to 0.5 through 6 and rounded to quarter steps: a fit ratio of 1.37 becomes 1.25.
        _vm.Zoom = Math.Round(Math.Clamp(Math.Min(vw / w, vh / h), 0.5, 6.0) * 4) / 4;
    }

    // ---------- キーボード操作 ----------

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // 文字入力中は編集系のショートカットを入力欄に任せる。
        bool textEditing = Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem
            || Keyboard.FocusedElement is DataGridCell;

        // Save, open and zoom shortcuts come before the text-editing branch, so they work while
        // typing; save first commits pending input so it is included.
        if (ctrl && e.Key == Key.S)
        {
            PendingEdits.Commit();
            _vm.SaveCommand.Execute(null);
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.O)
        {
            _vm.OpenCommand.Execute(null);
            e.Handled = true;
        }
        else if (ctrl && e.Key is Key.Add or Key.OemPlus)
        {
            _vm.ZoomInCommand.Execute(null);
            e.Handled = true;
        }
        else if (ctrl && e.Key is Key.Subtract or Key.OemMinus)
        {
            _vm.ZoomOutCommand.Execute(null);
            e.Handled = true;
        }
        else if (textEditing)
        {
            // Enter で入力値を確定して全選択する（複数行欄と表のセルは除く）。
            if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox box && !box.AcceptsReturn)
            {
                // Enter inside a DataGridCell is left to the grid's own commit behaviour.
                bool inGrid = IsInside<DataGridCell>(box);
                if (!inGrid)
                {
                    // 編集可能な ComboBox の入力欄は ComboBox 側のバインディングを確定する。
                    if (box.TemplatedParent is ComboBox combo)
                    {
                        // An editable ComboBox's inner TextBox has the ComboBox as
                        // TemplatedParent, so the ComboBox's Text binding is the one to push.
                        combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
                    }
                    else
                    {
                        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    }

                    box.SelectAll();
                    e.Handled = true;
                }
            }

            return;
        }
        else if (ctrl && e.Key == Key.Z)
        {
            _vm.UndoCommand.Execute(null);
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.Y)
        {
            _vm.RedoCommand.Execute(null);
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.D)
        {
            _vm.DuplicateCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && _vm.DeleteCommand.CanExecute(null))
        {
            _vm.DeleteCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _vm.Selected != null)
        {
            _vm.Selected = null;
            e.Handled = true;
        }
        else if (_vm.Selected != null && e.Key is Key.Left or Key.Right or Key.Up or Key.Down
                 && Keyboard.FocusedElement is not ListBoxItem)
        {
            // ListBoxItem 上では ListBox のキーボード選択移動（Down/Up は上下移動）を優先する。
            // 方向キーで選択要素を移動する（Shift で 5 mm、スナップ時は方眼幅、それ以外は 0.1 mm）。
            double step = shift ? 5 : (_vm.SnapToGrid ? _vm.GridMm : 0.1);
            // Down is the only remaining arrow key, so the default arm handles it.
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-step, 0.0),
                Key.Right => (step, 0.0),
                Key.Up => (0.0, -step),
                _ => (0.0, step),
            };
            _vm.Nudge(dx, dy);
            e.Handled = true;
        }
    }

    // ---------- 配置支援 ----------

    private static bool IsInside<T>(DependencyObject d) where T : DependencyObject
    {
        // Visual nodes are walked through the visual tree and others through the logical tree, so
        // the climb continues past non-visual parents.
        for (DependencyObject? cur = d; cur != null;
             cur = cur is Visual ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
        {
            if (cur is T)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>置換トークン選択で {PLACEHOLDER} を挿入し、入力欄へフォーカスを戻す。</summary>
    private void OnPlaceholderSelected(object sender, SelectionChangedEventArgs e)
    {
        if (PlaceholderCombo.SelectedItem is not string name)
        {
            return;
        }

        _vm.InsertPlaceholderCommand.Execute(name);
        // Clearing the selection lets the same token be picked again; the SelectionChanged this
        // raises stops at the null guard above.
        PlaceholderCombo.SelectedItem = null;
        ElementTextBox.Focus();
        // Puts the caret at the end of the text after the inserted token.
        ElementTextBox.CaretIndex = ElementTextBox.Text.Length;
    }

    /// <summary>条件に参照フィールドを挿入する。</summary>
    private void OnConditionFieldSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ConditionFieldCombo.SelectedItem is not string name)
        {
            return;
        }

        _vm.InsertConditionCommand.Execute(name);
        // Cleared so the same field can be inserted again; the resulting null selection returns
        // early.
        ConditionFieldCombo.SelectedItem = null;
    }

    /// <summary>プリセット選択でページ形式を適用し、用紙に収まるズームへ合わせる。</summary>
    private void OnPresetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is not PagePreset preset)
        {
            return;
        }

        _vm.ApplyPresetCommand.Execute(preset);
        PresetCombo.SelectedItem = null;
        // A preset can change the cell size, so the zoom is refitted after it is applied.
        FitToWindow();
    }

    private void OnCloseRequested(object? sender, string path)
    {
        ResultPath = path;
        // Set before DialogResult, whose close reaches OnClosing, so the discard prompt is
        // skipped.
        _closeConfirmed = true;
        DialogResult = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Skips the prompt when another handler already cancelled or the view model asked to
        // close.
        if (e.Cancel || _closeConfirmed)
        {
            return;
        }

        // 未確定の入力値を反映してから未保存確認へ進む。
        PendingEdits.Commit();
        // If ConfirmDiscard returns false, the close is cancelled and the editor stays open.
        if (!_vm.ConfirmDiscard())
        {
            e.Cancel = true;
        }
    }
}
