/*
 * Tests BackupService backups and restores inside a temporary folder from ServicesTempDir. Source
 * writes a settings.json with three path settings, plus cty.dat and one print definition. It lists
 * them together with a file that is never created. Backups are zip files with a manifest. A
 * restore copies the log, the settings and the extra files into a chosen AppData folder, putting
 * files under Restored unless their original folder is allowed and listed. Risky settings keep
 * current values or become empty unless accepted.
 */
using System.IO.Compression;
using HamlogEx.Core.Data;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;

namespace HamlogEx.Tests.Services;

public sealed class BackupTests : IDisposable
{
    private readonly ServicesTempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// The three path values are the ones RiskySettings reports: a UNC copy target, the TQSL
    /// program and an external app.
    /// </summary>
    private const string Settings = """
        { "MyCallsign": "JA1ZZZ", "AlsoSaveTo": [ "\\\\nas\\share\\copy.hxlog" ],
          "Online": { "TqslPath": "C:\\tqsl\\tqsl.exe" }, "ExternalApps": [ { "Name": "Map", "Path": "map.exe" } ] }
        """;

    private BackupSource Source(LogDatabase? db)
    {
        var appData = Directory.CreateDirectory(_dir.File("AppData")).FullName;
        File.WriteAllText(Path.Combine(appData, "settings.json"), Settings);
        File.WriteAllText(Path.Combine(appData, "cty.dat"), "cty");
        var definitions = Directory.CreateDirectory(_dir.File("PrintDefinitions")).FullName;
        File.WriteAllText(Path.Combine(definitions, "card.hxprint.json"), "{}");
        return new BackupSource
        {
            Database = db, AppDataDirectory = appData, AppVersion = "1.2.3",
            Files = [Path.Combine(appData, "cty.dat"), Path.Combine(definitions, "card.hxprint.json"), _dir.File("gone.txt")],
        };
    }

    [Fact]
    public void Backup_OfLogAndSettings_IsRestoredIntoAnotherFolder()
    {
        var zip = _dir.File("backup.zip");
        using (var db = LogDatabase.Open(_dir.File("MyLog.hxlog")))
        {
            // Two QSOs give a QsoCount of 2; the second has only a callsign.
            db.Qsos.InsertMany([new Qso { Callsign = "JA1ABC", StartUtc = new DateTime(2024, 5, 3) }, new Qso { Callsign = "W1AW" }]);
            BackupService.Create(zip, Source(db));
        }

        var manifest = BackupService.ReadManifest(zip);
        Assert.Equal(("1.2.3", "MyLog.hxlog", _dir.File("MyLog.hxlog"), 2, 1), (manifest.AppVersion, manifest.LogFileName,
            manifest.OriginalLogPath, manifest.QsoCount, manifest.PrintDefinitionCount));
        // settings.json comes from AppDataDirectory without being listed, files inside AppData go
        // under appdata/, the print definition goes under files/0/, and gone.txt is absent.
        Assert.Equal(["log/MyLog.hxlog", "appdata/settings.json", "appdata/cty.dat", "files/0/card.hxprint.json"],
            manifest.Files.Select(f => f.Entry));
        Assert.True(manifest.HasLog && manifest.HasSettings);
        // OriginalFolders lists the outside folders the files came from, here only
        // PrintDefinitions.
        Assert.Equal([_dir.File("PrintDefinitions")], BackupService.OriginalFolders(manifest, _dir.File("AppData")));

        var other = Directory.CreateDirectory(_dir.File("Other")).FullName;
        var result = BackupService.Restore(zip, new RestoreOptions
        {
            LogDestination = Path.Combine(other, "Restored.hxlog"), RestoreSettings = true, RestoreFiles = true,
            AppDataDirectory = Path.Combine(other, "AppData"), RestoreRiskySettings = true,
        });

        Assert.True(result.SettingsRestored);
        Assert.Equal(Path.Combine(other, "Restored.hxlog"), result.LogPath);
        // Four files are restored, as many as the manifest entries.
        Assert.Equal(4, result.RestoredFiles.Count);
        Assert.Equal(Settings, File.ReadAllText(Path.Combine(other, "AppData", "settings.json")));
        Assert.Equal("cty", File.ReadAllText(Path.Combine(other, "AppData", "cty.dat")));
        var relocated = Assert.Single(result.Relocated);
        // The print definition lands in Restored under the new AppData folder and is reported with
        // its original path.
        Assert.Equal((_dir.File("PrintDefinitions/card.hxprint.json"), Path.Combine(other, "AppData", "Restored", "card.hxprint.json")), relocated);
        using var restored = LogDatabase.Open(result.LogPath!);
        Assert.Equal(2, restored.Qsos.Count());
    }

