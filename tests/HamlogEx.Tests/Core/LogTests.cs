/*
 * Runs the log database against real SQLite files in a per-instance temp folder and against
 * in-memory connections. Covered areas: QSO insert, query, update and delete across reopen;
 * duplicate and contest-duplicate checks; backup; area-code tables (CSV, bundled data, merge
 * modes, QTH filling); the watch list; and the HQSL user and message tables. xUnit creates a new
 * instance per test, so each test gets its own folder, removed in Dispose.
 */
using System.Text;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using Microsoft.Data.Sqlite;

namespace HamlogEx.Tests.Core;

/// <summary>ログファイル（.hxlog）と、その中の QSO・市区町村コード・ウォッチ・HQSL の表。</summary>
public sealed class LogTests : IDisposable
{
    /// <summary>
    /// Created per test instance; the prefix only names the folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("hx-core-log").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep files open, which would make Directory.Delete fail.
        // Clearing the pools first releases them.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Internal so other test classes in the assembly can reuse it. Both reports are fixed at 59.
    /// </summary>
    internal static Qso NewQso(string call, string band, string mode, DateTime utc, string code = "") =>
        new() { Callsign = call, Band = band, Mode = mode, StartUtc = utc, RstSent = "59", RstReceived = "59", Code = code };

    /// <summary>
    /// Opens a throwaway database on an in-memory connection, so nothing is written to disk.
    /// </summary>
    private static LogDatabase InMemory() => LogDatabase.Open(":memory:", new SqliteConnection("Data Source=:memory:"));

