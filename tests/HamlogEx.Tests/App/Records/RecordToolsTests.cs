/*
 * Runs the record tools through their view-models against one log seeded in the constructor: a
 * confirmed JA contact with code "1001", two K contacts (20m CW confirmed, 40m FT8 not) and one DL
 * contact with no prefix. Settings point DX lookups at the cty.dat next to the test binaries and
 * count paper QSLs as confirmations. The award, DX-info and statistics expectations follow from
 * that data. The data-directory variable is redirected to a per-test folder and restored in
 * Dispose. File and confirm prompts come from TestDialogs.
 */
using System.IO.Compression;
using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Awards;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Tests.Settings;

namespace HamlogEx.Tests.App.Records;

/// <summary>記録の道具（アワード・統計・DX 情報・チェック・置換・エリアコード・ワッチ・復元・設定・編集・JARL）をビューモデルから動かす。</summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class RecordToolsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-records-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);
    private readonly TestDialogs _dialogs = new();
    private readonly AppServices _services;
    private readonly LogDatabase _db;

    public RecordToolsTests()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);
        var settings = new AppSettings { MyCallsign = "JA1ZZZ" };
        // The cty.dat shipped with the tests resolves DL1XX, whose prefix is empty, and supplies
        // the entity names.
        settings.Dx.CtyFilePath = Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat");
        // Paper policy makes the Received flag set by Q the one that counts as confirmed.
        settings.Dx.Confirmation = ConfirmationPolicy.Paper;
        _services = new AppServices(settings, _dialogs, _dialogs);
        _db = LogDatabase.Open(PathOf("log.hxlog"));
        // DL1XX は DXCC の記録がなく、cty.dat で引く。
        _db.Qsos.InsertMany([
            Q("JA1ABC", 2, 7.041m, "40m", "CW", "JA", received: true, code: "1001"),
            Q("W1AW", 2, 14.025m, "20m", "CW", "K", received: true),
            Q("W1AW", 3, 7.074m, "40m", "FT8", "K"),
            Q("DL1XX", 4, 14.25m, "20m", "SSB", ""),
        ]);
    }

    public void Dispose()
    {
        _db.Dispose();
        _services.Dispose();
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Q builds a contact on the given day at 10:00 UTC. CW contacts get 599 reports and others 59.
    /// received sets only the paper QSL flag.
    /// </summary>
    private static Qso Q(string call, int day, decimal mhz, string band, string mode, string prefix,
        bool received = false, string code = "") => new()
    {
        Callsign = call, StartUtc = new DateTime(2026, 1, day, 10, 0, 0, DateTimeKind.Utc), FrequencyMHz = mhz,
        Band = band, Mode = mode, DxccPrefix = prefix, Code = code, Qsl = QslInfo.Default with { Received = received },
        RstSent = mode == "CW" ? "599" : "59", RstReceived = mode == "CW" ? "599" : "59",
    };

    private string PathOf(string name) => Path.Combine(_root, name);

    /// <summary>
    /// Returns the first match, which is enough because each test calls it with a callsign logged
    /// once.
    /// </summary>
    private Qso Find(string call) => _db.Qsos.Query(new QsoFilter { Callsign = call }).First();

    /// <summary>
    /// Localized texts are compared through the manager, so expectations follow the current UI
    /// language.
    /// </summary>
    private static LocalizationManager L => LocalizationManager.Instance;

    [Fact]
    public void Award_progress_marks_each_band_and_the_filters_narrow_the_entities()
    {
        var vm = new AwardsViewModel(_services, _db);
        var usa = vm.Entities.Single(e => e.Key == "K");
        // K has 2 QSOs and is confirmed overall. Per band, 'C' on 20m (paper QSL) and 'W' on 40m
        // (no QSL).
        Assert.Equal((2, "C", 'C', 'W'), (usa.QsoCount, usa.StatusText, usa.Bands["20m"], usa.Bands["40m"]));
        Assert.Contains(vm.Entities, e => e.Key == "DL" && e.StatusText == "W");
        Assert.Contains(vm.Entities, e => !e.Worked); // 「すべて」は未交信のエンティティも並べる
        Assert.Equal(["40m", "20m"], vm.Bands);
        // Per band, worked/confirmed entities. 40m has JA (confirmed) and K (worked), giving 2/1.
        // 20m has K (confirmed) and DL (worked), giving 2/1.
        Assert.Equal("40m 2/1  20m 2/1", vm.BandSummary);

        vm.Filter = vm.Filters.Single(f => f.Value == AwardFilter.WorkedNotConfirmed);
        Assert.Equal(["DL"], vm.Entities.Select(e => e.Key));
        vm.Filter = vm.Filters.Single(f => f.Value == AwardFilter.Confirmed);
        // On 40m only JA is confirmed.
        vm.Band = "40m"; // 40m の W1AW は未確認
        Assert.Equal(["JA"], vm.Entities.Select(e => e.Key));
    }

    [Fact]
    public void Statistics_are_saved_as_an_xlsx_workbook()
    {
        var vm = new StatisticsViewModel(_db, _services);
        // Four QSOs from three distinct callsigns, because W1AW appears twice.
        Assert.Equal((4, 3), (vm.TotalQsos, vm.Stations));
        Assert.Equal(new CodeSummaryRow("1001", "", 1, 1), vm.CodeRows.Single());

        var path = PathOf("stats.xlsx");
        _dialogs.Files.Enqueue(path);
        vm.ExportExcelCommand.Execute(null);
        // An .xlsx file is a zip package. Three worksheet parts means three sheets were written.
        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(3, zip.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal)));
        // All parts are joined into one string, so values can be found whichever part holds them.
        var text = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains("1001", text);
        Assert.Contains("FT8", text);
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public void Dx_info_for_a_prefix_shows_the_entity_its_band_status_and_its_qsos()
    {
        // Builds the worked index from the whole log and installs it between Begin and End,
        // because DX info reads status from the services.
        _services.EndWorkedRebuild(_services.BeginWorkedRebuild(),
            WorkedIndex.Build(_db.Qsos.Query(new QsoFilter()), _services.Cty, ConfirmationPolicy.Paper));
        // Lower-case "k" still resolves to the K entity.
        var vm = new DxInfoViewModel(_services, _db, "k");
        Assert.Contains("United States", vm.EntityText);
        Assert.Equal(L["Dx_EntityConfirmed"], vm.StatusText);
        var bands = vm.BandStatus.ToDictionary(b => b.Band, b => b.Status);
        // Band statuses: 20m confirmed, 40m only worked, 80m never worked.
        Assert.Equal(("C", "W", "-"), (bands["20m"], bands["40m"], bands["80m"]));
        Assert.Equal(2, vm.Qsos.Count);

        vm.UnworkedOnly = true;
        // With unworked-only on, every entity in the log drops out.
        Assert.DoesNotContain(vm.Entities, e => e.Prefix is "K" or "JA" or "DL");
    }

    [Fact]
    public async Task Data_check_lists_the_issues_and_fixes_the_selected_one()
    {
        // 21.074 MHz lies in 15m, so a 40m label is a band mismatch with 15m suggested.
        var id = _db.Qsos.Insert(Q("JA2XYZ", 5, 21.074m, "40m", "FT8", "JA"));
        var vm = new DataCheckViewModel(_services, _db, () => []);
        await vm.RunAsync();
        var row = Assert.Single(vm.Rows, r => r.Issue.Kind == QsoCheckKind.BandMismatch);
        Assert.Equal(("15m", L["Check_BandMismatch"], L["QField_Band"]), (row.Suggested, row.KindText, row.FieldText));

        vm.SetSelectedRows([row]);
        // Fixing applies to the selected rows, then removes the fixed row from the list.
        vm.FixSelectedCommand.Execute(null);
        Assert.Equal("15m", _db.Qsos.GetById(id)!.Band);
        Assert.DoesNotContain(row, vm.Rows);
        Assert.True(vm.Changed);

        // 外した検査は次回の既定になる
        vm.Options.Single(o => o.Kind == QsoCheckKind.Duplicate).IsChecked = false;
        await vm.RunAsync();
        // Running again stores the unchecked kind in settings.
        Assert.Equal(["Duplicate"], _services.Settings.DisabledChecks);
    }

    [Fact]
    public async Task Replace_with_a_condition_previews_applies_and_the_backup_taken_first_undoes_it()
    {
        var vm = new ReplaceViewModel(_services, _db, () => [], []);
        vm.Field = vm.Fields.Single(f => f.Value == QsoTextField.Remarks1);
        vm.Match = vm.Matches.Single(m => m.Value == ReplaceMatchMode.SetAll);
        vm.Replacement = "CFM";
        vm.Condition = "(Band=20m";
        // An unbalanced parenthesis produces a non-empty condition error.
        Assert.NotEqual(string.Empty, vm.ConditionError);
        vm.Condition = "Band=20m";
        Assert.Equal(string.Empty, vm.ConditionError);

        await vm.PreviewAsync();
        // Only the two 20m contacts match the condition.
        Assert.Equal(["DL1XX", "W1AW"], vm.Rows.Select(r => r.Callsign).Order());
        await vm.ApplyAsync();
        // SetAll wrote "CFM" to the two matched contacts, and the other two keep an empty
        // Remarks1.
        Assert.Equal(["CFM", "CFM", "", ""], _db.Qsos.Query(new QsoFilter()).Select(q => q.Remarks1).OrderDescending());

        // Apply writes a backup zip before changing anything. Restoring it to a separate file
        // brings back the untouched remarks.
        var backup = Assert.Single(Directory.GetFiles(_services.BackupFolder, "HamlogEx_BeforeReplace_*.zip"));
        var restored = BackupService.Restore(backup, new RestoreOptions { LogDestination = PathOf("undo.hxlog") });
        using var undo = LogDatabase.Open(restored.LogPath!);
        Assert.All(undo.Qsos.Query(new QsoFilter()), q => Assert.Equal(string.Empty, q.Remarks1));
    }

    [Fact]
    public void Area_code_editor_adds_edits_and_saves_a_code_and_loads_the_bundled_table()
    {
        var vm = new AreaCodeEditorViewModel(_services, _db);
        AreaCodeRow? added = null;
        // Captures the row the view-model adds, so the test can fill in its cells.
        vm.RowAdded += (_, r) => added = r;
        vm.AddCommand.Execute(null);
        (added!.Code, added.Name, added.Latitude) = ("999901", "テスト市", "35.5");
        Assert.False(vm.Save()); // 緯度だけでは保存しない
        added.Longitude = "139.5";
        // Saving succeeds once both latitude and longitude are present.
        Assert.True(vm.Save());
        Assert.Equal(("テスト市", 139.5), (_db.AreaCodes.Find("999901")!.Name, _db.AreaCodes.Find("999901")!.Longitude));

        added.Code = "999902"; // 保存した行のコードは変えられない
        added.Name = "テスト町";
        vm.SaveCommand.Execute(null);
        // The edited name is saved under the original code.
        Assert.Equal("テスト町", _db.AreaCodes.Find("999901")!.Name);

        _dialogs.ConfirmAnswer = false; // いいえ: 足りないコードを足し、ほかのコードの名称を更新する
        vm.LoadBundledCommand.Execute(null);
        Assert.Equal("北海道札幌市中央区", _db.AreaCodes.Find("010101")?.Name);
        Assert.Equal("テスト町", _db.AreaCodes.Find("999901")?.Name);
        // The bundled table adds well over a thousand codes to the grid.
        Assert.True(vm.Rows.Count > 1000);
    }

    [Fact]
    public void A_watch_entry_is_used_in_the_entry_form()
    {
        _db.Watches.Add(new WatchEntry { Callsign = "JA3AAA", Utc = DateTime.UtcNow, Band = "40m", Mode = "CW", Name = "HANAKO" });
        _db.Watches.Add(new WatchEntry { Callsign = "JA4BBB", Utc = DateTime.UtcNow, Band = "20m", Mode = "SSB" });
        var entry = new QsoEntryViewModel(() => _db, _services);
        var vm = new WatchListViewModel(_services, _db, entry);
        var used = false;
        vm.Used += (_, _) => used = true;
        // The search keeps only the watch entry matching "JA3", and selecting all visible items
        // picks just that one.
        vm.Search = "JA3";
        vm.SetSelectedItems(vm.Items);
        vm.UseCommand.Execute(null);
        // Use copies the entry's call, name and mode into the entry form and raises Used.
        Assert.Equal(("JA3AAA", "HANAKO", "CW", true), (entry.Callsign, entry.Name, entry.Mode, used));
    }

    [Fact]
    public void A_restore_from_a_backup_brings_the_log_back_where_the_user_chose()
    {
        // Settings are written first, so the backup also contains a settings file.
        _services.SaveSettings();
        var zip = PathOf("backup.zip");
        BackupService.Create(zip, _services.CreateBackupSource(_db));
        // The live log drops to 3 QSOs after the backup, while the backup holds 4.
        _db.Qsos.Delete([Find("DL1XX").Id]);

        var vm = new RestoreViewModel(_services, zip, BackupService.ReadManifest(zip), _db.FilePath);
        // The restore destination starts as the current log, so restoring would overwrite it.
        Assert.True(vm.HasLog && vm.HasSettings && vm.OverwritesCurrentLog);
        vm.LogDestination = PathOf("restored.hxlog");
        vm.RestoreSettings = false;
        // A different destination clears the overwrite flag and its warning.
        Assert.Equal((false, string.Empty), (vm.OverwritesCurrentLog, vm.WarningText));
        Assert.True(vm.Confirm());

        var result = BackupService.Restore(zip, vm.BuildOptions());
        Assert.False(result.SettingsRestored);
        using var restored = LogDatabase.Open(result.LogPath!);
        // The restored copy has all 4 QSOs, and the live log keeps its 3.
        Assert.Equal((4, 3), (restored.Qsos.Count(), _db.Qsos.Count()));
    }

    [Fact]
    public void Settings_applied_in_the_view_model_are_saved_and_read_back()
    {
        var vm = new SettingsViewModel(_services);
        // Saved upper-cased, as the reload assert shows.
        vm.MyCallsign = "ja1new";
        vm.KeyRows[0].Gesture = "Ctrl+F12";
        _dialogs.Files.Enqueue(PathOf("tool.exe"));
        vm.AddExternalAppCommand.Execute(null);
        // Same gesture as the first key row, which is reported as a conflict until changed.
        vm.ExternalApps[0].Gesture = "Ctrl+F12";
        Assert.NotEqual(string.Empty, vm.KeyConflicts);
        vm.ExternalApps[0].Gesture = "Ctrl+F11";
        Assert.Equal(string.Empty, vm.KeyConflicts);
        vm.CwMessages[0].Text = "CQ TEST {MyCall}";
        vm.LogColumnOptions.Single(o => o.Info.Key == "Qth").IsVisible = false;
        // The call column cannot be hidden, so only Qth ends up in HiddenLogColumns.
        vm.LogColumnOptions.Single(o => o.Info.Key == "Call").IsVisible = false; // コールサインの列は隠せない
        vm.EntryLayoutRows[0].Visible = false;
        // Apply saves the settings, which SettingsStore.Load then reads from the data folder.
        vm.Apply();

        var loaded = SettingsStore.Load();
        Assert.Equal("JA1NEW", loaded.MyCallsign);
        Assert.Equal(["Qth"], loaded.HiddenLogColumns);
        Assert.False(loaded.EntryLayout.Single(f => f.Key == "Callsign").Visible);
        // Fresh services built from the loaded settings show that gestures, CW text and external
        // apps survive the round trip. The app name "tool" comes from the chosen file name.
        using var again = new AppServices(loaded, _dialogs, _dialogs);
        var reread = new SettingsViewModel(again);
        Assert.Equal(("Ctrl+F12", "CQ TEST {MyCall}"), (reread.KeyRows[0].Gesture, reread.CwMessages[0].Text));
        Assert.Equal(("tool", "Ctrl+F11"), (reread.ExternalApps[0].Name, reread.ExternalApps[0].Gesture));
    }

    [Fact]
    public void A_qso_edited_in_the_edit_view_model_is_saved_in_place()
    {
        var qso = Find("DL1XX");
        var vm = new QsoEntryViewModel(() => _db, _services);
        // Loading an existing QSO makes the save update that record instead of inserting a new
        // one. The count stays 4, and the untouched band keeps 20m.
        vm.Load(qso);
        Qso? saved = null;
        vm.Saved += (_, q) => saved = q;
        (vm.Name, vm.RstReceived) = ("HANS", "57");
        vm.SaveCommand.Execute(null);
        var stored = _db.Qsos.GetById(qso.Id)!;
        Assert.Equal(("HANS", "57", "20m", 4), (stored.Name, stored.RstReceived, stored.Band, _db.Qsos.Count()));
        Assert.Equal(qso.Id, saved?.Id);
    }
}
