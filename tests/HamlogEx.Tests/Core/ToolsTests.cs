/*
 * Tests the core tools: bulk find-and-replace over QSO text fields through QsoReplacer's Preview,
 * Validate and Apply, user call lists loaded from CSV, TSV and text files, grayline sun position
 * and great-circle paths, the bundled world land outlines, and keyer macro expansion. Each test
 * builds its own input. List files go into a temporary directory that belongs to the instance and
 * is removed in Dispose. Log returns a new two-QSO list on each call, so a change made by Apply
 * stays inside the one test.
 */
using HamlogEx.Core.Lists;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Station;

namespace HamlogEx.Tests.Core;

/// <summary>一括置換、ローカルのコールリスト、グレイラインと世界地図、キーヤーのマクロ。</summary>
public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("hx-core-tools").FullName;

    /// <summary>
    /// Recursive delete also removes the list files the tests wrote into the directory.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// JA1ABC has lowercase "tnx" and W1AW has uppercase "TNX" with an empty Name; the
    /// case-sensitivity and Empty-mode assertions depend on this.
    /// </summary>
    private static List<Qso> Log() =>
    [
        new() { Callsign = "JA1ABC", Name = "taro", Remarks1 = "tnx", Band = "20m", Mode = "SSB" },
        new() { Callsign = "W1AW", Name = "", Remarks1 = "TNX fb", Band = "40m", Mode = "CW" },
    ];

    /// <summary>
    /// Flattens each proposed change to "before&gt;after", so a whole preview compares as one list
    /// of strings. The empty default Condition is used by every call that gives no condition.
    /// </summary>
    private static List<string> Preview(List<Qso> log, QsoTextField field, ReplaceMatchMode match, string find, string replacement, string condition = "") =>
        QsoReplacer.Preview(log, new ReplaceOptions { Field = field, Match = match, Find = find, Replacement = replacement, Condition = condition })
            .Select(c => $"{c.Before}>{c.After}").ToList();

    [Fact]
    public void BulkReplacePreviewsEachMatchModeAndApplies()
    {
        var log = Log();
        // Contains matches without regard to case, so "tnx" and "TNX" are both hit. Only the
        // matched text is replaced, which keeps " fb".
        Assert.Equal(["tnx>Thanks", "TNX fb>Thanks fb"], Preview(log, QsoTextField.Remarks1, ReplaceMatchMode.Contains, "tnx", "Thanks"));
        // With the condition "Dx", only the W1AW record is previewed.
        Assert.Equal(["TNX fb>Thanks fb"], Preview(log, QsoTextField.Remarks1, ReplaceMatchMode.Contains, "tnx", "Thanks", "Dx"));
        // Append and Prepend ignore Find and change every row.
        Assert.Equal(["tnx>tnx 73", "TNX fb>TNX fb 73"], Preview(log, QsoTextField.Remarks1, ReplaceMatchMode.Append, "", " 73"));
        Assert.Equal(["tnx>QSL: tnx", "TNX fb>QSL: TNX fb"], Preview(log, QsoTextField.Remarks1, ReplaceMatchMode.Prepend, "", "QSL: "));
        // Empty changes only rows whose field is blank, so only W1AW's Name is set.
        Assert.Equal([">OM"], Preview(log, QsoTextField.Name, ReplaceMatchMode.Empty, "", "OM"));
        // The regex anchor replaces only the first character.
        Assert.Equal(["taro>Taro"], Preview(log, QsoTextField.Name, ReplaceMatchMode.Regex, "^t", "T"));
        Assert.Equal(["SSB>FT8", "CW>FT8"], Preview(log, QsoTextField.Mode, ReplaceMatchMode.SetAll, "", "ft8"));   // 書き込み後の正規化した値を見せる

        // "TARO" matches "taro", so Whole is also case-insensitive. Apply writes the previewed
        // After values into the same Qso objects, which is why log[0] changes.
        var options = new ReplaceOptions { Field = QsoTextField.Name, Match = ReplaceMatchMode.Whole, Find = "TARO", Replacement = "Taro" };
        var changes = QsoReplacer.Preview(log, options);
        QsoReplacer.Apply(changes, options.Field);
        Assert.Equal("Taro", log[0].Name);
    }

    [Fact]
    public void BulkReplaceRefusesOptionsThatCannotRun()
    {
        // An empty Find is reported by the code "EmptyFind". Validate returns null when the
        // options can run, as the Append case shows.
        Assert.Equal("EmptyFind", QsoReplacer.Validate(new ReplaceOptions { Match = ReplaceMatchMode.StartsWith }));
        // An unbalanced regex and an unparsable condition each yield a message instead of a throw.
        Assert.NotNull(QsoReplacer.Validate(new ReplaceOptions { Match = ReplaceMatchMode.Regex, Find = "(" }));
        Assert.NotNull(QsoReplacer.Validate(new ReplaceOptions { Match = ReplaceMatchMode.SetAll, Condition = "(Band=20m" }));
        Assert.Null(QsoReplacer.Validate(new ReplaceOptions { Match = ReplaceMatchMode.Append }));
        // Preview throws instead of returning an error code when the options fail validation.
        Assert.Throws<ArgumentException>(() => QsoReplacer.Preview(Log(), new ReplaceOptions { Match = ReplaceMatchMode.Contains }));
    }

    [Fact]
    public void UserListsMatchByBaseCallAcrossFiles()
    {
        // The CSV has a '#' comment line and a quoted field that contains a comma.
        File.WriteAllLines(Path.Combine(_dir, "club.csv"), ["# members", "JA1ABC,Taro,Tokyo", "\"W1AW\",\"ARRL, HQ\""]);
        // The TSV holds a portable call and a line whose call is not valid.
        File.WriteAllLines(Path.Combine(_dir, "fists.tsv"), ["JA1ABC/1\tFISTS #123", "not-a-call\tx"]);
        File.WriteAllLines(Path.Combine(_dir, "notes.txt"), ["JA1ABC  good fist", "K1AB"]);

        // Covers a name containing a comma and quotes, an unnamed list, a disabled list and a file
        // that does not exist.
        var set = UserListSet.Load(
        [
            new UserListDefinition { Name = "Club, \"A\"", Path = Path.Combine(_dir, "club.csv") },
            new UserListDefinition { Path = Path.Combine(_dir, "fists.tsv") },
            new UserListDefinition { Name = "off", Path = Path.Combine(_dir, "notes.txt"), Enabled = false },
            new UserListDefinition { Name = "gone", Path = Path.Combine(_dir, "missing.txt") },
        ]);

        // Commas and quotes are removed from the list name, and an unnamed list takes its file
        // name without the extension. The disabled list is not loaded. The missing file becomes
        // one error prefixed with the list name, not an exception.
        Assert.Equal(["Club A", "fists"], set.Lists.Select(l => l.Name));
        Assert.StartsWith("gone: ", Assert.Single(set.Errors));
        // "JA1ABC/P" matches both "JA1ABC" and "JA1ABC/1", so matching compares base calls. Each
        // match prints as "[list] info", with the extra fields joined by spaces.
        Assert.Equal(["[Club A] Taro Tokyo", "[fists] FISTS #123"], set.Find("JA1ABC/P").Select(m => m.ToString()));
        // Lookup ignores case, and the quoted CSV field keeps its comma.
        Assert.Equal("ARRL, HQ", Assert.Single(set.Find("w1aw")).Info);
        // Loading the disabled file directly still reads both lines, including "K1AB", which has
        // no info.
        Assert.Equal(2, UserList.Load("n", Path.Combine(_dir, "notes.txt")).Count);
    }

    [Fact]
    public void GraylineSunPositionAndGreatCirclePath()
    {
        // At 12:00 UTC near the June solstice, the sun should be overhead at about 23.4°N and
        // close to the Greenwich meridian.
        var solstice = Grayline.SubsolarPoint(new DateTime(2024, 6, 20, 12, 0, 0, DateTimeKind.Utc));
        Assert.InRange(solstice.Lat, 23.2, 23.6);
        Assert.InRange(solstice.Lon, -1.5, 1.5);
        // Six hours later in the day at the equinox puts the sun near 90°W: 6 h × 15° per hour =
        // 90°.
        var evening = Grayline.SubsolarPoint(new DateTime(2024, 3, 20, 18, 0, 0, DateTimeKind.Utc));
        Assert.InRange(evening.Lat, -0.5, 0.5);
        Assert.InRange(evening.Lon, -93, -87);

        // The last argument is a precision of 3 decimals. At the subsolar point the elevation is
        // 90°, and 90° of latitude away on the same meridian the sun sits on the horizon.
        Assert.Equal(90, Grayline.SunElevation(solstice.Lat, solstice.Lon, solstice), 3);
        Assert.Equal(0, Grayline.SunElevation(solstice.Lat - 90, solstice.Lon, solstice), 3);

        // Four steps give five points because both endpoints are included.
        var path = Grayline.GreatCircle(35.68, 139.77, 0, 0, steps: 4);
        Assert.Equal(5, path.Count);
        Assert.Equal((35.68, 139.77), (Math.Round(path[0].Lat, 6), Math.Round(path[0].Lon, 6)));
        Assert.Equal((0, 0), (Math.Round(path[^1].Lat, 6), Math.Round(path[^1].Lon, 6)));
        // The middle point path[2] should be equally far from both ends, compared to whole
        // kilometres.
        var half = HamlogEx.Core.Dx.Maidenhead.DistanceKm(35.68, 139.77, path[2].Lat, path[2].Lon);
        Assert.Equal(HamlogEx.Core.Dx.Maidenhead.DistanceKm(path[2].Lat, path[2].Lon, 0, 0), half, 0);
    }

    [Fact]
    public void WorldMapShipsLandOutlinesAsLatLon()
    {
        var land = WorldMap.Land;
        Assert.True(land.Count > 100);
        Assert.Contains(land, shell => shell.Any(p => p.Lat is > 35 and < 36 && p.Lon is > 139 and < 141));   // 本州の東京湾付近
        Assert.All(land, shell => Assert.All(shell, p => Assert.True(Math.Abs(p.Lat) <= 90 && Math.Abs(p.Lon) <= 180)));

        // Parse reads one shell per line and skips '#' and blank lines. The pair "x,7" is dropped,
        // which leaves 3 points. The two-point line is discarded, so two shells of 3 points
        // remain.
        var parsed = WorldMap.Parse("# comment\n1,2 3,4 5,6 x,7\n1,2 3,4\n\n10.5,-20 11,-21 12,-22\n");
        Assert.Equal([3, 3], parsed.Select(s => s.Length));
        // Each pair is read as latitude first, then longitude.
        Assert.Equal((10.5, -20), parsed[1][0]);
    }

    [Fact]
    public void KeyerMacrosExpandAndCutNumbersOnlyInTheExchange()
    {
        var values = new Dictionary<string, string> { ["MyCall"] = "JA1XYZ", ["Call"] = "W9ABC", ["Rst"] = "599", ["Serial"] = "001" };
        // Placeholder names match without regard to case. Unknown or absent keys such as {Name}
        // and {Foo} stay as written. Cut numbers touch only Rst and Serial, turning 599 into 5NN
        // and 001 into TT1, while the digit in JA1XYZ is kept.
        Assert.Equal("W9ABC DE JA1XYZ 5NN TT1 {Name} {Foo}", KeyerMacros.Expand("{call} DE {MyCall} {RST} {Serial} {Name} {Foo}", values, cutNumbers: true));
        Assert.Equal("599 001", KeyerMacros.Expand("{Rst} {Serial}", values));
        // On its own, CutNumbers maps 9 to N and 0 to T and leaves 5 unchanged.
        Assert.Equal("5NN TNT", KeyerMacros.CutNumbers("599 090"));
    }
}
