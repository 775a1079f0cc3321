/*
 * Tests the formats reached through FormatRegistry. The checks cover a HAMLOG CSV round trip,
 * choosing an importer from a file's content or extension, how the time-zone option changes
 * written dates and times, per-line warnings on import, and the typed-entry forms the CSV parser
 * accepts. Files go into a temporary folder that Dispose deletes.
 */
using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Tests.Services;

public sealed class FormatTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly ServicesTempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Fills every field that the round trip compares. The remarks hold a comma and double quotes
    /// to exercise CSV quoting, and the Japanese text exercises Shift_JIS.
    /// </summary>
    private static Qso Sample(string call, DateTime utc, decimal mhz, string mode) => new()
    {
        Callsign = call, StartUtc = utc, FrequencyMHz = mhz, Mode = mode, RstSent = "599", RstReceived = "579",
        Code = "100110", GridLocator = "PM95", Qsl = new QslInfo('J', true, false),
        Name = "山田", Qth = "千代田区", Remarks1 = "rig, 50W", Remarks2 = "\"quoted\"",
    };

    [Fact]
    public void HamlogCsv_ExportThenImport_GivesSameQsos()
    {
        Qso[] qsos =
        [
            Sample("JA1ABC", new DateTime(2024, 5, 3, 12, 34, 0, DateTimeKind.Utc), 7.025m, "CW"),
            Sample("JH3XYZ/1", new DateTime(2023, 12, 31, 20, 5, 0, DateTimeKind.Utc), 430m, "FM"),
        ];
        var path = _dir.File("log.csv");
        // Exported in JST while StartUtc is UTC, so equal times after import show that the
        // conversion back to UTC works.
        FormatRegistry.Exporters.First(e => e.Id == "hamlog-csv").Export(path, qsos, new ExportOptions { TimeZone = TimeZoneMode.Jst });

        // Reading the file as Shift_JIS only finds the name if the exporter wrote in that
        // encoding.
        Assert.Contains("山田", File.ReadAllText(path, TextEncodingDetector.ShiftJis));
        // The station callsign is not in the file. It comes from the import options and is set on
        // every imported record.
        var result = FormatRegistry.Importers.First(i => i.Id == "hamlog-csv").Import(path, new ImportOptions { StationCallsign = "JA1ZZZ" });

        Assert.Empty(result.Warnings);
        Assert.Equal(qsos.Length, result.Qsos.Count);
        foreach (var (expected, actual) in qsos.Zip(result.Qsos))
        {
            Assert.Equal(
                (expected.Callsign, expected.StartUtc, expected.FrequencyMHz, expected.Band, expected.Mode, expected.RstSent,
                    expected.RstReceived, expected.Code, expected.GridLocator, expected.Qsl, expected.Name, expected.Qth,
                    expected.Remarks1, expected.Remarks2),
                (actual.Callsign, actual.StartUtc, actual.FrequencyMHz, actual.Band, actual.Mode, actual.RstSent,
                    actual.RstReceived, actual.Code, actual.GridLocator, actual.Qsl, actual.Name, actual.Qth,
                    actual.Remarks1, actual.Remarks2));
            Assert.Equal("JA1ZZZ", actual.StationCallsign);
        }
    }

    [Fact]
    public void FindImporterFor_PicksByContentThenExtension()
    {
        const string adif = "header\r\n<ADIF_VER:5>3.1.4 <EOH>\r\n<CALL:6>JA1ABC<QSO_DATE:8>20240101<EOR>\r\n";
        const string hamlog = "\"JA1ABC\",\"24/01/01\",\"12:00J\",\"59\",\"59\",\"7\",\"SSB\",\"\",\"\",\"J\",\"\",\"\",\"\",\"\",\"0\"\r\n";
        string Write(string name, string text) { var p = _dir.File(name); File.WriteAllText(p, text); return p; }

        // Content decides first: ADIF text is recognised even in a .csv file. Empty or missing
        // files fall back to the extension, which is matched without regard to case. Unrecognised
        // text in a .txt file gives null.
        Assert.Equal("adif", FormatRegistry.FindImporterFor(Write("a.adi", adif))?.Id);
        Assert.Equal("adif", FormatRegistry.FindImporterFor(Write("adif.csv", adif))?.Id);
        Assert.Equal("hamlog-csv", FormatRegistry.FindImporterFor(Write("hamlog.txt", hamlog))?.Id);
        Assert.Equal("hamlog-csv", FormatRegistry.FindImporterFor(Write("empty.csv", ""))?.Id);
        Assert.Equal("adif", FormatRegistry.FindImporterFor(_dir.File("missing.ADIF"))?.Id);
        Assert.Null(FormatRegistry.FindImporterFor(Write("notes.txt", "hello")));
    }

    [Fact]
    public void Export_InJstAndUtc_WritesTheRightDatesAndTimes()
    {
        // 2024-01-01 20:30 UTC は JST では翌日 05:30
        Qso[] qsos = [Sample("JA1ABC", new DateTime(2024, 1, 1, 20, 30, 0, DateTimeKind.Utc), 14.025m, "CW")];
        string Export(string id, TimeZoneMode zone)
        {
            var path = _dir.File($"{id}-{zone}");
            FormatRegistry.Exporters.First(e => e.Id == id).Export(path, qsos, new ExportOptions { TimeZone = zone });
            return File.ReadAllText(path, TextEncodingDetector.ShiftJis);
        }

        // ADIF の QSO_DATE / TIME_ON は規格で UTC。どちらの指定でも UTC で書く
        foreach (var zone in new[] { TimeZoneMode.Jst, TimeZoneMode.Utc })
        {
            // ADIF ignores the zone option, so both passes must show the same UTC date and time.
            var adif = Export("adif", zone);
            Assert.Contains("<QSO_DATE:8>20240101", adif);
            Assert.Contains("<TIME_ON:6>203000", adif);
        }
        // 20:30 UTC plus nine hours is 05:30 on the next day, marked J. In UTC mode the date is
        // kept and the time is marked U.
        Assert.StartsWith("\"JA1ABC\",\"24/01/02\",\"05:30J\",", Export("hamlog-csv", TimeZoneMode.Jst));
        Assert.StartsWith("\"JA1ABC\",\"24/01/01\",\"20:30U\",", Export("hamlog-csv", TimeZoneMode.Utc));
    }

    [Fact]
    public void HamlogCsvImport_ReportsBadLinesAndKeepsTheRest()
    {
        var path = _dir.File("bad.csv");
        File.WriteAllText(path, string.Join("\r\n",
            "\"JA1ABC\",\"24/01/01\",\"12:00U\",\"59\",\"59\",\"7\",\"SSB\"",
            "",
            "\"JA2ABC\",\"24/13/01\",\"12:00U\",\"59\",\"59\",\"7\",\"SSB\",\"\",\"\",\"J\",\"\",\"\",\"\",\"\",\"0\"",
            "\"JA3ABC\",\"24/01/01\",\"25:00U\",\"59\",\"59\",\"7\",\"SSB\",\"\",\"\",\"J\",\"\",\"\",\"\",\"\",\"0\"",
            "\"JA4ABC\",\"24/01/01\",\"0905U\",\"59\",\"59\",\"7\",\"SSB\",\"\",\"\",\"J\",\"\",\"\",\"\",\"\",\"0\""), Encoding.UTF8);

        var result = new HamlogCsvImporter().Import(path, new ImportOptions());

        // Warnings carry the 1-based file line, so the blank line still counts. SkippedCount
        // counts only the three lines that were warned about.
        Assert.Equal([1, 3, 4], result.Warnings.Select(w => w.LineNumber));
        Assert.Contains("Too few fields", result.Warnings[0].Message);
        Assert.Equal(3, result.SkippedCount);
        var q = Assert.Single(result.Qsos);
        // The time is marked U, so 0905 is taken as 09:05 with no shift. DateTime equality ignores
        // Kind, so the expected value needs no UTC kind.
        Assert.Equal(("JA4ABC", new DateTime(2024, 1, 1, 9, 5, 0)), (q.Callsign, q.StartUtc));
    }

    [Fact]
    public void EntryFormsOfDateAndTime_AreRead()
    {
        // 入力欄の形: 4 桁の年と 0 を省いた月日、小文字の時刻帯、時刻帯の無い時刻 (このパソコンの時刻)
        Assert.True(HamlogCsvFormat.TryParseDate("2024/5/3", out var date));
        Assert.True(HamlogCsvFormat.TryParseTime("1234u", out _, out var utc));
        Assert.True(HamlogCsvFormat.TryParseTime("9:05", out var time, out var local));
        // One tuple lets a single assertion show every mismatched value at once.
        Assert.Equal((new DateTime(2024, 5, 3), TimeZoneMode.Utc, new TimeSpan(9, 5, 0), TimeZoneMode.Local), (date, utc, time, local));
    }
}
