/*
 * Covers the QSL card side of the core library. Covered areas: print definition files and layout
 * validation, placeholder substitution, the condition language that gates elements, grouping QSOs
 * into cards and bureau sort order, transfer and exclude lists, the rig/antenna table, the QR
 * payload, and importing a card script from another format. Each test gets its own temp folder for
 * written files, deleted in Dispose. Q builds a 12:34 UTC QSO with fixed reports and a QslInfo
 * neither sent nor received, so tests vary only call, band, mode and remarks.
 */
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Tests.Core;

/// <summary>QSL 印刷定義・配置の検査・差し込み・条件式・JARL 順・転送/除外リスト・機器表・QR・TurboQSL の取り込み。</summary>
public sealed class QslTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hx-core-qsl").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static Qso Q(string call, string band = "20m", string mode = "CW", string rmks = "") => new()
    {
        Callsign = call, Band = band, Mode = mode, RstSent = "579", RstReceived = "599", Remarks1 = rmks,
        StartUtc = new DateTime(2024, 6, 1, 12, 34, 0, DateTimeKind.Utc), Qsl = new QslInfo('J', false, false),
    };

    [Fact]
    public void PrintDefinitionsSaveLoadAndTheDefaultsPassTheLayoutCheck()
    {
        // Every kind's default must validate with no issues, so a new kind needs a clean default.
        foreach (var kind in Enum.GetValues<PrintKind>())
            Assert.Empty(PrintLayout.Validate(PrintDefinition.CreateDefault(kind)));

        var def = PrintDefinition.CreateDefaultLabel();
        var path = Path.Combine(_dir, "label" + PrintDefinition.FileExtension);
        def.Save(path);
        // The kind is saved as its name, so renumbering enum members does not change saved files.
        Assert.Contains("\"Label\"", File.ReadAllText(path));    // 種類は名前で保存される
        var loaded = PrintDefinition.Load(path);
        // Comparing the JSON text checks that every saved property round-trips.
        Assert.Equal(def.ToJson(), loaded.ToJson());
        // Relative paths resolve against the folder the definition was loaded from.
        Assert.Equal(Path.Combine(_dir, "bg.jpg"), loaded.ResolvePath("bg.jpg"));
    }

    [Fact]
    public void LayoutCheckReportsEachKindOfFault()
    {
        // Two rows of 30 mm need 60 mm on a 50 mm page, and the background file does not exist;
        // both are page-level faults.
        var def = new PrintDefinition { PageWidthMm = 100, PageHeightMm = 50, Rows = 2, CellHeightMm = 30, BackgroundImage = "missing.png" };
        // Each element carries one fault, and its position here is the ElementIndex expected
        // below. In order: 0 has an unknown placeholder, 1 runs from x 90 to 110, 2 is a table
        // with no columns, 3 has blank text, 4 has a missing image, and 5 has an unbalanced
        // condition.
        def.Elements.AddRange(
        [
            new PrintElement { Text = "{Call} {Nope}", X = 1, Y = 1, Width = 20 },
            new PrintElement { Text = "x", X = 90, Y = 1, Width = 20 },
            new PrintElement { Type = PrintElementType.Table, X = 1, Y = 5, Width = 20 },
            new PrintElement { Text = " ", X = 1, Y = 1, Width = 5 },
            new PrintElement { Type = PrintElementType.Image, Path = "none.png", X = 1, Y = 1, Width = 5, Height = 5 },
            new PrintElement { Text = "x", X = 1, Y = 1, Width = 5, Condition = "(Band=20m" },
        ]);

        var issues = PrintLayout.Validate(def);
        // -1 marks issues that belong to the page rather than to an element.
        Assert.Contains(new PrintIssue(PrintIssueKind.CellsExceedPage, -1, "100x60 > 100x50"), issues);
        Assert.Contains(new PrintIssue(PrintIssueKind.UnknownPlaceholder, 0, "{Nope}"), issues);
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.OutsideCell, ElementIndex: 1 });
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.TableWithoutColumns, ElementIndex: 2 });
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.EmptyText, ElementIndex: 3 });
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.ImageNotFound, ElementIndex: 4 });
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.InvalidCondition, ElementIndex: 5 });
        Assert.Contains(issues, i => i is { Kind: PrintIssueKind.ImageNotFound, ElementIndex: -1, Detail: "missing.png" });
        // A default definition with zero columns expects InvalidSize as its single issue.
        Assert.Equal([PrintIssueKind.InvalidSize], PrintLayout.Validate(new PrintDefinition { Columns = 0 }).Select(i => i.Kind));
    }

    [Fact]
    public void PlaceholdersResolveInTheDisplayZoneAndLeaveUnknownNamesAlone()
    {
        // Display time is UTC plus 9 hours, so the 12:34 UTC QSO prints as 21:34.
        var ctx = new QslRenderContext { MyCallsign = "JA1XYZ", ZoneName = "JST", ToDisplayTime = t => t.AddHours(9) };
        var q = Q("JA1ABC");
        q.FrequencyMHz = 14.025m;

        // Names match regardless of case ({call}). {His:S} takes the S digit of the report sent, 7
        // from 579. Unknown names and a failing format such as {Date:%} stay as written, and
        // {Count} takes the count argument.
        Assert.Equal("JA1ABC 2024-06-01 21:34 JST 7 14.025 PSE QSL TNX {Nope} {Date:%} JA1XYZ 3",
            QslPlaceholders.Resolve("{call} {Date:yyyy-MM-dd} {Time} {Zone} {His:S} {Freq} {QslMsg} {Nope} {Date:%} {MyCall} {Count}", q, ctx, count: 3));
        // With ShowPlaceholders set, the placeholder text is kept instead of substituted.
        Assert.Equal("{Call}", QslPlaceholders.Resolve("{Call}", q, new QslRenderContext { ShowPlaceholders = true }));
        // Format suffixes are stripped from the reported names.
        Assert.Equal(["Call", "Nope"], QslPlaceholders.FindNames("{Call}-{Nope:x}"));
    }

    [Fact]
    public void ConditionLanguageEvaluatesAndReportsWhatDoesNotParse()
    {
        var q = Q("JA1ABC/P", band: "40m", mode: "FT8", rmks: "TNX fb");
        q.Qsl = new QslInfo('J', true, false);

        // A | separates alternatives for one field. The words and/or/not and the symbols &&/||/!
        // are interchangeable.
        Assert.True(QslCondition.Check("Band=20m|40m and not Dx", q));
        Assert.True(QslCondition.Check("Portable && Sent && !Rcvd", q));
        Assert.True(QslCondition.Check("Rmks1*=tnx || Mode=CW", q));
        // ~= takes a regular expression and *= matches contained text regardless of case (tnx
        // finds TNX); terms may also sit side by side with no operator.
        Assert.True(QslCondition.Check("Mode~='^F' Year>=2024 Qsl1=J", q));
        Assert.False(QslCondition.Check("Hour<12 or Club", q));
        // A blank condition counts as true.
        Assert.True(QslCondition.Check("   ", q));

        Assert.False(QslCondition.TryParse("(Band=20m", out _, out var error));
        Assert.NotEmpty(error);
        Assert.Throws<FormatException>(() => QslCondition.Parse("Band = "));
        // An unparsable condition returns whenInvalid instead of throwing.
        Assert.False(QslCondition.Check("(Band=20m", q, whenInvalid: false));
        // Fields lists each field once in first-seen order; band and Band count as the same.
        Assert.Equal(["Band", "Dx"], QslCondition.Parse("Band=20m and not Dx and band=40m")!.Fields);
    }

    [Fact]
    public void ItemsGroupPerStationAndJarlSortFollowsTheBureauOrder()
    {
        // JA1ABC and JA1ABC/1 group by base call, and maxPerItem 2 splits those three QSOs into 2
        // and 1; W1AW is the last item.
        var items = QslItem.Group([Q("JA1ABC"), Q("JA1ABC/1"), Q("JA1ABC"), Q("W1AW")], maxPerItem: 2);
        Assert.Equal([2, 1, 1], items.Select(i => i.Qsos.Count));

        var dx = Q("W1AW");
        dx.DxccPrefix = "K";
        List<Qso> log = [dx, Q("JA2ABC"), Q("JA0AAA"), Q("7K1XYZ"), Q("JH1AAA"), Q("JA1ZZZ"), Q("JA1AAA")];
        // Within call area 1 the expected order is JA, JH, then 7K. Area 2 follows, then area 0,
        // and the QSO with a DxccPrefix set goes last.
        Assert.Equal(["JA1AAA", "JA1ZZZ", "JH1AAA", "7K1XYZ", "JA2ABC", "JA0AAA", "W1AW"], JarlSorter.Sort(log).Select(q => q.Callsign));
        // GroupOf labels 7K1XYZ by its area as JA1, and a foreign QSO as DX followed by its
        // DxccPrefix.
        Assert.Equal(("JA1", "DX K"), (JarlSorter.GroupOf(log[3]), JarlSorter.GroupOf(dx)));
    }

    [Fact]
    public void TransferAndExcludeListsOnlyFilterJapaneseStations()
    {
        var file = Path.Combine(_dir, "transfer.txt");
        // The comment, the extra CSV column, the quotes and the /1 suffix are all tolerated; the
        // line that is not a call and the blank line are dropped.
        File.WriteAllLines(file, ["# JARL transfer list", "JA1ABC,Taro", "\"JA2DEF/1\"", "not a call!", ""]);
        var transfer = QslPrintFilter.LoadList(file);
        Assert.Equal(["JA1ABC", "JA2DEF"], transfer);

        // The first argument is the transfer list, the second the exclude list.
        var (print, skipped) = new QslPrintFilter(transfer, ["JA3GHI"]).Apply([Q("JA1ABC/P"), Q("JA3GHI"), Q("JA4JKL"), Q("W1AW")]);
        // W1AW passes despite being on neither list, since the lists apply only to Japanese calls.
        // JA1ABC/P passes by base call.
        Assert.Equal(["JA1ABC/P", "W1AW"], print.Select(q => q.Callsign));
        Assert.Equal([("JA3GHI", QslSkipReason.InExcludeList), ("JA4JKL", QslSkipReason.NotInTransferList)],
            skipped.Select(s => (s.Qso.Callsign, s.Reason)));
        // With no transfer list, an unlisted Japanese call passes, and Check returns null for a
        // call that is not skipped.
        Assert.Null(new QslPrintFilter(null, ["JA3GHI"]).Check("JA4JKL"));
    }

    [Fact]
    public void RigAntennaTableResolvesByNumberShortNameOrBand()
    {
        // The text holds a section header, a ; comment, two numbered entries, and an unnumbered
        // entry whose quoted first field lists two bands.
        var table = RigAntTable.ParseText("[EQ]\r\n; HAMLOG EQ_RigAnt\r\n1=7MHz,FT-991,50,Dipole,10m,,Tokyo,\r\n"
                                          + "2=144MHz,IC-705,5,GP,5m,,Portable,P\r\n\"14MHz,21MHz\",FTdx101,100,Yagi,15m,,,DX\r\n");
        Assert.Equal(3, table.Count);

        var ctx = new QslRenderContext { RigAnt = table };
        // With nothing in the remarks, the 40m QSO matches entry 1 by its 7MHz band.
        Assert.Equal("FT-991 Dipole", QslPlaceholders.Resolve("{Rig} {Ant}", Q("JA1ABC", band: "40m"), ctx));
        Assert.Equal("FTdx101 100", QslPlaceholders.Resolve("{Rig} {Pwr}", Q("JA1ABC", rmks: "rig#3"), ctx));
        // Rig=p selects the entry whose last column is P, overriding the 40m band match to entry
        // 1.
        Assert.Equal("IC-705 Portable", QslPlaceholders.Resolve("{Rig} {RigLoc}", Q("JA1ABC", band: "40m", rmks: "Rig=p"), ctx));
        Assert.Equal("FTdx101", RigAntTable.Resolve(table, Q("JA1ABC", band: "15m"))!.Rig);
        // 6m is in no entry's band list, so nothing resolves.
        Assert.Null(RigAntTable.Resolve(table, Q("JA1ABC", band: "6m")));

        // ToCsv followed by ParseText must reproduce every column compared below.
        var again = RigAntTable.ParseText(RigAntTable.ToCsv(table));
        Assert.Equal(table.Select(e => (e.Bands, e.Rig, e.Power, e.Antenna, e.Height, e.Location, e.Etc)),
            again.Select(e => (e.Bands, e.Rig, e.Power, e.Antenna, e.Height, e.Location, e.Etc)));
    }

    [Fact]
    public void QrPayloadCarriesTheQsoInJstAndMatchesTheLog()
    {
        var q = Q("ja1abc");
        q.FrequencyMHz = 14m;
        var data = QslQrData.FromQso(q, "JA1XYZ");
        // After the marker come the own call, yyMMdd date and HHmm time in JST (12:34 UTC plus 9 h
        // gives 2134), the frequency, the mode and the other station, all upper-cased.
        Assert.Equal("!!JA1XYZ_240601_2134_14_CW_JA1ABC", data.ToString());
        Assert.Equal("!!JA1XYZ_240601_2134_14_CW_JA1ABC", QslPlaceholders.Resolve("{QslQr}", q, new QslRenderContext { MyCallsign = "JA1XYZ" }));

        // 相手のカードの QR（全角・= 区切りでも読める）を自分のログと照合する
        Assert.True(QslQrData.TryParse("！！ＪＡ１ＡＢＣ=240601=2140=14=cw=JA1XYZ", out var read));
        // Reading converts back: 2140 JST is 12:40 UTC, and 14 MHz becomes the 20m band.
        Assert.Equal(("JA1ABC", "20m", new DateTime(2024, 6, 1, 12, 40, 0, DateTimeKind.Utc)), (read!.From, read.Band, read.Utc));
        var far = Q("JA1ABC");
        far.StartUtc = far.StartUtc.AddHours(1);
        // Only the first candidate matches. The QSO an hour later and the 40m QSO drop out, while
        // /P still matches by base call.
        var match = Assert.Single(read.Match([Q("JA1ABC/P"), far, Q("JA1ABC", band: "40m")]));
        // 12:40 read against 12:34 logged is 6 minutes.
        Assert.Equal(6, match.MinutesApart);
        // A truncated payload fails to parse.
        Assert.False(QslQrData.TryParse("!!JA1ABC_2406_x", out _));
    }

    [Fact]
    public void TurboQslTemplateImportConvertsCommandsAndNotesTheRest()
    {
        var path = Path.Combine(_dir, "card.QTP");
        // The script is written in Shift_JIS. Besides convertible commands, it holds an unknown
        // item, an unknown command, a jump, an unsupported condition and a command that can only
        // be approximated.
        File.WriteAllBytes(path, HamlogEx.Core.IO.TextEncodingDetector.ShiftJis.GetBytes(
            "; Turbo-QSL テンプレート\r\n*10 #Print 100,200,\"To Radio \"+!cp\r\n#Line 0,0,500,0\r\n?Rcv\r\n#Print 100,300,\"TNX \"+!Zz\r\n"
            + "?End\r\n#Jpg 0,0,1000,1480,\"back.jpg\"\r\n#Bogus 1\r\n$Goto 10\r\n?Whatever\r\n#PrintA 1,2,3,!QT\r\n"));

        var result = HamlogEx.Core.Qsl.TurboQslImporter.ImportFile(path);
        var def = result.Definition;
        // The name comes from the file name. Five commands convert: both Print lines, Line, Jpg
        // and PrintA.
        Assert.Equal(("card", 5), (def.Name, result.ConvertedCount));
        // Coordinates are divided by ten (100,200 becomes 10,20), !cp becomes {Call}, and the *10
        // label does not stop the line converting.
        Assert.Equal((10, 20, "To Radio {Call}", (string?)null), (def.Elements[0].X, def.Elements[0].Y, def.Elements[0].Text, def.Elements[0].Condition));
        // The line's end point of 500 scales to 50.
        Assert.Equal((PrintElementType.Line, 50.0), (def.Elements[1].Type, def.Elements[1].X2));
        // The unknown item stays as literal text, and the element between ?Rcv and ?End gets the
        // Rcvd condition.
        Assert.Equal(("TNX !Zz", "Rcvd"), (def.Elements[2].Text, def.Elements[2].Condition));
        // Image paths resolve next to the imported file.
        Assert.Equal(Path.Combine(_dir, "back.jpg"), def.Elements[3].Path);
        Assert.Equal([TurboQslNoteKind.UnsupportedItem, TurboQslNoteKind.UnsupportedCommand, TurboQslNoteKind.ControlFlow,
                      TurboQslNoteKind.UnsupportedCondition, TurboQslNoteKind.Approximated], result.Notes.Select(n => n.Kind));
        // Notes carry the 1-based line in the script, here the !Zz line.
        Assert.Equal(5, result.Notes[0].LineNumber);
    }
}
