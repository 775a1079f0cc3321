/*
 * Describes a printable layout for cards, labels or e-mail images: page size in millimetres, a
 * grid of equal cells, how many QSOs fold into one item, and the list of drawn elements.
 * Definitions round-trip through JSON with one shared set of options. Load and Clone both pass
 * through FromJson, which repairs null lists and clamps the image width. Save and Load record the
 * file path that ResolvePath later uses to anchor relative paths, and the effective cell sizes and
 * ItemsPerPage derive the grid geometry from the page settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HamlogEx.Core.Qsl
{
    /// <summary>
    /// Version-tolerant QSL/label layout serializer (R-Det/UnitLbl equivalent).
    /// Forward-compatible: delete/ignore unknown elements; equal-sized grid is computed when dimensions are omitted.
    /// </summary>
    public sealed class PrintDefinition
    {
        /// <summary>印刷定義とログリスト定義 (*.hxlist.json) の JSON の書式。</summary>
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public const string FileExtension = ".hxprint.json";

        /// <summary>
        /// These defaults describe a 100 x 148 mm single-cell card, the same page as
        /// CreateDefaultCard.
        /// </summary>
        public string Name { get; set; } = "Untitled";
        public PrintKind Kind { get; set; } = PrintKind.Card;
        public double PageWidthMm { get; set; } = 100;
        public double PageHeightMm { get; set; } = 148;

        /// <summary>Grid multi-column (one cell per item). Cell size when CellWidthMm=0 is auto-computed: (PageWidth-OffsetX*2-GapX*(Cols-1))/Cols.</summary>
        public int Columns { get; set; } = 1;

        /// <summary>
        /// Values below 1 count as 1 in ItemsPerPage and in the cell-size divisors.
        /// </summary>
        public int Rows { get; set; } = 1;
        /// <summary>
        /// Margin applied on both opposite edges of the page, so it is subtracted twice when cell
        /// sizes are derived.
        /// </summary>
        public double OffsetXMm { get; set; }
        public double OffsetYMm { get; set; }
        /// <summary>
        /// Zero or negative means the size is derived from the page; see EffectiveCellWidthMm.
        /// </summary>
        public double CellWidthMm { get; set; }
        public double CellHeightMm { get; set; }
        /// <summary>
        /// Spacing between adjacent cells; only Columns - 1 gaps fit across a row.
        /// </summary>
        public double GapXMm { get; set; }
        public double GapYMm { get; set; }

        /// <summary>QSOs folded into one item (one free-format card containing multiple QSOs, R-QSLCard style).</summary>
        public int MaxQsosPerItem { get; set; } = 1;

        /// <summary>
        /// A comma-separated fallback list kept as one string.
        /// </summary>
        public string FontFamily { get; set; } = "Yu Gothic UI, Meiryo UI, Segoe UI";

        /// <summary>Email image width (px).</summary>
        public int ImageWidthPx { get; set; } = 1200;

        public string? BackgroundImage { get; set; }

        /// <summary>
        /// May be read back as null from JSON; FromJson replaces that with an empty list.
        /// </summary>
        public List<PrintElement> Elements { get; set; } = [];

        /// <summary>
        /// Not written to JSON; set by Load and Save and used by ResolvePath as the base directory
        /// for relative paths.
        /// </summary>
        [JsonIgnore]
        public string? FilePath { get; set; }

        /// <summary>
        /// For the built-in label page, auto sizing would give (210 - 18.6*2 - 0*1) / 2 = 86.4 mm,
        /// matching its explicit value; Math.Max keeps the divisor at least 1 when Columns is zero
        /// or negative.
        /// </summary>
        [JsonIgnore]
        public double EffectiveCellWidthMm => CellWidthMm > 0
            ? CellWidthMm
            : (PageWidthMm - OffsetXMm * 2 - GapXMm * (Columns - 1)) / Math.Max(1, Columns);

        /// <summary>
        /// Same rule vertically: (297 - 21.5*2) / 6 is about 42.3 mm for the label page.
        /// </summary>
        [JsonIgnore]
        public double EffectiveCellHeightMm => CellHeightMm > 0
            ? CellHeightMm
            : (PageHeightMm - OffsetYMm * 2 - GapYMm * (Rows - 1)) / Math.Max(1, Rows);

        /// <summary>
        /// 2 columns by 6 rows gives 12 items per page.
        /// </summary>
        [JsonIgnore]
        public int ItemsPerPage => Math.Max(1, Columns) * Math.Max(1, Rows);

        public static PrintDefinition Load(string path)
        {
            // The file is decoded as UTF-8, and all normalisation happens in FromJson.
            var def = FromJson(File.ReadAllText(path, System.Text.Encoding.UTF8));
            // Set after parsing because FilePath is excluded from JSON.
            def.FilePath = path;
            return def;
        }

        /// <summary>
        /// FilePath becomes the absolute path actually written, not the string passed in.
        /// </summary>
        public void Save(string path) => FilePath = WriteJson(path, ToJson());

        /// <summary>JSON を一時ファイル経由で書き、書いたファイルの完全パスを返す。</summary>
        internal static string WriteJson(string path, string json)
        {
            // Expanding to a full path first gives the directory lookup a complete path even for a
            // bare file name such as "card.hxprint.json".
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Writing to a sibling ".tmp" file and then moving it over the target means the target
            // is replaced only after the whole text has been written; if writing fails, the
            // earlier file is left as it was.
            var tmp = full + ".tmp";
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            File.Move(tmp, full, overwrite: true);
            return full;
        }

        public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

        public static PrintDefinition FromJson(string json)
        {
            // Deserialize returns null for the JSON literal null, which is turned into an error
            // here; malformed text throws from the serializer itself.
            var def = JsonSerializer.Deserialize<PrintDefinition>(json, JsonOptions)
                      ?? throw new InvalidDataException("Invalid print definition.");
            // Lists are repaired so later code can iterate Elements and each element's Columns
            // without null checks; null entries in the array are dropped.
            def.Elements ??= [];
            def.Elements.RemoveAll(e => e == null);
            foreach (var e in def.Elements)
            {
                e.Columns ??= [];
            }
            // Out-of-range widths are pulled into 200 to 6000 px, so 50 becomes 200 and 10000
            // becomes 6000.
            def.ImageWidthPx = Math.Clamp(def.ImageWidthPx, 200, 6000);
            return def;
        }

        public PrintDefinition Clone()
        {
            // A JSON round trip yields a deep copy of elements and columns and reapplies
            // FromJson's normalisation.
            var copy = FromJson(ToJson());
            // FilePath is ignored by the serializer, so it has to be copied across.
            copy.FilePath = FilePath;
            return copy;
        }

        /// <summary>Built-in starter definitions.</summary>
        public static PrintDefinition CreateDefault(PrintKind kind) => kind switch
        {
            PrintKind.Card => CreateDefaultCard(),
            PrintKind.Label => CreateDefaultLabel(),
            _ => CreateDefaultEmail()
        };

        public string? ResolvePath(string? path)
        {
            // Blank or whitespace paths mean no file and yield null.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Rooted paths, and any path on a definition not yet loaded or saved, are returned
            // unchanged; otherwise the path is taken relative to the definition's folder, so
            // "bg.png" with FilePath "D:\QSL\card.hxprint.json" becomes "D:\QSL\bg.png".
            return Path.IsPathRooted(path) || FilePath == null
                ? path
                : Path.Combine(Path.GetDirectoryName(FilePath)!, path);
        }

        /// <summary>100x148mm 個人カード</summary>
        public static PrintDefinition CreateDefaultCard() => new()
        {
            Name = "Standard postcard (100x148mm)",
            Kind = PrintKind.Card,
            PageWidthMm = 100,
            PageHeightMm = 148,
            MaxQsosPerItem = 3,
            Elements =
            {
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 10, Width = 84, Text = "{MyCall}",
                    FontSize = 30, Bold = true, Font = "Consolas" },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 24, Width = 84, Text = "{MyQth}", FontSize = 9 },
                new PrintElement { Type = PrintElementType.Line, X = 8, Y = 31, X2 = 92, Y2 = 31, Thickness = 0.5 },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 36, Width = 20, Text = "To Radio", FontSize = 10 },
                new PrintElement { Type = PrintElementType.Text, X = 28, Y = 33, Width = 64, Text = "{Call}", FontSize = 22,
                    Bold = true, Font = "Consolas" },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 46, Width = 84, Text = "Confirming our QSO", FontSize = 9 },
                new PrintElement
                {
                    Type = PrintElementType.Table, X = 8, Y = 52, Width = 84, RowHeight = 7, FontSize = 10, HeaderFontSize = 7,
                    Columns =
                    {
                        new PrintColumn { Header = "Date", Text = "{Date:yyyy/MM/dd}", Width = 1.6 },
                        new PrintColumn { Header = "Time ({Zone})", Text = "{Time}", Width = 1.1 },
                        new PrintColumn { Header = "MHz", Text = "{Freq}", Width = 1.0 },
                        new PrintColumn { Header = "Mode", Text = "{Mode}", Width = 0.9 },
                        new PrintColumn { Header = "RST", Text = "{His}", Width = 0.7 }
                    }
                },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 90, Width = 84, Text = "{Rmks1}", FontSize = 9 },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 110, Width = 84, Text = "{QslMsg}", FontSize = 16, Bold = true },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 122, Width = 84, Text = "73", FontSize = 14, Bold = true }
            }
        };

        /// <summary>Addressee label: 12-up on A4 (86.4 x 42.3mm)</summary>
        public static PrintDefinition CreateDefaultLabel() => new()
        {
            Name = "A4 label 12-up (86.4x42.3mm)",
            Kind = PrintKind.Label,
            PageWidthMm = 210,
            PageHeightMm = 297,
            Columns = 2,
            Rows = 6,
            OffsetXMm = 18.6,
            OffsetYMm = 21.5,
            CellWidthMm = 86.4,
            CellHeightMm = 42.3,
            MaxQsosPerItem = 3,
            Elements =
            {
                new PrintElement { Type = PrintElementType.Text, X = 4, Y = 3, Width = 50, Text = "To Radio {Call}",
                    FontSize = 12, Bold = true },
                new PrintElement { Type = PrintElementType.Text, X = 56, Y = 4, Width = 27, Text = "de {MyCall}", FontSize = 8, Align = "Right" },
                new PrintElement
                {
                    Type = PrintElementType.Table, X = 4, Y = 11, Width = 78.4, RowHeight = 5.5, FontSize = 8.5, HeaderFontSize = 6,
                    Columns =
                    {
                        new PrintColumn { Header = "Date", Text = "{Date:yyyy/MM/dd}", Width = 1.6 },
                        new PrintColumn { Header = "{Zone}", Text = "{Time}", Width = 1.0 },
                        new PrintColumn { Header = "MHz", Text = "{Freq}", Width = 1.0 },
                        new PrintColumn { Header = "Mode", Text = "{Mode}", Width = 0.9 },
                        new PrintColumn { Header = "RST", Text = "{His}", Width = 0.7 },
                        new PrintColumn { Header = "QSL", Text = "{QslShort}", Width = 0.8 }
                    }
                }
            }
        };

        /// <summary>E-mail QSL image: 148x100mm, width from ImageWidthPx</summary>
        public static PrintDefinition CreateDefaultEmail() => new()
        {
            Name = "E-Mail QSL (148x100mm)",
            Kind = PrintKind.EmailImage,
            PageWidthMm = 148,
            PageHeightMm = 100,
            MaxQsosPerItem = 1,
            ImageWidthPx = 1200,
            Elements =
            {
                new PrintElement { Type = PrintElementType.Rect, X = 0, Y = 0, Width = 148, Height = 100, Fill = "#FFF7F3E8", Thickness = 0 },
                new PrintElement { Type = PrintElementType.Rect, X = 0, Y = 0, Width = 148, Height = 26, Fill = "#FF0F6CBD", Thickness = 0 },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 4, Width = 90, Text = "{MyCall}", FontSize = 34,
                    Bold = true, Font = "Consolas", Color = "#FFFFFFFF" },
                new PrintElement { Type = PrintElementType.Text, X = 90, Y = 8, Width = 52, Text = "{MyQth}", FontSize = 9,
                    Align = "Right", Color = "#FFFFFFFF" },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 32, Width = 30, Text = "To Radio", FontSize = 11 },
                new PrintElement { Type = PrintElementType.Text, X = 36, Y = 29, Width = 100, Text = "{Call}", FontSize = 24,
                    Bold = true, Font = "Consolas" },
                new PrintElement
                {
                    Type = PrintElementType.Table, X = 8, Y = 45, Width = 132, RowHeight = 9, FontSize = 12, HeaderFontSize = 8,
                    Columns =
                    {
                        new PrintColumn { Header = "Date", Text = "{Date:yyyy/MM/dd}", Width = 1.6 },
                        new PrintColumn { Header = "UTC", Text = "{UtcTime}", Width = 1.0 },
                        new PrintColumn { Header = "MHz", Text = "{Freq}", Width = 1.0 },
                        new PrintColumn { Header = "Mode", Text = "{Mode}", Width = 0.9 },
                        new PrintColumn { Header = "RST", Text = "{His}", Width = 0.7 }
                    }
                },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 70, Width = 132, Text = "{Rmks1}", FontSize = 10 },
                new PrintElement { Type = PrintElementType.Text, X = 8, Y = 82, Width = 132, Text = "{QslMsg}   73", FontSize = 16, Bold = true }
            }
        };
    }
}