    [Fact]
    public void OutsideFiles_GoBackOnlyToTheListedFolders_AndSameNamesAreBothKept()
    {
        var source = Source(null);
        var current = Directory.CreateDirectory(_dir.File("Other/AppData")).FullName;
        var second = Directory.CreateDirectory(_dir.File("Second")).FullName;
        File.WriteAllText(Path.Combine(second, "card.hxprint.json"), "second");
        File.WriteAllText(Path.Combine(current, "notes.txt"), "backed up");
        var zip = _dir.File("files.zip");
        var manifest = BackupService.Create(zip, new BackupSource
        {
            AppDataDirectory = source.AppDataDirectory,
            Files = [.. source.Files, Path.Combine(second, "card.hxprint.json"), Path.Combine(current, "notes.txt")],
        });
        // Changing notes.txt after the backup shows whether a restore overwrites it.
        File.WriteAllText(Path.Combine(current, "notes.txt"), "current");

        // 元のフォルダーへ戻してよいと答えても、確かめたフォルダー (設定フォルダーの外) にだけ書く
        Assert.Equal([_dir.File("PrintDefinitions"), second], BackupService.OriginalFolders(manifest, current));
        // notes.txt came from the current AppData folder, not from a listed outside folder, so it
        // keeps "current" and its backup copy goes to Restored.
        var result = BackupService.Restore(zip, new RestoreOptions { RestoreFiles = true, AppDataDirectory = current, AllowOriginalFolders = true });
        Assert.Equal("current", File.ReadAllText(Path.Combine(current, "notes.txt")));
        Assert.Equal((Path.Combine(current, "notes.txt"), Path.Combine(current, "Restored", "notes.txt")), Assert.Single(result.Relocated));

        // 元のフォルダーへ戻さなければ、同じ名前の 2 つはどちらも Restored に残る
        var third = _dir.File("Third");
        // Third does not exist yet; the two card.hxprint.json files must both land in Restored
        // without overwriting each other.
        result = BackupService.Restore(zip, new RestoreOptions { RestoreFiles = true, AppDataDirectory = third });
        Assert.Equal(["{}", "second", "backed up"], result.Relocated.Select(r => File.ReadAllText(r.RestoredTo)));
    }

    [Fact]
    public void RiskySettings_AreListed_AndKeptAtTheCurrentValuesUnlessAccepted()
    {
        var zip = _dir.File("settings.zip");
        BackupService.Create(zip, Source(null));

        // Each risky value is listed as path = value, with array indexes, read from the zip.
        Assert.Equal([@"AlsoSaveTo[0] = \\nas\share\copy.hxlog", @"Online.TqslPath = C:\tqsl\tqsl.exe", "ExternalApps[0].Path = map.exe"],
            BackupService.RiskySettings(zip));
        var appData = Directory.CreateDirectory(_dir.File("Current")).FullName;
        File.WriteAllText(Path.Combine(appData, "settings.json"), """{ "Online": { "TqslPath": "D:\\mine.exe" } }""");

        // RestoreRiskySettings is not set, so the three risky values are not taken from the
        // backup.
        BackupService.Restore(zip, new RestoreOptions { RestoreSettings = true, AppDataDirectory = appData });

        // MyCallsign is restored, AlsoSaveTo becomes empty, TqslPath keeps the current
        // D:\mine.exe, and the app path becomes empty because the current file has none.
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(appData, "settings.json")))!;
        Assert.Equal("JA1ZZZ", (string)json["MyCallsign"]!);
        Assert.Empty(json["AlsoSaveTo"]!.AsArray());
        Assert.Equal(@"D:\mine.exe", (string)json["Online"]!["TqslPath"]!);
        Assert.Equal("", (string)json["ExternalApps"]![0]!["Path"]!);
        // A forward-slash UNC path counts as a network path, while the \\?\ local device prefix
        // does not.
        Assert.True(BackupService.IsNetworkPath("//nas/share/x"));
        Assert.False(BackupService.IsNetworkPath(@"\\?\C:\x"));
    }

    [Fact]
    public void CreateRotating_KeepsTheSetNumberOfGenerations()
    {
        var folder = _dir.File("Backups");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "HamlogEx-Manual_x.zip"), "manual");
        var source = Source(null);

        // Four runs keep two generations: older auto backups are deleted, the manual zip is left
        // alone, and the short sleep gives each name a distinct timestamp.
        for (int i = 0; i < 4; i++)
        {
            BackupService.CreateRotating(folder, 2, source);
            Thread.Sleep(5);
        }

        var kept = Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
        Assert.Equal(3, kept.Count);
        Assert.All(kept.Take(2), f => Assert.Matches(@"^HamlogEx-Auto_\d{8}_\d{9}_settings\.zip$", f));
        Assert.Equal("HamlogEx-Manual_x.zip", kept[2]);
        // With no database in the source, the name ends in _settings and the manifest has no log.
        Assert.False(BackupService.ReadManifest(Path.Combine(folder, kept[1]!)).HasLog);
    }

    [Fact]
    public void ZipWithoutManifest_IsRefused()
    {
        var zip = _dir.File("other.zip");
        // The archive has a settings entry but no manifest, so ReadManifest and Restore must both
        // refuse it, and no settings file may be written.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("appdata/settings.json");
        var options = new RestoreOptions { RestoreSettings = true, AppDataDirectory = _dir.File("AppData") };

        Assert.Throws<InvalidDataException>(() => BackupService.ReadManifest(zip));
        Assert.Throws<InvalidDataException>(() => BackupService.Restore(zip, options));
        Assert.False(File.Exists(_dir.File("AppData/settings.json")));
    }
}
