/*
 * Tests WsjtxLogCsvImporter on a WSJT-X CSV log. It covers a quoted comment field containing a
 * comma, a row with an unparsable start time that is skipped with a line-numbered warning, band
 * derived from frequency, station callsign taken from the options, and ReadLatest returning the
 * last row.
 */
using HamlogEx.Core.IO;
using HamlogEx.Digital;

namespace HamlogEx.Tests.Digital;

public sealed class WsjtxLogCsvImporterTests
{
    [Fact]
    public void ImportsWsjtxLogAndReadsItsLatestRow()
    {
        var path = Path.Combine(Path.GetTempPath(), $"wsjtx-{Guid.NewGuid():N}.log");
        File.WriteAllText(path,
            "2024-05-01,12:30:00,2024-05-01,12:31:00,W1AW,FN31,14.075234,FT8,-10,-12,100,\"POTA, K-0001\",Hiram\n" +
            "2024-05-01,bad,2024-05-01,12:41:00,K1ABC,FN42,7.074,FT8,-05,-07,100,,\n" +
            "2024-05-01,12:50:00,2024-05-01,12:51:00,DL1ABC,JO62,7.074,FT4,+02,-01,50,,\n");
        try
        {
            var importer = new WsjtxLogCsvImporter();
            var result = importer.Import(path, new ImportOptions { StationCallsign = "JA1XYZ" });
            // K1ABC's start time is "bad", so that row is skipped.
            Assert.Equal(["W1AW", "DL1ABC"], result.Qsos.Select(q => q.Callsign));
            var first = result.Qsos[0];
            // 14.075234 MHz maps to 20m. The comment and name columns fill Remarks1 and Name, and
            // the station callsign comes from ImportOptions.
            Assert.Equal(("POTA, K-0001", "Hiram", "20m", "JA1XYZ"), (first.Remarks1, first.Name, first.Band, first.StationCallsign));
            Assert.Equal((1, 2), (result.SkippedCount, result.Warnings.Single().LineNumber));

            // ReadLatest returns the last row: 7.074 MHz maps to 40m, and the mode is FT4.
            var latest = importer.ReadLatest(path);
            Assert.Equal(("DL1ABC", "40m", "FT4"), (latest?.Callsign, latest?.Band, latest?.Mode));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
