/*
 * Tests area statistics over a small fixed log, and the XLSX writer that stores such tables. The
 * saved workbook is opened as a zip and its XML parts are read back to check sheet names, rows,
 * cells, styles and column widths.
 */
using System.IO.Compression;
using System.Xml.Linq;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Stats;

namespace HamlogEx.Tests.Services;

public sealed class StatsTests : IDisposable
{
    private readonly ServicesTempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private static Qso Q(string call, string mode, string band = "40m") => new() { Callsign = call, Mode = mode, Band = band };

    /// <summary>
    /// In this log, portable suffixes decide the area but not the station. JA1ABC/3 counts in area
    /// 3 yet is the same station as JA1ABC, and W1AW/P is the same station as W1AW. That gives 3 JA
    /// stations, 2 DX stations and 5 in total. Satellite counts JR0AAA on SAT and DL1ABC on
    /// 2m/70cm.
    /// </summary>
    private static readonly Qso[] Log =
    [
        Q("JA1ABC", "CW"), Q("JA1ABC", "CW", "20m"), Q("JA1ABC/3", "SSB"), Q("7K4XYZ", "CW"),
        Q("JR0AAA", "SAT", "2m"), Q("W1AW", "CW"), Q("W1AW/P", "SSB"), Q("DL1ABC", "CW", "2m/70cm"),
    ];

    [Fact]
    public void AreaStatistics_OfASmallLog()
    {
        // An empty mode filter counts every record.
        var all = AreaStatistics.Compute(Log, []);

        Assert.Equal(["0", "1", "2", "3", "4", "5", "6", "7", "8", "9"], all.Domestic.Select(d => d.Key));
        Assert.Equal((1, 1), (all.Domestic[0].Qsos, all.Domestic[0].Stations));
        Assert.Equal((2, 1), (all.Domestic[1].Qsos, all.Domestic[1].Stations));
        Assert.Equal((1, 1), (all.Domestic[3].Qsos, all.Domestic[3].Stations));
        Assert.Equal((1, 1), (all.Domestic[4].Qsos, all.Domestic[4].Stations));
        Assert.Equal(new AreaCount("JA", 5, 3), all.DomesticTotal);
        Assert.Equal(new AreaCount("DX", 3, 2), all.Dx);
        Assert.Equal((8, 5, 2), (all.TotalQsos, all.TotalStations, all.Satellite));

        // The lowercase "cw" still matches CW. That leaves JA1ABC twice, 7K4XYZ, W1AW and DL1ABC,
        // which is 5 QSOs from 4 stations, one of them on 2m/70cm. Area 3 drops to zero because
        // JA1ABC/3 was SSB.
        var cw = AreaStatistics.Compute(Log, ["cw"]);
        Assert.Equal((5, 4, 1), (cw.TotalQsos, cw.TotalStations, cw.Satellite));
        Assert.Equal(0, cw.Domestic[3].Qsos);
    }

    [Fact]
    public void Statistics_SavedAsXlsx_OpenAsZipWhoseSheetHoldsTheRows()
    {
        var r = AreaStatistics.Compute(Log, []);
        var wb = new XlsxWriter();
        // The brackets are removed from the sheet name, and the second sheet with the same name
        // gets " (2)".
        var area = wb.AddSheet("エリア別 [集計]");
        area.AddRow("log.hxlog  2024/05/03");
        area.AddHeader("Area", "QSOs", "Stations");
        foreach (var d in r.Domestic) area.AddRow(d.Key, d.Qsos, d.Stations);
        // DBNull leaves column C out, so this row has cells only in A, B and D. The text
        // round-trips through XML escaping.
        area.AddRow("A&B <DX>", r.Dx.Qsos, DBNull.Value, r.Dx.Stations);
        area.SetColumnWidth(0, 18).SetColumnWidth(1, 12);
        wb.AddSheet("エリア別 [集計]").AddRow("second");
        var path = _dir.File("stats.xlsx");

        wb.Save(path);

        using var zip = ZipFile.OpenRead(path);
        XDocument Part(string name) => XDocument.Load(zip.GetEntry(name)!.Open());
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.Equal(["エリア別 集計", "エリア別 集計 (2)"],
            Part("xl/workbook.xml").Descendants(ns + "sheet").Select(s => (string)s.Attribute("name")!));
        var rows = Part("xl/worksheets/sheet1.xml").Descendants(ns + "row").ToList();
        // One title row, one header row, ten area rows and the DX row make 13.
        Assert.Equal(13, rows.Count);
        // The header cells carry style index 1.
        Assert.Equal("1", (string)rows[1].Elements(ns + "c").First().Attribute("s")!);
        Assert.Equal(["1", "2", "1"], rows[3].Elements(ns + "c").Select(c => c.Value));
        var last = rows[^1].Elements(ns + "c").ToList();
        Assert.Equal(["A13", "B13", "D13"], last.Select(c => (string)c.Attribute("r")!));
        Assert.Equal(["A&B <DX>", "3", "2"], last.Select(c => c.Value));
        Assert.Equal("18", (string)Part("xl/worksheets/sheet1.xml").Descendants(ns + "col").First().Attribute("width")!);
    }
}
