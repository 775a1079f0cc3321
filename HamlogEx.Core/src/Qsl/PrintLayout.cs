/*
 * Works out millimetre geometry for print elements placed inside one card cell, edits that
 * geometry, creates default elements and checks a print definition before use. EstimateBounds
 * gives an approximate box per element type, and Validate compares that box with the definition's
 * effective cell size. Validate also checks whether the grid fits the page, and checks table
 * columns, empty text, image files, conditions and placeholder names. Move, ResizeTo and Snap
 * round their results to two decimals. MakeRelativePath and the sample helpers deal with stored
 * image paths and example Qso lists.
 */
using System.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

public static class PrintLayout
{
    /// <summary>
    /// One point is 1/72 inch and one inch is 25.4 mm, so 12 pt is about 4.23 mm.
    /// </summary>
    private const double PtToMm = 25.4 / 72.0;

    /// <summary>
    /// rows is the number of table rows to allow room for, and values below 1 count as 1. Text
    /// sizes are estimates from font size and are not measured glyphs.
    /// </summary>
    public static MmRect EstimateBounds(PrintElement e, int rows = 1)
    {
        switch (e.Type)
        {
            case PrintElementType.Line:
                // Line endpoints may come in either order, so the box starts at the smaller
                // coordinate and uses absolute differences. A vertical line therefore gets zero
                // width.
                var lx = Math.Min(e.X, e.X2);
                var ly = Math.Min(e.Y, e.Y2);
                return new MmRect(lx, ly, Math.Abs(e.X2 - e.X), Math.Abs(e.Y2 - e.Y));
            case PrintElementType.Table:
                // The header is one line at 1.35 spacing plus 0.8 mm. For example, a 7 pt header
                // is 7 × 0.3528 × 1.35 + 0.8 ≈ 4.13 mm.
                var header = e.ShowHeader ? e.HeaderFontSize * PtToMm * 1.35 + 0.8 : 0;
                // Row height is floored at 0.5 mm. Three rows of 6 mm add 18 mm below the header.
                var height = header + Math.Max(1, rows) * Math.Max(0.5, e.RowHeight);
                return new MmRect(e.X, e.Y, Math.Max(1, e.Width), height);
            case PrintElementType.Text:
                var lineH = Math.Max(1, e.FontSize) * PtToMm * 1.35;
                // Lines are counted by splitting on '\n'. Null or empty text counts as one line.
                var lines = Math.Max(1, (e.Text ?? string.Empty).Split('\n').Length);
                // Without an explicit width, the width is the character count × font size in mm ×
                // 0.6, at least 5 mm, and null text counts as 4 characters. For example, "{Call}"
                // at 12 pt gives 6 × 4.23 × 0.6 ≈ 15.2 mm.
                var width = e.Width > 0 ? e.Width : Math.Max(5, (e.Text?.Length ?? 4) * e.FontSize * PtToMm * 0.6);
                var heightText = e.Height > 0 ? e.Height : lineH * lines;
                return new MmRect(e.X, e.Y, width, heightText);
            default:
                // Rect, Image, QrCode and any other type use their stored size, floored at 1 mm.
                return new MmRect(e.X, e.Y, Math.Max(1, e.Width), Math.Max(1, e.Height));
        }
    }

    /// <summary>
    /// Only a Line has a second point to carry along, so its shape is kept. Other types keep their
    /// size and just change anchor.
    /// </summary>
    public static void Move(PrintElement e, double dx, double dy)
    {
        e.X = Round(e.X + dx);
        e.Y = Round(e.Y + dy);
        if (e.Type == PrintElementType.Line)
        {
            e.X2 = Round(e.X2 + dx);
            e.Y2 = Round(e.Y2 + dy);
        }
    }

    /// <summary>
    /// right and bottom are the target edges in cell coordinates. X and Y stay fixed except that a
    /// Line moves its second endpoint.
    /// </summary>
    public static void ResizeTo(PrintElement e, double right, double bottom)
    {
        switch (e.Type)
        {
            case PrintElementType.Line:
                // The endpoint goes exactly where it is dragged, so a line can flip direction.
                e.X2 = Round(right);
                e.Y2 = Round(bottom);
                break;
            case PrintElementType.Text:
                e.Width = Round(Math.Max(1, right - e.X));
                // Text with Height 0 keeps automatic height, and only text that already has an
                // explicit height is resized vertically.
                if (e.Height > 0) e.Height = Round(Math.Max(1, bottom - e.Y));
                break;
            case PrintElementType.Table:
                // Table height comes from row count and row height, so only the width changes.
                e.Width = Round(Math.Max(1, right - e.X));
                break;
            case PrintElementType.QrCode:
                // The QR code stays square, using the larger drag extent and at least 5 mm. A 12 ×
                // 30 drag gives 30 × 30.
                e.Width = e.Height = Round(Math.Max(5, Math.Max(right - e.X, bottom - e.Y)));
                break;
            default:
                e.Width = Round(Math.Max(1, right - e.X));
                e.Height = Round(Math.Max(1, bottom - e.Y));
                break;
        }
    }

