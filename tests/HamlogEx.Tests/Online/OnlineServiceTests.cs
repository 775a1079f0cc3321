/*
 * Tests the LoTW, Club Log and QRZ Logbook clients and the TQSL uploader against in-process stubs,
 * using a temporary folder for log files and the TQSL program. Each HTTP client gets an HttpClient
 * that routes its requests to its stub. The tests check the records the stub keeps and how error
 * answers become failed results carrying messages. Dispose clears the SQLite pools before deleting
 * the folder, because a test opens a log database in it.
 */
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Online;

public sealed class OnlineServiceTests : IDisposable
{
    private static readonly DateTime T0 = new(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc);
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("hamlogex-online-");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Delete(true);
    }

    /// <summary>
    /// Every QSO is 14.025 MHz CW with RST 599; the uploads turn this into band 20m and FREQ
    /// 14.025.
    /// </summary>
    private static Qso NewQso(string call, DateTime utc) => new() { Callsign = call, StartUtc = utc, FrequencyMHz = 14.025m, Mode = "CW", RstSent = "599" };

    [Fact]
    public async Task LotwConfirmationsMarkTheLogsQsosReceived()
    {
        using var db = LogDatabase.Open(Path.Combine(_dir.FullName, "log.hxlog"));
        Qso confirmed = NewQso("K1ABC", T0), open = NewQso("W2XYZ", T0.AddHours(1));
        db.Qsos.Insert(confirmed);
        db.Qsos.Insert(open);
        var lotw = new LotwStub("ja1abc", "secret");
        // K1ABC is confirmed one minute off its logged time, W2XYZ has no confirmation date, and
        // G3OLD is absent from the log and was confirmed before the 2024-04-01 start date. The
        // expected result is one update and zero unmatched.
        lotw.Add("JA1ABC", "K1ABC", T0.AddMinutes(1), "20M", "CW", new DateTime(2024, 5, 3, 8, 15, 0));
        lotw.Add("JA1ABC", "W2XYZ", T0.AddHours(1), "20M", "CW", null);
        lotw.Add("JA1ABC", "G3OLD", T0.AddDays(-90), "20M", "CW", new DateTime(2024, 2, 1));

        var (result, confirmations, last) = await new LotwClient(new HttpClient(lotw))
            .DownloadConfirmationsAsync("ja1abc", "secret", "2024-04-01", null, default);
        // Apply looks each confirmation up with FindNear and passes a found QSO to the callback,
        // which marks it LoTW-received and returns true so it is counted as updated.
        var (updated, unmatched) = OnlineQsl.Apply(confirmations, db.Qsos.FindNear, (q, _) =>
        {
            db.Qsos.MarkOnline([q.Id], OnlineService.Lotw, true);
            return true;
        });

        Assert.True(result.Success);
        Assert.Equal((1, 0), (updated, unmatched.Count));
        Assert.True(db.Qsos.GetById(confirmed.Id)!.LotwReceived);
        Assert.False(db.Qsos.GetById(open.Id)!.LotwReceived);
        // last must be the newest confirmation date; on a failed download it stays the date passed
        // in, as the error test checks.
        Assert.Equal("2024-05-03 08:15:00", last);
    }

    [Fact]
    public async Task ClubLogUploadsReachTheCallsignsLog()
    {
        var clublog = new ClubLogStub("op@example.test", "app-pw", "api-key", "JA1ABC");
        var client = new ClubLogClient(new HttpClient(clublog));
        Qso first = NewQso("K1ABC", T0), second = NewQso("W2XYZ", T0.AddMinutes(5));

        // first is sent twice, alone and in the batch, yet the log must hold it only once, so the
        // repeated QSO is not stored again.
        var one = await client.UploadAsync("op@example.test", "app-pw", "JA1ABC", "api-key", first, default);
        var batch = await client.UploadBatchAsync("op@example.test", "app-pw", "JA1ABC", "api-key", [first, second], default);

        Assert.True(one.Success && batch.Success);
        Assert.Equal(2, batch.Count);
        var log = clublog.Logs["JA1ABC"];
        Assert.Equal(["K1ABC", "W2XYZ"], log.Select(r => r["CALL"]));
        // T0 is 12:30:00 UTC on 2024-05-01, giving QSO_DATE 20240501 and TIME_ON 123000.
        Assert.Equal(("20240501", "123000", "20m", "CW", "14.025"),
            (log[0]["QSO_DATE"], log[0]["TIME_ON"], log[0]["BAND"], log[0]["MODE"], log[0]["FREQ"]));
    }

    [Fact]
    public async Task QrzLogbookInsertStoresTheQso()
    {
        var qrz = new QrzLogbookStub();
        qrz.AddLogbook("ABCD-1234");

        var result = await new QrzLogbookClient(new HttpClient(qrz)).InsertAsync("ABCD-1234", NewQso("K1ABC", T0), default);

        Assert.True(result.Success);
        var record = Assert.Single(qrz.Logbooks["ABCD-1234"]);
        Assert.Equal(("K1ABC", "20240501", "123000", "20m", "599"),
            (record["CALL"], record["QSO_DATE"], record["TIME_ON"], record["BAND"], record["RST_SENT"]));
    }

    [Fact]
    public async Task ServiceErrorAnswersFailWithTheirReason()
    {
        // Each call in this test uses a bad credential, an unknown key or a repeated QSO, and each
        // must return a failed result whose first message gives the reason.
        var lotw = await new LotwClient(new HttpClient(new LotwStub("ja1abc", "secret")))
            .DownloadConfirmationsAsync("ja1abc", "wrong", "2024-04-01", null, default);
        var clublog = await new ClubLogClient(new HttpClient(new ClubLogStub("op@example.test", "app-pw", "api-key", "JA1ABC")))
            .UploadAsync("op@example.test", "wrong", "JA1ABC", "api-key", NewQso("K1ABC", T0), default);
        var qrzStub = new QrzLogbookStub();
        qrzStub.AddLogbook("KEY");
        var qrz = new QrzLogbookClient(new HttpClient(qrzStub));
        var badKey = await qrz.InsertAsync("NOKEY", NewQso("K1ABC", T0), default);
        // The first insert under KEY succeeds; inserting the same QSO again must be refused as a
        // duplicate.
        await qrz.InsertAsync("KEY", NewQso("K1ABC", T0), default);
        var duplicate = await qrz.InsertAsync("KEY", NewQso("K1ABC", T0), default);

        Assert.All([lotw.Result, clublog, badKey, duplicate], r => Assert.False(r.Success));
        Assert.Contains("incorrect", lotw.Result.Messages[0]);
        Assert.Equal("2024-04-01", lotw.Last);
        Assert.StartsWith("HTTP 403", clublog.Messages[0]);
        Assert.StartsWith("AUTH", badKey.Messages[0]);
        Assert.Contains("duplicate", duplicate.Messages[0]);
    }

    [Fact]
    public async Task TqslGetsTheFileAndStationLocationAndItsExitCodeIsMapped()
    {
        // TqslStub provides a program at this path with Home QTH as its station location;
        // Arguments holds the command line of its latest run.
        var tqsl = new TqslStub(Path.Combine(_dir.FullName, "tqsl"), "Home QTH");
        var adi = Path.Combine(_dir.FullName, "upload.adi");
        // Writes the QSOs as ADIF to the same file each time, runs the uploader, and returns the
        // exit code together with IsSuccess's verdict on it.
        async Task<(int, bool)> Upload(string location, params Qso[] qsos)
        {
            File.WriteAllText(adi, OnlineQsl.BuildAdif(qsos));
            var (code, output) = await TqslUploader.UploadAsync(tqsl.Path, location, adi, "cert-pw", default);
            Assert.Contains("TQSL stand-in", output);
            return (code, TqslUploader.IsSuccess(code));
        }

        // Exit codes are traced in run order. The first run gives 0. In the second run K1ABC is a
        // repeat and W2XYZ is new, giving 9. By the third run both QSOs have been signed before,
        // giving 8. IsSuccess must accept 0, 9 and 8, while the location Portable gives 4, a
        // failure.
        Assert.Equal((0, true), await Upload("Home QTH", NewQso("K1ABC", T0)));
        Assert.Equal((9, true), await Upload("Home QTH", NewQso("K1ABC", T0), NewQso("W2XYZ", T0))); // K1ABC は署名済み
        Assert.Equal((8, true), await Upload("Home QTH", NewQso("W2XYZ", T0), NewQso("K1ABC", T0)));
        Assert.Equal((4, false), await Upload("Portable", NewQso("JA1ABC", T0)));
        // The last run's arguments must carry the location after -l, the certificate password
        // after -p, the -u flag, and the ADIF path at the end.
        var args = tqsl.Arguments;
        Assert.Equal("Portable", args[Array.IndexOf(args, "-l") + 1]);
        Assert.Equal("cert-pw", args[Array.IndexOf(args, "-p") + 1]);
        Assert.Contains("-u", args);
        Assert.Equal(adi, args[^1]);
    }
}
