/*
 * Tests log lists. A definition with a title template, a row condition and columns is saved,
 * loaded, turned into rows from QSOs and written as CSV, TSV or fixed-width text. The condition
 * "Mode = CW" keeps the two CW records, so W1AW never appears in the output.
 */
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Tests.Services;

public sealed class LogListTests : IDisposable
{
    private readonly ServicesTempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Supplies the value that {MyCall} is replaced with in the title.
    /// </summary>
    private static readonly QslRenderContext Context = new() { MyCallsign = "JA1ZZZ" };

    private static readonly Qso[] Qsos =
    [
        new() { Callsign = "JA1ABC", StartUtc = new DateTime(2024, 5, 3, 12, 0, 0), Mode = "CW", Name = "山田, 太郎" },
        new() { Callsign = "W1AW", StartUtc = new DateTime(2024, 5, 4, 1, 0, 0), Mode = "SSB", Name = "Hiram" },
        new() { Callsign = "JH3XYZ", StartUtc = new DateTime(2024, 5, 5, 2, 0, 0), Mode = "CW", Name = "鈴木" },
    ];

    private static LogListDefinition Definition() => new()
    {
        Name = "cw", Title = "{MyCall} CW log", Condition = "Mode = CW",
        Columns =
        [
            new LogListColumn { Header = "Call", Template = "{Call}", Chars = 8 },
            new LogListColumn { Header = "名前", Template = "{Name}", Chars = 6, Align = "Right" },
        ],
    };

    [Fact]
    public void LogList_IsWrittenAsCsvAndTsv_InUtf8AndShiftJis()
    {
        var saved = _dir.File("cw.hxlist.json");
        Definition().Save(saved);
        var def = LogListDefinition.Load(saved);
        Assert.Equal("JA1ZZZ CW log", LogListBuilder.ResolveTitle(def, Context));

        // CSV quotes the name because it contains a comma, while TSV writes the name as it is.
        foreach (var (format, encoding, expected) in new[]
                 {
                     (LogListTextFormat.Csv, "UTF-8", "Call,名前\r\nJA1ABC,\"山田, 太郎\"\r\nJH3XYZ,鈴木\r\n"),
                     (LogListTextFormat.Tsv, "Shift_JIS", "Call\t名前\r\nJA1ABC\t山田, 太郎\r\nJH3XYZ\t鈴木\r\n"),
                 })
        {
            def.TextFormat = format;
            def.TextEncoding = encoding;
            var path = _dir.File($"list-{format}");
            // LogListExport と同じ書き方
            File.WriteAllText(path, LogListBuilder.ToText(def, LogListBuilder.BuildRows(def, Qsos, Context)), LogListBuilder.GetEncoding(def));

            var bytes = File.ReadAllBytes(path);
            var reader = encoding == "UTF-8" ? System.Text.Encoding.UTF8 : TextEncodingDetector.ShiftJis;
            // Only UTF-8 output starts with a byte order mark. TrimStart removes that mark before
            // the text is compared.
            Assert.Equal(encoding == "UTF-8", bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]));
            Assert.Equal(expected, reader.GetString(bytes).TrimStart('\uFEFF'));
        }
    }

    [Fact]
    public void FixedWidthText_CountsFullWidthAsTwo_AndBadConditionThrows()
    {
        var def = Definition();
        def.TextFormat = LogListTextFormat.FixedWidth;
        def.TextHeader = false;

        var text = LogListBuilder.ToText(def, LogListBuilder.BuildRows(def, Qsos, Context));

        // Each column is padded to its Chars width, counting full-width characters as two, and
        // columns are joined by one space. JH3XYZ gets two pad spaces to reach 8, then one
        // separator, then 鈴木 (width 4) right-aligned in 6, which makes five spaces in all. The
        // longer name is cut to fit its column.
        Assert.Equal("JA1ABC   山田,\r\nJH3XYZ     鈴木\r\n", text);
        // An unbalanced parenthesis in the condition makes BuildRows throw FormatException.
        def.Condition = "(Mode = CW";
        Assert.Throws<FormatException>(() => LogListBuilder.BuildRows(def, Qsos, Context));
    }
}
