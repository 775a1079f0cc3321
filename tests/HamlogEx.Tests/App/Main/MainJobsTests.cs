using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;
using HamlogEx.Tests.Settings;

namespace HamlogEx.Tests.App.Main;

/// <summary>メイン画面の仕事を MainViewModel から、テスト用のダイアログ・印刷サービスで動かす。</summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class MainJobsTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-main-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);
    private readonly TimeDisplayMode _previousTime = TimeDisplay.Mode;
    private readonly TestDialogs _dialogs = new();
    private AppServices _services = null!;
    private MainViewModel _main = null!;

    public MainJobsTests() => Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_main is not null)
        {
            await _main.DisposeAsync();
            _services.Dispose();
        }
        TimeDisplay.Mode = _previousTime;
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, true);
    }

    /// <summary>起動と同じ順に作り、既定のログを開く (画面スレッドの無いスレッドで作る)。</summary>
    private MainViewModel Start(Action<AppSettings>? configure = null)
    {
        var settings = new AppSettings { MyCallsign = "JA1ZZZ" };
        settings.Dx.CtyFilePath = Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat");
        configure?.Invoke(settings);
        TimeDisplay.Mode = settings.TimeDisplay;
        _services = new AppServices(settings, _dialogs, _dialogs);
        _main = Task.Run(() => new MainViewModel(_services)).Result;
        _main.Initialize(null);
        return _main;
    }

    private static void Enter(MainViewModel main, string call, string freq, string mode, string time = "10:00")
    {
        var e = main.Entry;
        e.Callsign = call;
        (e.DateText, e.TimeText, e.FrequencyText, e.Mode, e.Name) = ("2026/01/02", time, freq, mode, "TARO");
        e.SaveCommand.Execute(null);
    }

    private static async Task RunAsync(AsyncRelayCommand command, object? parameter = null)
    {
        command.Execute(parameter);
        for (var i = 0; i < 500 && !command.CanExecute(parameter); i++) await Task.Delay(20);
    }

    private Qso Row(string call) => _main.Qsos.Single(q => q.Callsign == call);

    private string PathOf(string name) => Path.Combine(_root, name);

    [Fact]
    public void New_open_and_recent_files_switch_the_log()
    {
        var main = Start();
        Assert.Equal(AppServices.DefaultLogPath, main.DatabasePath);
        _dialogs.Files.Enqueue(PathOf("a.hxlog"));
        main.NewLogCommand.Execute(null);
        _dialogs.Files.Enqueue(PathOf("a.hxlog"));
        main.NewLogCommand.Execute(null); // 既存のファイルは新規にしない
        LogDatabase.Open(PathOf("b.hxlog")).Dispose();
        _dialogs.Files.Enqueue(PathOf("b.hxlog"));
        main.OpenLogCommand.Execute(null);
        Assert.Equal(PathOf("b.hxlog"), main.DatabasePath);
        Assert.Single(_dialogs.Errors);

        var recent = main.RecentFiles.Single(r => r.Path == PathOf("a.hxlog"));
        recent.OpenCommand.Execute(recent.Path);
        Assert.Equal((PathOf("a.hxlog"), "a.hxlog - HamlogEx"), (main.DatabasePath, main.Title));
        Assert.Equal(PathOf("a.hxlog"), _services.Settings.LastDatabasePath);
    }

    [Fact]
    public void Entered_qsos_are_edited_found_by_record_number_and_deleted()
    {
        var main = Start();
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8", "11:00");
        Assert.Equal(2, main.TotalCount);

        Qso? scrolled = null;
        main.ScrollToRequested += (_, q) => scrolled = q;
        _dialogs.Texts.Enqueue("1");
        main.GoToRecordCommand.Execute(null);
        Assert.Equal("JA1ABC", main.SelectedQso?.Callsign);
        Assert.Same(main.SelectedQso, scrolled);

        _dialogs.ShowAnswer = o =>
        {
            using var db = LogDatabase.Open(main.DatabasePath); // 修正画面は同じログへ書く
            (((Qso)o).Qth, ((Qso)o).Code) = ("TOKYO", "100101");
            db.Qsos.Update((Qso)o);
            return true;
        };
        main.EditCommand.Execute(null);
        Assert.Equal("TOKYO", Row("JA1ABC").Qth);
        _dialogs.ConfirmAnswer = false; // コードから QTH: [いいえ] は空欄だけ、[はい] は異なる QTH も書き換える
        main.FillQthFromCodesCommand.Execute(null);
        Assert.Equal("TOKYO", Row("JA1ABC").Qth);
        _dialogs.ConfirmAnswer = true;
        main.FillQthFromCodesCommand.Execute(null);
        Assert.Equal("東京都千代田区", Row("JA1ABC").Qth);

        main.SetSelectedItems([Row("JA1ABC")]);
        main.DeleteCommand.Execute(null);
        Assert.Equal(["JA2XYZ"], main.Qsos.Select(q => q.Callsign));
    }

    [Fact]
    public void Filters_narrow_the_list_and_clearing_restores_it()
    {
        var main = Start();
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8");
        Enter(main, "JA3QRP", "14.020", "CW");

        main.FilterBand = "20m";
        Assert.Equal(2, main.Qsos.Count);
        main.FilterMode = "CW";
        Assert.Equal("JA3QRP", Assert.Single(main.Qsos).Callsign);
        main.FilterQsl = main.QslFilterOptions.Single(o => o.Value == QslFilter.Received);
        Assert.Empty(main.Qsos);
        main.ClearFilterCommand.Execute(null);
        main.FilterFrom = new DateTime(2026, 1, 3);
        Assert.Empty(main.Qsos);
        main.ClearFilterCommand.Execute(null);
        Assert.Equal(3, main.Qsos.Count);
    }

    [Fact]
    public async Task Exports_adif_and_hamlog_csv_and_imports_both_and_a_wsjtx_log_into_a_new_log()
    {
        var main = Start();
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8", "11:30");
        _dialogs.Files.Enqueue(PathOf("out.adi"));
        main.ExportCommand.Execute("adif");
        _dialogs.Files.Enqueue(PathOf("out.csv"));
        main.ExportCommand.Execute("hamlog-csv");
        var original = main.Qsos.Select(q => (q.Callsign, q.StartUtc, q.Band, q.Mode)).Order().ToList();

        _dialogs.Files.Enqueue(PathOf("new.hxlog"));
        main.NewLogCommand.Execute(null);
        foreach (var file in new[] { "out.adi", "out.csv" })
        {
            _dialogs.Files.Enqueue(PathOf(file));
            await RunAsync(main.ImportCommand);
        }

        Assert.Empty(_dialogs.Errors);
        Assert.Equal(4, main.TotalCount);
        Assert.Equal(original.SelectMany(q => new[] { q, q }), main.Qsos.Select(q => (q.Callsign, q.StartUtc, q.Band, q.Mode)).Order());
        Assert.All(main.Qsos, q => Assert.Equal("TARO", q.Name));

        // WSJT-X の wsjtx.log は拡張子で選ばれ (UTC の日時、周波数からのバンド)、壊れた行は読み飛ばしとして知らせる
        File.WriteAllText(PathOf("wsjtx.log"),
            "2026-01-03,12:30:00,2026-01-03,12:31:00,W1AW,FN31,14.075234,FT8,-10,-12,100,,\n" +
            "2026-01-03,bad,2026-01-03,12:41:00,K1ABC,FN42,7.074,FT8,-05,-07,100,,\n" +
            "2026-01-03,12:50:00,2026-01-03,12:51:00,DL1ABC,JO62,7.074,FT4,+02,-01,50,,\n");
        _dialogs.Files.Enqueue(PathOf("wsjtx.log"));
        await RunAsync(main.ImportCommand);
        Assert.Contains(_dialogs.Messages, m => m.StartsWith(LocalizationManager.Instance.Format("Msg_ImportConfirm", 2, "WSJT-X wsjtx.log", 1)));
        Assert.Equal([("DL1ABC", new DateTime(2026, 1, 3, 12, 50, 0), "40m", "FT4"), ("W1AW", new DateTime(2026, 1, 3, 12, 30, 0), "20m", "FT8")],
            main.Qsos.Where(q => q.Name != "TARO").Select(q => (q.Callsign, q.StartUtc, q.Band, q.Mode)).Order());
    }

    [Fact]
    public void Prints_the_log_list_and_unsent_qsl_cards_then_marks_them_sent()
    {
        var main = Start(s => s.QslPrint.AskMarkSentAfterPrint = true);
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8");

        main.PrintCommand.Execute(null);
        main.PrintQslCommand.Execute(null);
        Assert.Equal([2, 2], _dialogs.Printed.Select(p => p.Qsos.Count));
        Assert.All(main.Qsos, q => Assert.True(q.Qsl.Sent));

        main.PrintQslCommand.Execute(null); // 未発送が無ければ印刷しない
        Assert.Equal(2, _dialogs.Printed.Count);
    }

    [Fact]
    public void Marks_qsl_sent_and_received_on_the_selected_rows_only()
    {
        var main = Start();
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8");
        main.SetSelectedItems([Row("JA1ABC")]);
        main.MarkQslSentCommand.Execute(null);
        main.MarkQslReceivedCommand.Execute(null);

        main.Reload();
        Assert.True(Row("JA1ABC").Qsl is { Sent: true, Received: true });
        Assert.True(Row("JA2XYZ").Qsl is { Sent: false, Received: false });
    }

    [Fact]
    public async Task Restore_brings_back_the_backed_up_log_and_a_settings_restore_asks_for_a_restart()
    {
        var main = Start();
        Enter(main, "JA1ABC", "7.041", "CW");
        Enter(main, "JA2XYZ", "14.074", "FT8");
        _dialogs.Files.Enqueue(PathOf("backup.zip"));
        await RunAsync(main.BackupCommand);
        main.SetSelectedItems([Row("JA2XYZ")]);
        main.DeleteCommand.Execute(null);
        Assert.Equal(1, main.TotalCount);

        _dialogs.ShowAnswer = o =>
        {
            if (o is RestoreViewModel r) (r.RestoreSettings, r.RestoreFiles) = (false, false);
            return true;
        };
        _dialogs.Files.Enqueue(PathOf("backup.zip"));
        await RunAsync(main.RestoreCommand);
        Assert.Equal((2, AppServices.DefaultLogPath), (main.TotalCount, main.DatabasePath));

        var restart = false;
        main.RestartRequested += (_, _) => restart = true;
        _dialogs.ShowAnswer = _ => true;
        _dialogs.Files.Enqueue(PathOf("backup.zip"));
        await RunAsync(main.RestoreCommand);
        Assert.True(restart && _services.SuppressSettingsSave);
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public void Contest_toggle_asks_for_the_id_and_the_contest_qsos_export_to_cabrillo_and_jarl_elog()
    {
        var main = Start();
        var customized = 0;
        main.CustomizationsChanged += (_, _) => customized++;
        _dialogs.Texts.Enqueue("all-ja");
        main.ToggleContestCommand.Execute(null);
        Assert.True(main.IsContestEnabled && main.Entry.IsContestMode);
        Assert.Equal(("ALL-JA", 1), (_services.Settings.Contest.ContestId, customized));
        main.Entry.ContestReceived = "599 10M";
        Enter(main, "JA1ABC", "7.041", "CW");

        _dialogs.Files.Enqueue(PathOf("contest.log"));
        main.ExportCabrilloCommand.Execute(null);
        Assert.Contains(File.ReadLines(PathOf("contest.log")), l => l.StartsWith("QSO:") && l.Contains("JA1ABC"));
        _dialogs.ShowAnswer = o =>
        {
            if (o is not JarlElogViewModel j) return true;
            (j.Callsign, j.Name, j.ContestName, j.CategoryCode, j.TotalScore) = ("JA1ZZZ", "TARO", "ALL JA1", "xmah", "1,234");
            // 画面は Validate が通るまで閉じない
            Assert.Equal((1, LocalizationManager.Instance["Jarl_NeedAddress"]), (j.QsoCount, j.Validate()));
            _services.Settings.Contest.Address = "東京都千代田区";
            Assert.Null(j.Validate());
            return true;
        };
        _dialogs.Files.Enqueue(PathOf("elog.txt"));
        main.ExportJarlElogCommand.Execute(null);
        var elog = File.ReadAllText(PathOf("elog.txt"));
        Assert.All(["JA1ABC", "ALL JA1", "1234"], s => Assert.Contains(s, elog));
        Assert.Equal(("ALL JA1", "XMAH"), (_services.Settings.Contest.JarlContestName, _services.Settings.Contest.JarlCategoryCode));

        main.ToggleContestCommand.Execute(null);
        Assert.False(main.IsContestEnabled);
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public async Task An_external_app_entry_runs_through_its_key_id_with_the_entry_fields()
    {
        var script = PathOf("app.sh");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1 $2\" > '{PathOf("args.txt")}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var main = Start(s => s.ExternalApps = [new ExternalApp { Name = "-" }, new ExternalApp { Name = "Echo", Path = script, Arguments = "{Call} {MyCall}" }]);
        main.Entry.Callsign = "JA1ABC";

        var (command, parameter) = main.ResolveCommand(CommandCatalog.AppId(2));
        command!.Execute(parameter);
        for (var i = 0; i < 250 && !File.Exists(PathOf("args.txt")); i++) await Task.Delay(20);
        await Task.Delay(100);
        Assert.Equal("JA1ABC JA1ZZZ", File.ReadAllText(PathOf("args.txt")).Trim());
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public void Every_catalogue_command_resolves_for_the_menu_and_keys()
    {
        var main = Start();
        Assert.Empty(CommandCatalog.All.Where(c => main.ResolveCommand(c.Key).Command is null).Select(c => c.Key));
        Assert.Equal((main.KeyerSendCommand, (object)102), main.ResolveCommand("VoiceMessage3"));
        Assert.Equal((main.ExportCommand, (object)"hamlog-csv"), main.ResolveCommand("ExportHamlogCsv"));
    }

    [Fact]
    public async Task Settings_from_the_dialog_are_applied_to_time_display_entry_and_customizations()
    {
        var main = Start();
        var customized = 0;
        main.CustomizationsChanged += (_, _) => customized++;
        _dialogs.ShowAnswer = o =>
        {
            (_services.Settings.TimeDisplay, _services.Settings.MyCallsign) = (TimeDisplayMode.Utc, "JA1NEW");
            return o is "ShowSettings";
        };
        await RunAsync(main.SettingsCommand);

        Assert.Equal((TimeDisplayMode.Utc, "JA1NEW", 1), (TimeDisplay.Mode, main.Entry.StationCallsign, customized));
        Assert.Equal("UTC", main.Entry.TimeZoneLabel);
    }
}
