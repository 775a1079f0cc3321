/*
 * Turns a print definition, whose elements are measured in millimetres, into WPF visuals.
 * BuildItem draws one card or label as a white, clipped Canvas: first the optional background
 * image, stretched to fill, then each element the context reports visible, built by BuildElement
 * and placed in DIPs. BuildDocument tiles those canvases across FixedDocument pages. RenderJpeg
 * lays one canvas out and rasterises it to JPEG bytes at the definition's pixel width. The helpers
 * turn empty or unreadable colours, images and QR text into "draw nothing" rather than errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using HamlogEx.Core.Qsl;
using QRCoder;
using Path = System.Windows.Shapes.Path;

namespace HamlogEx.App.Services;

/// <summary>
/// 印刷定義（mm 単位の要素）を WPF の図形に描く。QSL カード・ラベルの印刷（FixedDocument）、
/// 印刷定義エディタのプレビュー、メール QSL の JPEG が同じ描画を使う。
/// </summary>
public static class QslRenderer
{
    /// <summary>
    /// 1 pt is 1/72 inch and 1 DIP is 1/96 inch, so a 12 pt font becomes 16 DIP.
    /// </summary>
    private const double DipPerPt = 96.0 / 72.0;

    /// <summary>mm を DIP（1/96 インチ）に換算する。</summary>
    public static double Mm(double mm) => mm * 96.0 / 25.4;

    /// <summary>
    /// 1 面（カード 1 枚・ラベル 1 枚）を描いた Canvas。各要素の子は Tag に元の <see cref="PrintElement"/> を持ち、
    /// 線以外は Canvas.Left/Top に置く。
    /// </summary>
    public static FrameworkElement BuildItem(QslItem item, PrintDefinition definition, QslRenderContext context)
    {
        // Cell size is floored at 1 mm so a zero or negative size still gives a usable canvas; for
        // example Mm(100) = 100 * 96 / 25.4 ≈ 377.95 DIP. ClipToBounds cuts off anything drawn
        // past the cell edge.
        var canvas = new Canvas
        {
            Width = Mm(Math.Max(1, definition.EffectiveCellWidthMm)),
            Height = Mm(Math.Max(1, definition.EffectiveCellHeightMm)),
            Background = Brushes.White,
            ClipToBounds = true,
        };
        // The background is added first because child order is z-order, so every element is drawn
        // above it.
        if (LoadImage(definition.ResolvePath(definition.BackgroundImage)) is { } background)
        {
            canvas.Children.Add(new Image { Source = background, Width = canvas.Width, Height = canvas.Height, Stretch = Stretch.Fill });
        }
        // Elements are added in definition order, so later elements cover earlier ones where they
        // overlap.
        foreach (PrintElement e in definition.Elements.Where(e => context.IsVisible(e, item)))
        {
            // Elements that produce no visual, such as a missing image, blank QR text or an
            // unknown type, are skipped.
            if (BuildElement(e, item, definition, context) is not { } child) continue;
            child.Tag = e;
            // A Line already carries absolute coordinates in X1..Y2, so also positioning it at X/Y
            // would shift it twice.
            if (e.Type != PrintElementType.Line)
            {
                Canvas.SetLeft(child, Mm(e.X));
                Canvas.SetTop(child, Mm(e.Y));
            }
            canvas.Children.Add(child);
        }
        return canvas;
    }

    /// <summary>面付け（Columns × Rows、余白と間隔つき）したページの文書。</summary>
    public static FixedDocument BuildDocument(IReadOnlyList<QslItem> items, PrintDefinition definition, QslRenderContext context)
    {
        var document = new FixedDocument();
        var size = new Size(Mm(definition.PageWidthMm), Mm(definition.PageHeightMm));
        // The page size is set on the paginator so that printing uses the definition's paper size.
        document.DocumentPaginator.PageSize = size;
        // Columns is floored at 1 so the modulo and division in the slot arithmetic below never
        // divide by zero.
        int columns = Math.Max(1, definition.Columns);
        double cellW = definition.EffectiveCellWidthMm, cellH = definition.EffectiveCellHeightMm;
        FixedPage? page = null;
        for (int i = 0; i < items.Count; i++)
        {
            // slot is the item's position on its page; with 10 items per page and 2 columns, item
            // 13 has slot 3, which is column 1, row 1.
            int slot = i % definition.ItemsPerPage;
            // A new page starts at each slot 0. Item 0 always has slot 0, so page is set before it
            // is first used below.
            if (slot == 0)
            {
                page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
                document.Pages.Add(new PageContent { Child = page });
            }
            FrameworkElement cell = BuildItem(items[i], definition, context);
            // The cell's left edge in mm is OffsetX + column * (cell width + GapX); with offset 5,
            // width 90 and gap 2, column 1 sits at 97 mm.
            FixedPage.SetLeft(cell, Mm(definition.OffsetXMm + slot % columns * (cellW + definition.GapXMm)));
            FixedPage.SetTop(cell, Mm(definition.OffsetYMm + slot / columns * (cellH + definition.GapYMm)));
            page!.Children.Add(cell);
        }
        return document;
    }

    /// <summary>1 面を幅 ImageWidthPx の JPEG にする（メール QSL・hQSL）。</summary>
    public static byte[] RenderJpeg(QslItem item, PrintDefinition definition, QslRenderContext context, int quality)
    {
        // The canvas is never shown in a window, so it must be measured, arranged and laid out by
        // hand before RenderTargetBitmap can draw it.
        FrameworkElement visual = BuildItem(item, definition, context);
        var size = new Size(visual.Width, visual.Height);
        visual.Measure(size);
        visual.Arrange(new Rect(size));
        visual.UpdateLayout();
        // Raising the DPI by the same factor scales the DIP-sized visual to exactly ImageWidthPx;
        // a 559.4 DIP wide card rendered at 1200 px uses a scale of about 2.145. The height is
        // scaled the same way and kept at least 1 px.
        double scale = definition.ImageWidthPx / size.Width;
        var bitmap = new RenderTargetBitmap(definition.ImageWidthPx, Math.Max(1, (int)Math.Round(size.Height * scale)),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // The quality is clamped to 1..100, the range that QualityLevel accepts.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static FrameworkElement? BuildElement(PrintElement e, QslItem item, PrintDefinition definition, QslRenderContext context)
    {
        // Placeholders are filled from the item's first QSO together with the QSO count; a null
        // template counts as empty text.
        string Resolve(string? template) => QslPlaceholders.Resolve(template ?? string.Empty, item.First, context, item.Qsos.Count);
        switch (e.Type)
        {
            case PrintElementType.Text:
                TextBlock text = Text(Resolve(e.Text), e.FontSize, e, definition);
                // Width and Height are applied only when positive; otherwise the text block sizes
                // to its content, and wrapping then has no width limit.
                if (e.Width > 0) text.Width = Mm(e.Width);
                if (e.Height > 0) text.Height = Mm(e.Height);
                text.Background = Brush(e.Fill);
                return text;
            case PrintElementType.Line:
                // Thickness is floored at 0.05 mm so a line never disappears, and a colour that
                // cannot be read falls back to black.
                return new Line
                {
                    X1 = Mm(e.X), Y1 = Mm(e.Y), X2 = Mm(e.X2), Y2 = Mm(e.Y2),
                    Stroke = Brush(e.Color) ?? Brushes.Black,
                    StrokeThickness = Mm(Math.Max(0.05, e.Thickness)),
                };
            case PrintElementType.Rect:
                // The outline is drawn only when Thickness is above zero, negative sizes clamp to
                // zero, and a null Fill leaves the inside transparent.
                return new Rectangle
                {
                    Width = Mm(Math.Max(0, e.Width)), Height = Mm(Math.Max(0, e.Height)),
                    Stroke = e.Thickness > 0 ? Brush(e.Color) : null,
                    StrokeThickness = Mm(e.Thickness),
                    Fill = Brush(e.Fill),
                };
            case PrintElementType.Image:
                // Uniform stretch keeps the image's aspect ratio inside a box of at least 1 mm; a
                // file that is missing or unreadable returns null, so the element is skipped.
                return LoadImage(definition.ResolvePath(e.Path)) is { } source
                    ? new Image { Source = source, Width = Mm(Math.Max(1, e.Width)), Height = Mm(Math.Max(1, e.Height)), Stretch = Stretch.Uniform }
                    : null;
            case PrintElementType.QrCode:
                return QrCode(Resolve(e.Text), e);
            case PrintElementType.Table:
                return Table(e, item, definition, context);
            default:
                return null;
        }
    }

    /// <summary>交信表。見出し行と、面に載る交信ごとに 1 行。列幅は Width の比で割り振る。</summary>
    private static FrameworkElement Table(PrintElement e, QslItem item, PrintDefinition definition, QslRenderContext context)
    {
        // Only the width is fixed; the grid's height is the sum of its row heights.
        var grid = new Grid { Width = Mm(Math.Max(1, e.Width)) };
        foreach (PrintColumn column in e.Columns)
        {
            // Star widths share the table width in proportion, so widths 2 and 1 give 2/3 and 1/3.
            // The 0.01 floor keeps zero or negative widths from forming an invalid GridLength.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, column.Width), GridUnitType.Star) });
        }
        Brush line = Brush(e.Color) ?? Brushes.Black;
        var rows = new List<(double FontSize, double Height, Func<PrintColumn, string> Text)>();
        if (e.ShowHeader)
        {
            // Header height converts the font size from pt to mm, multiplies by 1.35 for line
            // spacing and adds 0.8 mm of padding; 9 pt gives about 5.09 mm.
            rows.Add((e.HeaderFontSize, Mm(e.HeaderFontSize * 25.4 / 72 * 1.35 + 0.8),
                c => QslPlaceholders.Resolve(c.Header, item.First, context, item.Qsos.Count)));
        }
        // Each lambda captures its own qso, because the foreach variable is fresh on every
        // iteration, so each row resolves against its own QSO.
        foreach (var qso in item.Qsos)
        {
            // Row height is floored at 0.5 mm.
            rows.Add((e.FontSize, Mm(Math.Max(0.5, e.RowHeight)),
                c => QslPlaceholders.Resolve(c.Text, qso, context, item.Qsos.Count)));
        }
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rows[r].Height) });
            for (int c = 0; c < e.Columns.Count; c++)
            {
                TextBlock cell = Text(rows[r].Text(e.Columns[c]), rows[r].FontSize, e, definition);
                cell.TextAlignment = Alignment(e.Columns[c].Align);
                cell.VerticalAlignment = VerticalAlignment.Center;
                // Only a bottom border is drawn, which gives a rule under each row; the Fill is
                // applied only to row 0, and only when that row is the header.
                var border = new Border
                {
                    Child = cell,
                    BorderBrush = line,
                    BorderThickness = new Thickness(0, 0, 0, Mm(e.Thickness)),
                    Background = e.ShowHeader && r == 0 ? Brush(e.Fill) : null,
                };
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }
        return grid;
    }

    /// <summary>
    /// Font size is floored at 1 pt before the conversion to DIP. The font family is the first
    /// non-blank of the element's font, the definition's font and "Segoe UI".
    /// </summary>
    private static TextBlock Text(string text, double fontSizePt, PrintElement e, PrintDefinition definition) => new()
    {
        Text = text,
        FontSize = Math.Max(1, fontSizePt) * DipPerPt,
        FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal,
        FontFamily = new FontFamily(new[] { e.Font, definition.FontFamily, "Segoe UI" }.First(f => !string.IsNullOrWhiteSpace(f))),
        Foreground = Brush(e.Color) ?? Brushes.Black,
        TextAlignment = Alignment(e.Align),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>QR コード。QuietZone はモジュール数で数えた周りの余白。</summary>
    private static FrameworkElement? QrCode(string text, PrintElement e)
    {
        // Blank text yields no QR code, so the element is skipped.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // ModuleMatrix は周りに 4 モジュールの余白を含む。
        List<System.Collections.BitArray> matrix = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true).ModuleMatrix;
        // The clamp upper limit is 4 because the matrix only holds 4 margin modules on each side.
        int quiet = Math.Clamp(e.QuietZone, 0, 4);
        // Visible side in modules: remove the built-in 4+4 margin and add the requested margin on
        // both sides; a 21-module code (29 in the matrix) with QuietZone 2 shows 25.
        int count = matrix.Count - 8 + quiet * 2;
        // The side is at least 5 mm, and each module is a square of size / count DIP.
        double size = Mm(Math.Max(5, e.Width));
        double module = size / count;
        var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int y = 0; y < count; y++)
        {
            for (int x = 0; x < count; x++)
            {
                // The offset 4 - quiet starts the window inside the built-in margin so exactly
                // `quiet` light modules stay; with quiet 2 the window starts at matrix index 2.
                if (matrix[y + 4 - quiet][x + 4 - quiet])
                {
                    // Each dark module becomes one square, and the Nonzero fill merges
                    // neighbouring squares into solid areas.
                    geometry.Children.Add(new RectangleGeometry(new Rect(x * module, y * module, module, module)));
                }
            }
        }
        // Freezing makes the geometry read-only, which lets WPF skip change tracking for it.
        geometry.Freeze();
        // The white background keeps the margin and light modules white even when the element sits
        // over a background image.
        return new Canvas
        {
            Width = size,
            Height = size,
            Background = Brushes.White,
            Children = { new Path { Data = geometry, Fill = Brush(e.Color) ?? Brushes.Black } },
        };
    }

    /// <summary>
    /// Any other value, including null, falls back to Left.
    /// </summary>
    private static TextAlignment Alignment(string align) => align switch
    {
        "Right" => TextAlignment.Right,
        "Center" => TextAlignment.Center,
        _ => TextAlignment.Left,
    };

    /// <summary>#AARRGGBB などの色。空・"transparent"・読めない値は null（塗らない）。</summary>
    private static Brush? Brush(string? color)
    {
        // Blank or "transparent" yields null, so callers either paint nothing or use their own ??
        // fallback.
        if (string.IsNullOrWhiteSpace(color) || color.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // Named colours and # hex forms parse; any other string throws FormatException, which
            // is turned into null.
            return ColorConverter.ConvertFromString(color) is Color c ? new SolidColorBrush(c) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>画像ファイルを読み込む（読み終えたらファイルを放す）。無いか読めなければ null。</summary>
    private static BitmapImage? LoadImage(string? path)
    {
        // A missing file returns null without trying to load it.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // The path is made absolute because a relative string cannot form this Uri.
            image.UriSource = new Uri(System.IO.Path.GetFullPath(path));
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            return null; // 読めない画像は描かない（エディタの点検で知らせる）
        }
    }
}