    /// <summary>
    /// Rounds to the nearest grid multiple, for example 7.3 on a 2.5 grid gives 2.92 × 2.5, which
    /// rounds to 3 × 2.5 = 7.5. Math.Round sends exact midpoints to even. A grid of zero or less
    /// only rounds to 0.01.
    /// </summary>
    public static double Snap(double value, double grid) =>
        grid > 0 ? Round(Math.Round(value / grid) * grid) : Round(value);

    private static double Round(double v) => Math.Round(v, 2);

    public static PrintElement CreateElement(PrintElementType type, PrintDefinition def)
    {
        var w = def.EffectiveCellWidthMm;
        var h = def.EffectiveCellHeightMm;
        // Margins are 10% of the cell size capped at 8 mm. A 50 mm cell gives 5 mm and a 140 mm
        // cell gives 8 mm.
        var margin = Round(Math.Min(8, w * 0.1));
        var marginY = Round(Math.Min(8, h * 0.1));
        // Floored at 10 mm, so in very small cells new elements can extend past the cell, and
        // Validate then reports them as OutsideCell.
        var usableW = Round(Math.Max(10, w - margin * 2));

        PrintElement e;
        switch (type)
        {
            case PrintElementType.Text:
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    Width = Round(Math.Min(usableW, 60)),
                    Text = "{Call}",
                    FontSize = 12
                };
                break;
            // The default line is horizontal, because Y2 equals Y, and it is at most 60 mm long.
            case PrintElementType.Line:
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    X2 = Round(margin + Math.Min(usableW, 60)),
                    Y2 = marginY,
                    Thickness = 0.3
                };
                break;
            case PrintElementType.Rect:
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    Width = Round(Math.Min(usableW, 40)),
                    Height = Round(Math.Min(h * 0.3, 20)),
                    Thickness = 0.3
                };
                break;
            case PrintElementType.Image:
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    Width = Round(Math.Min(usableW, 30)),
                    Height = Round(Math.Min(h * 0.3, 20))
                };
                break;
            case PrintElementType.QrCode:
                // The size is a fixed 20 mm square whatever the cell size.
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    Width = 20, Height = 20,
                    Text = "{QslQr}",
                    QuietZone = 2,
                    Color = "#FF000000"
                };
                break;
            case PrintElementType.Table:
                // The table spans the whole usable width with five preset columns whose headers
                // and texts use placeholders.
                e = new PrintElement
                {
                    Type = type,
                    X = margin, Y = marginY,
                    Width = usableW,
                    RowHeight = 6, FontSize = 9, HeaderFontSize = 7,
                    Columns =
                    {
                        new PrintColumn { Header = "Date", Text = "{Date:yyyy/MM/dd}", Width = 1.6 },
                        new PrintColumn { Header = "Time ({Zone})", Text = "{Time}", Width = 1.1 },
                        new PrintColumn { Header = "MHz", Text = "{Freq}", Width = 1.0 },
                        new PrintColumn { Header = "Mode", Text = "{Mode}", Width = 0.9 },
                        new PrintColumn { Header = "RST", Text = "{His}", Width = 0.7 },
                    }
                };
                break;
            default:
                // Other types get only a type and a position, so their sizes are left at the
                // type's defaults.
                e = new PrintElement { Type = type, X = margin, Y = marginY };
                break;
        }
        return e;
    }

    /// <summary>
    /// Each issue carries a kind, the element index (-1 for sheet-level problems) and a detail
    /// string. An empty list means nothing was found.
    /// </summary>
    public static List<PrintIssue> Validate(PrintDefinition def)
    {
        var issues = new List<PrintIssue>();
        var w = def.EffectiveCellWidthMm;
        var h = def.EffectiveCellHeightMm;

        // Returns at once, because the fit and bounds checks below are meaningless without a
        // positive size and grid.
        if (def.PageWidthMm <= 0 || def.PageHeightMm <= 0 || w <= 0 || h <= 0 || def.Columns < 1 || def.Rows < 1)
        {
            issues.Add(new PrintIssue(PrintIssueKind.InvalidSize, -1, ""));
            return issues;
        }

        // Cells plus the gaps between them plus the offset, for example 10 + 2 × 90 + 1 × 5 = 195
        // mm. A 0.5 mm tolerance applies.
        var totalW = def.OffsetXMm + def.Columns * w + (def.Columns - 1) * def.GapXMm;
        var totalH = def.OffsetYMm + def.Rows * h + (def.Rows - 1) * def.GapYMm;
        if (totalW > def.PageWidthMm + 0.5 || totalH > def.PageHeightMm + 0.5)
            issues.Add(new PrintIssue(PrintIssueKind.CellsExceedPage, -1,
                $"{totalW:0.#}x{totalH:0.#} > {def.PageWidthMm:0.#}x{def.PageHeightMm:0.#}"));

        // Tables are measured for the most QSOs one item can hold, at least one row.
        var stackRows = Math.Max(1, def.MaxQsosPerItem);
        for (var i = 0; i < def.Elements.Count; i++)
        {
            var e = def.Elements[i];
            var b = EstimateBounds(e, stackRows);
            // The bounds are checked against the cell from 0 to w and 0 to h, with 0.5 mm slack on
            // each side.
            if (b.X < -0.5 || b.Y < -0.5 || b.Right > w + 0.5 || b.Bottom > h + 0.5)
                issues.Add(new PrintIssue(PrintIssueKind.OutsideCell, i, ""));

            switch (e.Type)
            {
                // Because of the when guards, a table with columns, or text that is present,
                // matches no case and adds nothing.
                case PrintElementType.Table when e.Columns.Count == 0:
                    issues.Add(new PrintIssue(PrintIssueKind.TableWithoutColumns, i, ""));
                    break;
                case PrintElementType.Text or PrintElementType.QrCode when string.IsNullOrWhiteSpace(e.Text):
                    issues.Add(new PrintIssue(PrintIssueKind.EmptyText, i, ""));
                    break;
                case PrintElementType.Image:
                    var abs = def.ResolvePath(e.Path);
                    // The raw path is put in the detail, not the resolved one.
                    if (string.IsNullOrWhiteSpace(abs) || !File.Exists(abs))
                        issues.Add(new PrintIssue(PrintIssueKind.ImageNotFound, i, e.Path ?? string.Empty));
                    break;
            }
            // Every element's condition is parsed, and the parser's error text becomes the detail.
            if (!QslCondition.TryParse(e.Condition, out _, out var condError))
                issues.Add(new PrintIssue(PrintIssueKind.InvalidCondition, i, condError));
            // For tables, both the header and the cell template of every column are scanned.
            var value = e.Type == PrintElementType.Table
                ? e.Columns.SelectMany<PrintColumn, string>(c => new[] { c.Header, c.Text })
                : new[] { e.Text ?? string.Empty };
            // Names are matched case-insensitively, and each unknown name is reported once per
            // element, wrapped in braces.
            foreach (var name in value.SelectMany(QslPlaceholders.FindNames).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!QslPlaceholders.Names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    issues.Add(new PrintIssue(PrintIssueKind.UnknownPlaceholder, i, "{" + name + "}"));
        }

        if (!string.IsNullOrWhiteSpace(def.BackgroundImage))
        {
            var abs = def.ResolvePath(def.BackgroundImage);
            if (abs == null || !File.Exists(abs))
                issues.Add(new PrintIssue(PrintIssueKind.ImageNotFound, -1, def.BackgroundImage));
        }
        return issues;
    }

    /// <summary>
    /// Returns a path relative to the definition file's folder when the target lies at or below it.
    /// Otherwise it returns the full path, and without a definition path it returns the input
    /// unchanged.
    /// </summary>
    public static string MakeRelativePath(string? definitionPath, string path)
    {
        if (string.IsNullOrWhiteSpace(definitionPath)) return path;
        var dir = Path.GetDirectoryName(Path.GetFullPath(definitionPath));
        if (string.IsNullOrEmpty(dir)) return path;
        var full = Path.GetFullPath(path);
        var rel = Path.GetRelativePath(dir, full);
        // A result starting with ".." lies outside the folder, and a rooted result means a
        // different root such as another drive, so both fall back to the full path.
        return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? full : rel;
    }

    /// <summary>
    /// Builds count contacts (at least one), spaced 37 minutes apart, cycling through six band and
    /// mode rows from offset start. Every other field is fixed, and the sent and received RST are
    /// the same.
    /// </summary>
    public static List<Qso> CreateSampleQsos(int count, int start = 0)
    {
        var bands = new[]
        {
            (7.041m, "40m", "SSB", "59"),
            (14.074m, "20m", "FT8", "-12"),
            (21.020m, "15m", "CW", "599"),
            (3.535m, "80m", "CW", "579"),
            (50.313m, "6m", "FT8", "-05"),
            (144.300m, "2m", "FM", "59"),
        };
        var list = new List<Qso>();
        var baseTime = new DateTime(2026, 4, 12, 3, 15, 0, DateTimeKind.Utc);
        for (var i = 0; i < Math.Max(1, count); i++)
        {
            // A negative start counts as 0. For example, start 4 with i = 3 gives index 7 % 6 = 1,
            // which is 20m FT8.
            var b = bands[(i + Math.Max(0, start)) % bands.Length];
            list.Add(new Qso
            {
                Callsign = "JA1XYZ",
                StartUtc = baseTime.AddMinutes(i * 37),
                Band = b.Item2,
                FrequencyMHz = b.Item1,
                Mode = b.Item3,
                RstSent = b.Item4,
                RstReceived = b.Item4,
                Name = "Taro",
                Qth = "Chiyoda-ku, Tokyo",
                Code = "100101",
                GridLocator = "PM95UQ",
                Remarks1 = "Thanks for the nice QSO!",
                Country = "Japan",
                Qsl = new QslInfo('J', false, false)
            });
        }
        return list;
    }

    /// <summary>
    /// Listed in the same order as the band table in CreateSampleQsos, so the same modulo index
    /// gives a contact's caption.
    /// </summary>
    public static IReadOnlyList<string> SampleLabels { get; } = new[]
    {
        "40m SSB", "20m FT8", "15m CW", "80m CW", "6m FT8", "2m FM"
    };
}
