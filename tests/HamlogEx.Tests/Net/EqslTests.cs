/*
 * Tests EqslClient against the EqslStandIn HTTP handler and an in-memory LogDatabase. Unsent QSOs
 * are uploaded in batches, with duplicates and rejections handled, and only the QSOs the callback
 * marks are flagged as sent. The other station's inbox is downloaded and matched to its log with
 * OnlineQsl.Apply. A wrong password ends the upload with a fatal message and fails the download.
 */
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Stubs;
using Microsoft.Data.Sqlite;

namespace HamlogEx.Tests.Net;

public sealed class EqslTests
{
    private static readonly DateTime T0 = new(2024, 5, 3, 10, 0, 0, DateTimeKind.Utc);

    private static LogDatabase OpenLog(params Qso[] qsos)
    {
        // Each call opens a new in-memory SQLite database, which the test disposes through using.
        var db = LogDatabase.Open(":memory:", new SqliteConnection("Data Source=:memory:"));
        foreach (var q in qsos) db.Qsos.Insert(q);
        return db;
    }

    /// <summary>
    /// QSOs are offset in minutes from T0. A null frequency produces the record the service rejects
    /// with "BAND missing".
    /// </summary>
    private static Qso Qso(string call, int minutes, decimal? mhz = 14.025m) =>
        new() { Callsign = call, StartUtc = T0.AddMinutes(minutes), FrequencyMHz = mhz, Mode = "CW", RstSent = "599" };

    /// <summary>
    /// With a batch size of 2, four unsent QSOs go out as two batches. The retry delay is zero, and
    /// accepted QSOs are marked through MarkOnline.
    /// </summary>
    private static Task<EqslUploadSummary> UploadUnsentAsync(LogDatabase db, EqslClient client, string user, string password) =>
        EqslClient.UploadInBatchesAsync(db.Qsos.FindUnsent(OnlineService.Eqsl),
            (list, ct) => client.UploadAsync(user, password, list, null, ct),
            list => db.Qsos.MarkOnline(list.Select(q => q.Id), OnlineService.Eqsl),
            batchSize: 2, retryDelayOverride: TimeSpan.Zero);

    [Fact]
    public async Task UploadsInBatchesThenTheOtherStationsInboxConfirmsItsLog()
    {
        var eqsl = new EqslStandIn();
        eqsl.AddAccount("JA1AAA", "pw-a");
        eqsl.AddAccount("JA2BBB", "pw-b");
        var client = new EqslClient(new HttpClient(eqsl));
        using var logA = OpenLog(Qso("JA2BBB", 0), Qso("JA2BBB", 5, 7.01m), Qso("JA3CCC", 10, null), Qso("JA2BBB", 20, 21.02m));

        // 4 件目は別のソフトから送信済み: 2 番目の束が重複と不備で通らず、1 件ずつに切り替わる。
        var single = await client.UploadAsync("JA1AAA", "pw-a", [Qso("JA2BBB", 20, 21.02m)]);
        Assert.Equal((true, 1, 1), (single.Success, single.Count, single.Total));
        var summary = await UploadUnsentAsync(logA, client, "JA1AAA", "pw-a");

        // Sent is 3 because the duplicate is counted and marked along with the two from the first
        // batch. Fatal stays null.
        Assert.Equal((3, 1, null), (summary.Sent, summary.Duplicates, summary.Fatal));
        var rejected = Assert.Single(summary.Rejected);
        // A rejection reads as the callsign, the UTC time to the minute, then the service's
        // message.
        Assert.Equal("JA3CCC 2024-05-03 10:10: Error: JA3CCC Bad record: BAND missing", rejected);
        // Only the rejected QSO is still unsent.
        Assert.Equal("JA3CCC", Assert.Single(logA.Qsos.FindUnsent(OnlineService.Eqsl)).Callsign);

        // JA2BBB の受信箱: 40m と 21 MHz の交信はログにあり、20m の交信はログに無い。
        using var logB = OpenLog(Qso("JA1AAA", 6, 7.01m), Qso("JA1AAA", 21, 21.02m));
        // Confirmations are requested from one day before T0.
        var (result, confirmations) = await client.DownloadInboxAsync("JA2BBB", "pw-b", T0.AddDays(-1));
        Assert.True(result.Success);
        // One confirmation comes back for each of the three JA2BBB QSOs accepted from JA1AAA.
        Assert.Equal(3, confirmations.Count);
        // FindNear matches each confirmation to a QSO. The callback marks that QSO's eQSL as
        // received and reports success.
        var (updated, unmatched) = OnlineQsl.Apply(confirmations, logB.Qsos.FindNear, (q, c) =>
        {
            logB.Qsos.MarkOnline([q.Id], OnlineService.Eqsl, true);
            return true;
        });
        Assert.Equal(2, updated);
        // The T0 20m confirmation has no QSO in logB, so it is returned unmatched.
        Assert.Equal(("JA1AAA", "20m", T0), (unmatched[0].Callsign, unmatched[0].Band, unmatched[0].Utc));
        Assert.All(logB.Qsos.FindNear("JA1AAA", T0, TimeSpan.FromHours(1)), q => Assert.True(q.EqslReceived));
    }

    [Fact]
    public async Task WrongPasswordPageStopsTheUploadAndFailsTheDownload()
    {
        var eqsl = new EqslStandIn();
        eqsl.AddAccount("JA1AAA", "pw-a");
        var client = new EqslClient(new HttpClient(eqsl));
        using var log = OpenLog(Qso("JA2BBB", 0), Qso("JA2BBB", 5));

        var summary = await UploadUnsentAsync(log, client, "JA1AAA", "wrong");
        Assert.Equal(0, summary.Sent);
        Assert.StartsWith("Error: No match on eQSL_User/eQSL_Pswd", summary.Fatal);
        // Nothing was marked, so both QSOs stay unsent.
        Assert.Equal(2, log.Qsos.FindUnsent(OnlineService.Eqsl).Count);

        // The since date is optional here.
        var (result, confirmations) = await client.DownloadInboxAsync("JA1AAA", "wrong");
        Assert.False(result.Success);
        Assert.Equal("Error: No such Username/Password found", Assert.Single(result.Messages));
        Assert.Empty(confirmations);
    }
}
