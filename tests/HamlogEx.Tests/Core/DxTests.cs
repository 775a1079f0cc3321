/*
 * Checks the DX side of the core library against a real cty.dat copied next to the test binaries.
 * Covered areas: prefix lookup, the worked/confirmed index that grades a prospective contact, the
 * enricher that writes entity fields onto a QSO, distance, bearing and map links, the DXCC award
 * tally, and chart bucketing. Cty is loaded once and shared read-only by every test. At builds
 * minimal QSOs in June at a chosen day, year and hour, so each test sets only what it checks.
 */
using HamlogEx.Core.Awards;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;
using HamlogEx.Core.Stats;

namespace HamlogEx.Tests.Core;

/// <summary>cty.dat の引き当て、新規判定、QSO の補完と方位・地図、DXCC アワード、グラフ。</summary>
public sealed class DxTests
{
    /// <summary>
    /// Static, so the file is parsed once for the class rather than per test.
    /// </summary>
    private static readonly CtyDatabase Cty = CtyDatabase.Load(Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat"));

    /// <summary>
    /// The month is fixed at June. Kind is Utc, so any shift to display time starts from UTC.
    /// </summary>
    private static Qso At(string call, string band, string mode, int day = 1, int year = 2024, int hour = 0) =>
        new() { Callsign = call, Band = band, Mode = mode, StartUtc = new DateTime(year, 6, day, hour, 0, 0, DateTimeKind.Utc) };

    [Fact]
    public void CtyDatLookupFollowsPrefixesPortablesAndOverrides()
    {
        var ja = Cty.Lookup("ja1abc")!;
        Assert.Equal(("Japan", "JA", 25, 138.38, 9.0), (ja.Entity.Name, ja.Entity.PrimaryPrefix, ja.CqZone, ja.Longitude, ja.Entity.UtcOffset));
        Assert.Equal("JD/o", Cty.Lookup("JD1ABC")!.Entity.PrimaryPrefix);          // 最長一致
        Assert.Equal((3, 6), (Cty.Lookup("W6ABC")!.CqZone, Cty.Lookup("W6ABC")!.ItuZone)); // 別名のゾーン指定
        Assert.Equal(3, Cty.Lookup("W1AW/6")!.CqZone);                              // 数字だけの移動先
        Assert.Equal("KH6", Cty.Lookup("JA1ABC/KH6")!.Entity.PrimaryPrefix);
        Assert.Equal("KH6", Cty.Lookup("KH6/JA1ABC")!.Entity.PrimaryPrefix);
        Assert.Equal("JA", Cty.Lookup("JA1ABC/P")!.Entity.PrimaryPrefix);
        // A /MM suffix expects no entity at all, unlike /P, which keeps the home prefix.
        Assert.Null(Cty.Lookup("JA1ABC/MM"));
        Assert.Equal("I", Cty.Lookup("IH9XYZ")!.Entity.PrimaryPrefix);
        // The same call gives two answers: the extra WAE entities are consulted only when
        // includeWae is set.
        Assert.Equal("IG9", Cty.Lookup("IH9XYZ", includeWae: true)!.Entity.PrimaryPrefix);
        Assert.Equal("Germany", Cty.FindEntity("DL")!.Name);
    }

    [Fact]
    public void WorkedIndexRanksStatusesInPrecedence()
    {
        var confirmed = At("W1AW", "40m", "CW");
        confirmed.Qsl = new QslInfo('J', true, true);
        // The modes are mixed case on purpose. Under Paper policy, W1AW's QslInfo is expected to
        // count as a confirmation, which the EntityConfirmed check below relies on.
        var idx = WorkedIndex.Build([At("JA1ABC", "20m", "ssb"), confirmed, At("K1ABC", "20m", "SSB")], Cty, ConfirmationPolicy.Paper);

        Assert.Equal(DxStatus.Dupe, idx.Evaluate("JA1ABC/1", "20m", "SSB").Status);   // 記録は大文字、照合も大文字
        Assert.Equal(DxStatus.NewEntity, idx.Evaluate("DL1XX", "20m", "CW").Status);
        // W2XYZ shares its entity with W1AW (40m CW) and K1ABC (20m SSB), so only band and mode
        // change the result. 15m is an unworked band, FT8 an unworked mode, 20m CW an unworked
        // pairing of known band and mode, and 40m CW a pairing already in the log.
        Assert.Equal(DxStatus.NewBand, idx.Evaluate("W2XYZ", "15m", "CW").Status);
        Assert.Equal(DxStatus.NewMode, idx.Evaluate("W2XYZ", "40m", "FT8").Status);
        Assert.Equal(DxStatus.NewSlot, idx.Evaluate("W2XYZ", "20m", "CW").Status);
        Assert.Equal(DxStatus.NewCallNewEntity, idx.Evaluate("W2XYZ", "40m", "CW").Status);
        Assert.Equal(DxStatus.WorkedBefore, idx.Evaluate("W1AW", "20m", "SSB").Status);
        Assert.Equal(DxStatus.NewCallsign, idx.Evaluate("ZZ1ZZ", "20m", "CW").Status);
        // An empty call expects Unknown rather than any of the new statuses.
        Assert.Equal(DxStatus.Unknown, idx.Evaluate("", "20m", "CW").Status);

        var w2 = idx.Evaluate("W2XYZ", "40m", "CW");
        Assert.True(w2.EntityConfirmed && w2.EntityBandConfirmed);
        // The portable suffix is stripped before counting, so W1AW/P finds the single W1AW QSO.
        Assert.Equal(1, idx.Evaluate("W1AW/P", "40m", "SSB").CallQsoCount);
        // The expected tuple is (true, false): the JA entity is worked, but its only QSO carries
        // no confirmation.
        Assert.Equal((true, false), idx.EntityStatus("JA"));
    }

    [Fact]
    public void EnrichmentFillsDxFieldsAndGeoGivesBearingAndMapUrl()
    {
        var q = At("W6ABC", "20m", "SSB");
        // The first call reports that fields were filled. The second returns false because nothing
        // is left to change.
        Assert.True(QsoEnricher.Enrich(q, Cty));
        Assert.Equal(("K", "United States", "NA", 3, 6, "W6"), (q.DxccPrefix, q.Country, q.Continent, q.CqZone, q.ItuZone, q.WpxPrefix));
        Assert.False(QsoEnricher.Enrich(q, Cty));

        // Only a grid locator is supplied, so the own position has to come from it.
        var me = GeoLocation.MyPosition(null, null, "PM95vq");
        Assert.NotNull(me);
        // With no area code or grid, the resolver falls back to the cty entry, hence
        // GeoSource.Entity below.
        var target = GeoLocation.Resolve(null, "", Cty.Lookup(q.Callsign));
        var v = GeoLocation.Vector(me, target)!.Value;
        Assert.Equal((GeoSource.Entity, "NE"), (v.Target.Source, v.Compass));
        // A range rather than an exact figure, so small changes in entity coordinates or the
        // distance formula do not break the check.
        Assert.InRange(v.DistanceKm, 9000, 11000);
        // With no coordinates from an area code, the label is trimmed and URL-encoded into the
        // query (" San Jose, CA" becomes San%20Jose%2C%20CA).
        Assert.Equal("https://www.google.com/maps/search/?api=1&query=San%20Jose%2C%20CA", GeoLocation.MapUrl(target, " San Jose, CA"));

        var code = new AreaCode("100101", "東京都千代田区", "Ku", 35.6939, 139.7536);
        var pinned = GeoLocation.Resolve(code, "PM95", null);
        Assert.Equal(GeoSource.AreaCode, pinned!.Value.Source);
        // Clearing the latitude makes the grid win instead, so an area code is preferred only when
        // it carries coordinates.
        Assert.Equal(GeoSource.Grid, GeoLocation.Resolve(code with { Latitude = null }, "PM95", null)!.Value.Source);
        // For an area-code target, the query is the coordinates and the label is ignored.
        Assert.Equal("https://www.google.com/maps/search/?api=1&query=35.6939,139.7536", GeoLocation.MapUrl(pinned, "Chiyoda"));
    }

    [Fact]
    public void DxccAwardCountsWorkedAndConfirmedUnderThePolicy()
    {
        var ja = At("JA1ABC", "20m", "SSB");
        ja.LotwReceived = true;
        var unknown = At("ZZ1ZZ", "40m", "CW");
        // A DXCC number with no entity in the table. It is expected under the key #999 and still
        // counted as worked.
        unknown.Dxcc = 999;
        List<Qso> qsos = [ja, At("W1AW", "40m", "CW"), At("IH9XYZ", "15m", "FT8"), unknown];

        var lotw = AwardEngine.Compute(new DxccAward(Cty), qsos, ConfirmationPolicy.Lotw, includeUnworked: true);
        Assert.Equal((4, 1, 6), (lotw.Worked, lotw.Confirmed, lotw.Total));
        var japan = lotw.Entities.Single(e => e.Key == "JA");
        // Bands and modes map to a status letter, and SSB is grouped under PHONE.
        Assert.Equal(("Japan", 'C', 'C'), (japan.Name, japan.Bands["20m"], japan.Modes["PHONE"]));
        Assert.Contains(lotw.Entities, e => e.Key == "#999" && e.Worked);
        Assert.Contains(lotw.Entities, e => e.Key == "DL" && !e.Worked);
        // Bands come back ordered by wavelength, longest first, not in the order the QSOs list
        // them (20m, 40m, 15m).
        Assert.Equal(["40m", "20m", "15m"], lotw.Bands);

        // With paper and eQSL only, the LoTW flag confirms nothing, and none of these QSOs sets
        // Qsl.
        Assert.Equal(0, AwardEngine.Compute(new DxccAward(Cty), qsos, ConfirmationPolicy.Paper | ConfirmationPolicy.Eqsl).Confirmed);
        var fortyCw = AwardEngine.Compute(new DxccAward(Cty), qsos, ConfirmationPolicy.Lotw, options: new AwardOptions { Band = "40m" });
        // The band option narrows the count to the two 40m QSOs, W1AW and ZZ1ZZ.
        Assert.Equal(2, fortyCw.QsoCount);
    }

    [Fact]
    public void ChartsBucketQsosAndCountDistinctStations()
    {
        // JA1ABC and JA1ABC/P share a base call, which is what makes station counts differ from
        // QSO counts below.
        List<Qso> qsos = [At("JA1ABC", "20m", "SSB", year: 2022), At("JA1ABC/P", "20m", "CW", hour: 5), At("W1AW", "40m", "CW", hour: 5)];
        qsos[2].Continent = "NA";
        qsos[0].Continent = "AS";

        // Years with no QSOs between the first and last are filled with zero points. The second
        // number of each point counts distinct stations.
        Assert.Equal([new ChartPoint("2022", 1, 1), new ChartPoint("2023", 0, 0), new ChartPoint("2024", 2, 2)],
            QsoCharts.Compute(qsos, ChartKind.Year));
        // On 20m the two JA1ABC QSOs count as one station, giving 2 QSOs and 1 station.
        Assert.Equal([new ChartPoint("40m", 1, 1), new ChartPoint("20m", 2, 1)], QsoCharts.Compute(qsos, ChartKind.Band));
        Assert.Equal(new ChartPoint("CW", 2, 2), QsoCharts.Compute(qsos, ChartKind.Mode)[0]);
        // The hour list is indexed by hour, so element 5 is labelled 05 and holds the two 05:00
        // QSOs.
        Assert.Equal(new ChartPoint("05", 2, 2), QsoCharts.Compute(qsos, ChartKind.Hour)[5]);
        Assert.Equal(["AS", "NA"], QsoCharts.Compute(qsos, ChartKind.Continent).Select(p => p.Label));
        // Months are bucketed in UTC+9. The reference instant, 20:00 UTC on the last day of June,
        // lands in July after the shift. So the 24-month window ends with an empty 24/07 bucket,
        // and the June QSOs fall in the bucket before it.
        var months = QsoCharts.Compute(qsos, ChartKind.Month, t => t.AddHours(9), new DateTime(2024, 6, 30, 20, 0, 0, DateTimeKind.Utc));
        Assert.Equal((24, "24/07", 0), (months.Count, months[^1].Label, months[^1].Qsos));
        Assert.Equal(2, months[^2].Qsos);
    }
}
