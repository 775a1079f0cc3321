/*
 * Turns QSO lists, generic tables and QSL definitions into WPF documents, then shows them in a
 * preview window or sends them to a printer. Log lists and tables are FlowDocuments made through a
 * builder callback that takes the printable width and height. The page layout is therefore fixed
 * only once the print dialog or the preview knows the page area. QSL items become FixedDocuments
 * from QslRenderer and go through PrintFixed. That path sets the paper size and orientation on the
 * PrintTicket, then checks the driver's validated ticket against the intended paper before
 * printing. Millimetre settings become 96-DPI device-independent units through Mm.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using HamlogEx.App.Localization;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.Services;

public sealed class PrintService : IPrintService
{
    // FlowDocumentは96DPI(1pt=1/96inch)で描かれる。ユーザー設定(mm)をここで換算する。
    private const double Dpi = 96.0;
    // 印刷の主要フォント。埋め込みではないのでWindowsにある字体を名指しする。
    // Yu Gothic UI、Meiryo UI、Segoe UIの順に引く。
    private static readonly FontFamily PrintFont = new("Yu Gothic UI, Meiryo UI, Segoe UI");
    /// <summary>
    /// Used for cells marked monospaced; the second face is tried when the first is not installed.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Consolas, MS Gothic");

    // 規格判定/自動選択で使う規格用紙サイズ(短辺、長辺の順)。
    // PrintTicketに明示指定したサイズとプリンタ側の解釈がずれると印刷範囲も狂うので、予想が立てられるのは規格サイズだけ。
    private static readonly Dictionary<PageMediaSizeName, (double W, double H)> StandardSizes = new()
    {
        [PageMediaSizeName.ISOA3] = (297, 420),
        [PageMediaSizeName.ISOA4] = (210, 297),
        [PageMediaSizeName.ISOA5] = (148, 210),
        [PageMediaSizeName.ISOA6] = (105, 148),
        [PageMediaSizeName.JISB4] = (257, 364),
        [PageMediaSizeName.JISB5] = (182, 257),
        [PageMediaSizeName.NorthAmericaLetter] = (215.9, 279.4),
        [PageMediaSizeName.JapanHagakiPostcard] = (100, 148),
    };
    /// <summary>
    /// Converts millimetres to 96-DPI units, e.g. 210 mm → 210 × 96 / 25.4 ≈ 793.7 units.
    /// </summary>
    private static double Mm(double mm) => mm * Dpi / 25.4;
    private static LocalizationManager L => LocalizationManager.Instance;

    public void PrintLog(IReadOnlyList<Qso> qsos, string title, bool preview)
    {
        var app = AppServices.Current;
        try
        {
            // Loads the log list definition and render context from the application services. A
            // FormatException thrown while loading or building is shown as an error dialog instead
            // of propagating.
            PrintLog(qsos, app.LoadLogListDefinition(true), app.CreateRenderContext(false), preview, title);
        }
        catch (FormatException ex)
        {
            app.Dialogs.ShowError(ex.Message);
        }
    }

    public void PrintLog(IReadOnlyList<Qso> qsos, LogListDefinition def, QslRenderContext ctx,
        bool preview, string? titleOverride = null)
    {
        // Rows are built once, before any dialog, so every later layout at a new page size reuses
        // the same strings.
        var rows = LogListBuilder.BuildRows(def, qsos, ctx);
        var title = titleOverride ?? LogListBuilder.ResolveTitle(def, ctx);
        // A blank title falls back to the definition name; the result is the print job name and
        // the preview caption.
        var description = string.IsNullOrWhiteSpace(title) ? def.Name : title;

        if (preview)
        {
            // The dialog owner is the active window, or the main window when none is active.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;
            // The preview gets a builder callback rather than a document, so it can lay the log
            // out again for whatever page size it uses.
            new Views.PrintPreviewWindow(
                    (w, h) => BuildLogDocument(def, rows, title, w, h), description, def.Landscape, MediaOf(def.Paper))
            {
                Owner = owner
            }.ShowDialog();
            return;
        }
        PrintFlowDocument((w, h) => BuildLogDocument(def, rows, title, w, h), description, def.Landscape, MediaOf(def.Paper));
    }

    /// <summary>用紙設定の用紙サイズをWPFのPageMediaSizeNameへ。</summary>
    private static PageMediaSizeName MediaOf(LogListPaper paper) => paper switch
    {
        LogListPaper.A3 => PageMediaSizeName.ISOA3,
        LogListPaper.B5 => PageMediaSizeName.JISB5,
        LogListPaper.B4 => PageMediaSizeName.JISB4,
        LogListPaper.Letter => PageMediaSizeName.NorthAmericaLetter,
        _ => PageMediaSizeName.ISOA4
    };

    public static bool PrintFlowDocument(Func<double, double, FlowDocument> build, string description,
        bool landscape, PageMediaSizeName? media = null)
    {
        // Returns false when the user cancels the dialog, so nothing is printed.
        PrintDialog dialog = new();
        if (media is { } m)
        {
            try
            {
                // Standard sizes are given both the media name and explicit dimensions; any other
                // name is passed alone. A driver that rejects the value leaves the dialog's
                // default paper in place.
                dialog.PrintTicket.PageMediaSize = StandardSizes.TryGetValue(m, out var wh)
                    ? new PageMediaSize(m, Mm(wh.W), Mm(wh.H))
                    : new PageMediaSize(m);
            }
            catch (Exception ex) when (ex is ArgumentException or PrintQueueException) { /* プリンタ非対応はそのまま */ }
        }
        // Only landscape is forced; otherwise the ticket keeps its default orientation.
        if (landscape) dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
        if (dialog.ShowDialog() != true) return false;
        // The document is built after the dialog closes, so a paper or printer the user picked
        // there decides the page area.
        var document = build(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, description);
        return true;
    }

    /// <summary>ログリストを紙面へ。表は紙幅に合わせ通常の表組みする。</summary>
    public static FlowDocument BuildLogDocument(LogListDefinition def, IReadOnlyList<string[]> rows,
        string? title, double pageWidth = 0, double pageHeight = 0)
    {
        // A width or height of zero or less, as when called without a dialog, falls back to the
        // definition's page size in millimetres.
        var (pw, ph) = def.PageSizeMm;
        pageWidth = pageWidth > 0 ? pageWidth : Mm(pw);
        pageHeight = pageHeight > 0 ? pageHeight : Mm(ph);

        // 設定の字体。空か不正なら印刷の主要フォントへ。
        var face = SafeFont(def.FontFamily, PrintFont);
        // 設定のpt値を4〜40ptに収め、96DPIへ換算する。
        var size = Math.Clamp(def.FontSize, 4, 40) * Dpi / 72.0;

        // ColumnWidth equal to the page width keeps the text in one column. Font size is clamped
        // to 4–40 pt and converted, e.g. 10 pt → 10 × 96 / 72 ≈ 13.3 units. The margin is clamped
        // to 0–50 mm.
        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = pageWidth,
            PagePadding = new Thickness(Mm(Math.Clamp(def.MarginMm, 0, 50))),
            FontFamily = face,
            FontSize = size,
            Foreground = Brushes.Black,
            Background = Brushes.White
        };

        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title is 1.8 times the body size and is left out when blank.
            doc.Blocks.Add(new Paragraph(new Run(title))
            {
                FontSize = size * 1.8, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2)
            });
        }
        if (def.ShowSubtitle)
        {
            // The subtitle shows the row count, the current local time in a culture-independent
            // format, and the display zone name.
            doc.Blocks.Add(new Paragraph(new Run(L.Format("Print_Subtitle", rows.Count,
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), TimeDisplay.ZoneName)))
            {
                FontSize = size, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8)
            });
        }

        // 罫線はWPFの表に任せる。列幅はユーザー設定がmmで指定したもの。
        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 0.5)
        };
        // A column width of zero or less becomes a star width, so such columns share whatever
        // space the fixed-width columns leave.
        foreach (var col in def.Columns)
        {
            table.Columns.Add(new TableColumn
            {
                Width = col.WidthMm > 0 ? new GridLength(Mm(col.WidthMm)) : new GridLength(1, GridUnitType.Star)
            });
        }

        var head = new TableRowGroup();
        var headRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)) };
        foreach (var col in def.Columns)
            headRow.Cells.Add(ListCell(col.Header, col.Align, true, false, def.VerticalLines, face));
        head.Rows.Add(headRow);
        table.RowGroups.Add(head);

        var body = new TableRowGroup();
        var zebra = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7));
        for (var i = 0; i < rows.Count; i++)
        {
            var tr = new TableRow();
            // With zebra on, rows at odd indexes (the second, fourth and so on) get the light
            // background.
            if (def.Zebra && i % 2 == 1) tr.Background = zebra;
            for (var c = 0; c < def.Columns.Count; c++)
            {
                var col = def.Columns[c];
                // Short rows are padded with empty cells, and values beyond the defined column
                // count are dropped.
                tr.Cells.Add(ListCell(c < rows[i].Length ? rows[i][c] : string.Empty,
                    col.Align, col.Bold, col.Mono, def.VerticalLines, face));
            }
            body.Rows.Add(tr);
        }
        table.RowGroups.Add(body);

        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>ログリストのセル。揃えを当て、指定があれば縦罫線(右辺)を付ける。</summary>
    private static TableCell ListCell(string text, string align, bool bold, bool mono, bool verticalLines, FontFamily font)
    {
        // Cell applies the main print font or the mono font, so non-mono cells are switched to the
        // log list face here.
        var cell = Cell(text, bold, mono);
        // Cellは印刷の主要フォントを当てるので、ログリストの字体に揃える。等幅の列はそのまま。
        if (!mono) cell.FontFamily = font;
        // Vertical lines are drawn as a right border, and the bottom border is kept so the
        // horizontal rule stays.
        if (verticalLines) cell.BorderThickness = new Thickness(0, 0, 0.5, 0.5);
        // Alignment strings are matched exactly and case-sensitively; any other value gives left
        // alignment.
        var textAlign = align switch
        {
            "Right" => TextAlignment.Right,
            "Center" => TextAlignment.Center,
            _ => TextAlignment.Left
        };
        foreach (var block in cell.Blocks) block.TextAlignment = textAlign;
        return cell;
    }

    /// <summary>字体名から作る。空か不正な字体名なら既定の字体へ退く。</summary>
    private static FontFamily SafeFont(string name, FontFamily fallback)
    {
        // A blank name returns the fallback without trying to build a font.
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        // Only an ArgumentException from the constructor leads to the fallback; other exceptions
        // propagate.
        try { return new FontFamily(name); }
        catch (ArgumentException) { return fallback; }
    }

    private static TableCell Cell(string text, bool bold = false, bool mono = false)
    {
        // Null text becomes empty. The paragraph margin is zero, so only the cell padding spaces
        // the text.
        var cell = new TableCell(new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness(0) })
        {
            Padding = new Thickness(3, 2, 3, 2),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 0.5)
        };
        // Both weight and family are always set, so a caller that wants another face has to
        // override afterwards.
        cell.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        cell.FontFamily = mono ? MonoFont : PrintFont;
        return cell;
    }

    public void PrintTable(string title, string subtitle, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, bool preview)
    {
        if (preview)
        {
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;
            // Table printing is always portrait and passes no paper size, so the printer's default
            // paper is used.
            new Views.PrintPreviewWindow((w, h) => BuildTableDocument(title, subtitle, headers, rows, w, h), title, false, null)
            {
                Owner = owner
            }.ShowDialog();
            return;
        }
        PrintFlowDocument((w, h) => BuildTableDocument(title, subtitle, headers, rows, w, h), title, false);
    }

    /// <summary>表形式の文書を組む（統計レポートなどから使う）。</summary>
    public static FlowDocument BuildTableDocument(string title, string subtitle, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, double pageWidth = 0, double pageHeight = 0)
    {
        // Without a page area the document defaults to A4 portrait, 210 × 297 mm.
        pageWidth = pageWidth > 0 ? pageWidth : Mm(210);
        pageHeight = pageHeight > 0 ? pageHeight : Mm(297);

        // Unlike the log list, fonts, sizes and the 15 mm margin are fixed here and not taken from
        // settings.
        var doc = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = pageWidth,
            PagePadding = new Thickness(Mm(15)),
            FontFamily = PrintFont,
            FontSize = 11,
            Foreground = Brushes.Black,
            Background = Brushes.White
        };
        doc.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            doc.Blocks.Add(new Paragraph(new Run(subtitle))
            {
                FontSize = 10,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        var table = new Table
        {
            CellSpacing = 0
        };
        // The first column gets twice the star weight, e.g. with four headers it takes 2/5 of the
        // width and each other column 1/5.
        for (var i = 0; i < headers.Count; i++)
            table.Columns.Add(new TableColumn { Width = i == 0 ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });

        var head = new TableRowGroup();
        var headRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)) };
        for (var i = 0; i < headers.Count; i++)
            headRow.Cells.Add(AlignedCell(headers[i], true, i > 0));
        head.Rows.Add(headRow);
        table.RowGroups.Add(head);

        var body = new TableRowGroup();
        foreach (var row in rows)
        {
            var tr = new TableRow();
            // The header count sets the width of each row: short rows are padded and extra values
            // dropped.
            for (var i = 0; i < headers.Count; i++)
                tr.Cells.Add(AlignedCell(i < row.Count ? row[i] : string.Empty, false, i > 0));
            body.Rows.Add(tr);
        }
        table.RowGroups.Add(body);

        doc.Blocks.Add(table);
        return doc;
    }

    private static TableCell AlignedCell(string text, bool bold, bool right)
    {
        var cell = Cell(text, bold);
        // Left alignment is kept as it is; only right alignment is applied.
        if (right)
        {
            foreach (var block in cell.Blocks)
                block.TextAlignment = TextAlignment.Right;
        }
        return cell;
    }

    public void PrintQslItems(IReadOnlyList<Qso> qsos, PrintDefinition definition, QslRenderContext context, bool preview)
    {
        // QSOs are grouped into items of at most MaxQsosPerItem; with no items the method returns
        // without showing or printing anything.
        var items = QslItem.Group(qsos, definition.MaxQsosPerItem);
        if (items.Count == 0) return;
        // The caption adds the item count to the definition name.
        var title = $"{definition.Name} ({items.Count})";

        if (preview)
        {
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;
            // The preview shows one document, and its print callback builds a fresh one when
            // printing is requested.
            new Views.FixedPreviewWindow(QslRenderer.BuildDocument(items, definition, context), title,
                    () => PrintFixed(QslRenderer.BuildDocument(items, definition, context), definition, title))
            {
                Owner = owner
            }.ShowDialog();
            return;
        }
        PrintFixed(QslRenderer.BuildDocument(items, definition, context), definition, title);
    }

    /// <summary>
    /// 用紙サイズをPrintTicketで指定しても、プリンタドライバが受け流していたり
    /// 定型外を認識しない機種だと、ドライバ既定の用紙(A4など)で印刷される場合がある。
    /// 確定前のPrintTicketを検証して実際の用紙サイズを読み取り、想定と違えば警告して中止できるようにする。
    /// </summary>
    /// <returns>指定のサイズを受け入れたら真</returns>
    private static bool ConfirmPaper(PrintDialog dialog, double shortMm, double longMm)
    {
        try
        {
            // Merges the queue's user ticket with the dialog's ticket so the driver reports the
            // paper it will really use.
            var result = dialog.PrintQueue.MergeAndValidatePrintTicket(
                dialog.PrintQueue.UserPrintTicket, dialog.PrintTicket);
            var size = result.ValidatedPrintTicket.PageMediaSize;
            // When the driver reports no width or height, the paper is taken as accepted.
            if (size?.Width is not { } pw || size.Height is not { } ph) return true;
            // Validated sizes are in 96-DPI units and are converted back to millimetres, short
            // side first, so orientation does not matter.
            var actualShort = Math.Min(pw, ph) * 25.4 / Dpi;
            var actualLong = Math.Max(pw, ph) * 25.4 / Dpi;
            // A tolerance of 1.5 mm per side applies; e.g. a 100 × 148 mm card reported as 210 ×
            // 297 mm fails and the user is asked.
            if (Math.Abs(actualShort - shortMm) <= 1.5 && Math.Abs(actualLong - longMm) <= 1.5) return true;

            var message = L.Format("Print_PaperMismatch",
                FormattableString.Invariant($"{actualShort:0.#}×{actualLong:0.#} mm"),
                FormattableString.Invariant($"{shortMm:0.#}×{longMm:0.#} mm"));
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
                        ?? Application.Current?.MainWindow;
            // The warning is owned by the active or main window when one exists; only a Yes answer
            // lets printing go on.
            var r = owner == null
                ? MessageBox.Show(message, "HamlogEx", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                : MessageBox.Show(owner, message, "HamlogEx", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return r == MessageBoxResult.Yes;
        }
        catch (Exception ex) when (ex is PrintQueueException or InvalidOperationException or ArgumentException or PrintSystemException)
        {
            return true; // 検証できない環境では印刷ダイアログの指示どおり進む
        }
    }

    public static bool PrintFixed(FixedDocument doc, PrintDefinition definition, string description)
    {
        PrintDialog dialog = new();
        try
        {
            // The definition's sides are ordered short then long so the size lookup ignores
            // orientation.
            var shortMm = Math.Min(definition.PageWidthMm, definition.PageHeightMm);
            var longMm = Math.Max(definition.PageWidthMm, definition.PageHeightMm);
            var w = QslRenderer.Mm(shortMm);
            var h = QslRenderer.Mm(longMm);
            // 規格サイズなら、システムが知る用紙名で渡す（トレイやボール紙の選択に用紙名が要る機種がある）。
            var match = StandardSizes.FirstOrDefault(kv =>
                Math.Abs(kv.Value.W - shortMm) < 1 && Math.Abs(kv.Value.H - longMm) < 1);
            // FirstOrDefault yields a default pair with W equal to 0 when nothing matches, so W >
            // 0 means a standard size was found. E.g. 100 × 148 gives the postcard name, while 90
            // × 140 gives a custom size.
            dialog.PrintTicket.PageMediaSize = match.Value.W > 0
                ? new PageMediaSize(match.Key, w, h) : new PageMediaSize(w, h);
            // Orientation follows the definition: landscape only when its width exceeds its
            // height.
            dialog.PrintTicket.PageOrientation = definition.PageWidthMm > definition.PageHeightMm
                ? PageOrientation.Landscape : PageOrientation.Portrait;
        }
        catch (Exception ex) when (ex is ArgumentException or PrintQueueException) { /* プリンタ非対応はそのまま */ }

        if (dialog.ShowDialog() != true) return false;
        // The check runs after the dialog because the user may have changed the printer or paper
        // there; a No answer cancels and returns false.
        if (!ConfirmPaper(dialog, Math.Min(definition.PageWidthMm, definition.PageHeightMm),
                Math.Max(definition.PageWidthMm, definition.PageHeightMm))) return false;
        dialog.PrintDocument(doc.DocumentPaginator, description);
        return true;
    }

    /// <summary>
    /// Wraps the single QSO in one item and hands it to the renderer with the fixed value 90.
    /// </summary>
    public byte[] RenderJpeg(Qso qso, PrintDefinition definition, QslRenderContext context)
        => QslRenderer.RenderJpeg(new QslItem(new[] { qso }), definition, context, 90);
}