    private static readonly DateTime T0 = new(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void LogStoresQueriesUpdatesAndDeletesQsosAcrossReopen()
    {
        var path = Path.Combine(_dir, "main" + LogDatabase.FileExtension);
        long id;
        // The first block writes and closes, and the second reopens the same path. The later
        // checks therefore prove the data reached the file.
        using (var db = LogDatabase.Open(path))
        {
            id = db.Qsos.Insert(NewQso("JA1ABC", "20m", "ssb", T0));
            db.Qsos.InsertMany([NewQso("W1AW", "40m", "CW", T0.AddHours(1)), NewQso("DL1XX", "20m", "FT8", T0.AddHours(2))]);

            Assert.Equal(3, db.Qsos.Count());
            Assert.Equal(["W1AW"], db.Qsos.Query(new QsoFilter { Band = "40m" }).Select(q => q.Callsign));
            // 同じ基本コール・バンド・モードは重複（モードは大文字で記録される）
            Assert.True(db.Qsos.IsDuplicate("JA1ABC/1", "20m", "SSB"));
            Assert.False(db.Qsos.IsDuplicate("JA1ABC", "20m", "CW"));
            // excludeId leaves out the QSO being edited, so it is not its own duplicate.
            Assert.False(db.Qsos.IsDuplicate("JA1ABC", "20m", "SSB", excludeId: id));

            var q = db.Qsos.GetById(id)!;
            q.Name = "Taro";
            db.Qsos.Update(q);
            // Read back after reopening, showing meta values persist in the same file.
            db.SetMeta("station", "JA1XYZ");
        }

        using (var db = LogDatabase.Open(path))
        {
            Assert.Equal("Taro", db.Qsos.GetById(id)!.Name);
            Assert.Equal("JA1XYZ", db.GetMeta("station"));
            // History matches by base call, so the /P query finds the plain JA1ABC record.
            Assert.Equal(["JA1ABC"], db.Qsos.FindHistory("JA1ABC/P").Select(q => q.Callsign));
            db.Qsos.Delete([id]);
            Assert.Null(db.Qsos.GetById(id));
            Assert.Equal(2, db.Qsos.Count());
        }
    }

    [Fact]
    public void ContestDupeMatchesTheContestIdWhateverItsCase()
    {
        using var db = InMemory();
        var q = NewQso("JA1ABC", "40m", "CW", T0);
        // Stored with surrounding spaces and in lower case. The lookups below use other cases and
        // still expect a match.
        q.ContestId = " allja1 ";
        db.Qsos.Insert(q);

        Assert.True(db.Qsos.IsContestDuplicate("JA1ABC", "ALLJA1", "40m", "CW", null, null));
        // Passing a time one day after the QSO expects no duplicate, so that argument limits which
        // QSOs are compared.
        Assert.False(db.Qsos.IsContestDuplicate("JA1ABC", "ALLJA1", "40m", "CW", T0.AddDays(1), null));
        Assert.Single(db.Qsos.FindByContest("Allja1"));
    }

    [Fact]
    public void BackupWritesASingleFileCopyOfTheOpenLog()
    {
        var path = Path.Combine(_dir, "live.hxlog");
        var backup = Path.Combine(_dir, "bak", "live-copy.hxlog");
        using (var db = LogDatabase.Open(path))
        {
            db.Qsos.Insert(NewQso("JA1ABC", "20m", "SSB", T0));
            // The bak folder does not exist yet; the backup opening later shows BackupTo creates
            // it.
            db.BackupTo(backup);
            // Backing up onto the open log's own path is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => db.BackupTo(path));
        }

        // No temporary file may remain next to the backup once the copy finishes.
        Assert.False(File.Exists(backup + ".tmp"));
        using var copy = LogDatabase.Open(backup);
        Assert.Equal("JA1ABC", Assert.Single(copy.Qsos.Query(QsoFilter.Empty)).Callsign);
    }

    [Fact]
    public void AreaCodeCsvImportExportAndQthFill()
    {
        using var db = InMemory();
        var csv = Path.Combine(_dir, "codes.csv");
        // The header starts with #. The 1002 row has latitude 95, the 0101 row has empty
        // coordinates and a deletion date, and a blank line sits between the rows.
        File.WriteAllText(csv, "# code,name,kind,lat,lon,deleted\n100101,東京都千代田区,Ku,35.6939,139.7536,\n"
                               + "1002,東京都八王子市,JCC,95,139.3,\n\n0101,札幌市,JCC,,,2000-01-01\n", Encoding.UTF8);

        // Three rows: the comment header and the blank line are not counted.
        Assert.Equal(3, db.AreaCodes.ImportCsv(csv));
        Assert.True(db.AreaCodes.Find("100101")!.HasLocation);
        Assert.False(db.AreaCodes.Find("1002")!.HasLocation);    // 範囲外の緯度は空扱い
        Assert.True(db.AreaCodes.Find("0101")!.IsDeleted);
        Assert.Equal(["100101"], db.AreaCodes.Search("千代田").Select(c => c.Code));

        var exported = Path.Combine(_dir, "out.csv");
        db.AreaCodes.ExportCsv(exported);
        // Round trip: parsing the exported file must give back the same records as All, in the
        // same order.
        Assert.Equal(db.AreaCodes.All(), AreaCodeRepository.ParseCsv(File.ReadLines(exported)));

        var empty = NewQso("JA1ABC", "20m", "SSB", T0, code: "100101");
        var filled = NewQso("JA1DEF", "20m", "SSB", T0.AddHours(1), code: "1002");
        filled.Qth = "Hachioji";
        db.Qsos.InsertMany([empty, filled]);
        // Both QSOs have codes with names. One has an empty QTH and one already has text, expected
        // as (1, 1).
        Assert.Equal((1, 1), db.Qsos.CountQthFromAreaCodes());
        // Without overwrite, only the empty QTH is filled. With overwrite, only Hachioji changes,
        // because the first QSO already holds its name; that gives 1 each time.
        Assert.Equal(1, db.Qsos.FillQthFromAreaCodes(overwrite: false));
        Assert.Equal(1, db.Qsos.FillQthFromAreaCodes(overwrite: true));
        // Query lists the later QSO first, i.e. newest first.
        Assert.Equal(["東京都八王子市", "東京都千代田区"], db.Qsos.Query(QsoFilter.Empty).Select(q => q.Qth));
    }

    [Fact]
    public void BundledTableLoadsAndEachMergeModeDoesItsOwnThing()
    {
        using var db = InMemory();
        var bundled = BundledAreaCodes.Load();
        // Only a lower bound, so the bundled table can grow without breaking the test.
        Assert.True(bundled.Count > 1000);
        // Into an empty table, ImportBundled returns the number of rows added, which equals the
        // bundled count.
        Assert.Equal(bundled.Count, db.AreaCodes.ImportBundled());

        var ward = db.AreaCodes.Find("100101")!;
        Assert.Equal(("東京都千代田区", "Ku", true), (ward.Name, ward.Kind, ward.HasLocation));
        Assert.Equal("JCC", db.AreaCodes.Find("1002")!.Kind);
        Assert.False(db.AreaCodes.Find("01001")!.HasLocation);   // 郡には役所の座標がない

        // SaveChanges takes rows to save and rows to delete. Here 1002 is renamed with coordinates
        // 1,1 and 01001 gains coordinates, so each merge mode below leaves a distinguishable
        // result.
        db.AreaCodes.SaveChanges([new AreaCode("1002", "改名", "JCC", 1, 1), new AreaCode("01001", "北海道阿寒郡", "JCG", 43, 144)], []);

        // AddMissing adds nothing because every bundled code already exists, and the local rename
        // survives.
        Assert.Equal(0, db.AreaCodes.ImportBundled(AreaCodeMergeMode.AddMissing));
        Assert.Equal("改名", db.AreaCodes.Find("1002")!.Name);

        // MergeKeepLocation restores the bundled name and coordinates, but keeps local coordinates
        // where the bundled row has none.
        db.AreaCodes.ImportBundled(AreaCodeMergeMode.MergeKeepLocation);
        Assert.Equal("東京都八王子市", db.AreaCodes.Find("1002")!.Name);
        Assert.NotEqual(1, db.AreaCodes.Find("1002")!.Latitude);
        Assert.True(db.AreaCodes.Find("01001")!.HasLocation);    // 同梱側に座標がなければ残す

        db.AreaCodes.ImportBundled(AreaCodeMergeMode.Replace);
        Assert.False(db.AreaCodes.Find("01001")!.HasLocation);   // 置き換えは座標も上書きする
    }

    [Fact]
    public void WatchListKeepsHeardStationsByBaseCall()
    {
        using var db = InMemory();
        // FromQso keeps the call with its /P suffix; the lookup below still works by base call.
        var heard = WatchEntry.FromQso(NewQso("JA1ABC/P", "20m", "CW", T0));
        heard.Remarks = "CQ DX";
        db.Watches.Add(heard);
        db.Watches.Add(new WatchEntry { Callsign = "W1AW", Utc = T0.AddMinutes(5), Band = "40m" });

        var hit = Assert.Single(db.Watches.FindByCallsign("JA1ABC"));
        Assert.Equal("JA1ABC/P", hit.ToQso().Callsign);
        // With no argument, Query lists entries newest first.
        Assert.Equal(["W1AW", "JA1ABC/P"], db.Watches.Query().Select(w => w.Callsign));

        hit.Remarks = "worked later";
        db.Watches.Update(hit);
        // A text argument to Query finds the entry by its updated remarks.
        Assert.Equal("JA1ABC/P", Assert.Single(db.Watches.Query("later")).Callsign);
        db.Watches.Delete([hit.Id]);
        Assert.Equal(1, db.Watches.Count());
    }

    [Fact]
    public void HqslUserDirectoryAndMessageLog()
    {
        using var db = InMemory();
        var csv = Path.Combine(_dir, "hqsl.csv");
        // The header and # rows are skipped, and a row with only a call and an address is
        // accepted, giving 2 users.
        File.WriteAllLines(csv, ["コールサイン,メールアドレス,備考", "# comment", "JA1ABC,ja1abc@example.jp,paper too", "W1AW,w1aw@example.org"]);

        Assert.Equal(2, db.Hqsl.ImportUsersCsv(csv));
        Assert.Equal("ja1abc@example.jp", db.Hqsl.FindUser("JA1ABC")!.Email);
        db.Hqsl.DeleteUser("W1AW");
        Assert.Single(db.Hqsl.AllUsers());

        var qsoId = db.Qsos.Insert(NewQso("JA1ABC", "20m", "SSB", T0));
        var m = new HqslMessage { Callsign = "JA1ABC", Subject = "HQSL JA1ABC", MessageId = "<1@x>", QsoUtc = T0 };
        db.Hqsl.InsertMessage(m);
        // Checks the message id together with the "R" code.
        Assert.True(db.Hqsl.MessageExists("<1@x>", "R"));
        // InsertMessage fills m.Id. The search text matches regardless of case (ja1 finds JA1ABC),
        // and unmatchedOnly keeps messages not yet tied to a QSO.
        Assert.Equal(m.Id, Assert.Single(db.Hqsl.SearchMessages("ja1", "R", unmatchedOnly: true)).Id);

        db.Hqsl.SetMessageQso(m.Id, qsoId);
        // Once linked to a QSO, the message drops out of the unmatched search, even with no text
        // filter.
        Assert.Empty(db.Hqsl.SearchMessages(null, unmatchedOnly: true));
        Assert.Equal(qsoId, Assert.Single(db.Hqsl.SearchMessages("HQSL")).QsoId);
    }
}
