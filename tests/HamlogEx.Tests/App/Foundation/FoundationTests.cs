using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;
using HamlogEx.Tests.Settings;

namespace HamlogEx.Tests.App.Foundation;

public sealed class LocalizationTests
{
    private static readonly string Root = FindRoot();

    /// <summary>このテストのソースの場所から、App のソースフォルダを求める。</summary>
    private static string FindRoot([CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "..", "..", "HamlogEx.App", "src"));

    private static Dictionary<string, string> Table(string lang)
        => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Root, "Localization", $"Strings.{lang}.json")))!;

    /// <summary>C# と XAML が文字列として書いているキー (L["…"]、Format("…")、LocalizedOption、{Binding [Key]})。</summary>
    private static IEnumerable<string> KeysInSources()
    {
        var patterns = new[]
        {
            new Regex(@"(?:\bL|\bl|\bloc|\blm|Instance)\[""([A-Za-z][A-Za-z0-9]*_[A-Za-z0-9_]+)""\]"),
            new Regex(@"\.Format\(""([A-Za-z][A-Za-z0-9]*_[A-Za-z0-9_]+)"""),
            new Regex(@"new(?:\s+LocalizedOption<[^>]+>)?\([^()""]*, ""([A-Za-z][A-Za-z0-9]*_[A-Za-z0-9_]+)""\)"),
            new Regex(@"Binding \[([A-Za-z][A-Za-z0-9]*_[A-Za-z0-9_]+)\]"),
        };
        foreach (var file in Directory.EnumerateFiles(Root, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml")))
        {
            var text = File.ReadAllText(file);
            foreach (var p in patterns)
                foreach (Match m in p.Matches(text)) yield return m.Groups[1].Value;
        }
    }

    [Fact]
    public void Every_key_the_sources_use_is_in_both_tables_with_the_same_placeholders()
    {
        var ja = Table("ja");
        var en = Table("en");
        var used = KeysInSources().Distinct().ToList();
        Assert.True(used.Count > 300);
        Assert.DoesNotContain(used, k => !ja.ContainsKey(k) || !en.ContainsKey(k));
        Assert.Equal(ja.Keys.Order(), en.Keys.Order());
        var placeholder = new Regex(@"\{\d+\}");
        Assert.DoesNotContain(ja.Keys, k => placeholder.Matches(ja[k]).Select(m => m.Value).Distinct().Count()
                                        != placeholder.Matches(en[k]).Select(m => m.Value).Distinct().Count());
    }

    [Fact]
    public void Apply_switches_the_language_and_raises_the_change()
    {
        var l = LocalizationManager.Instance;
        var raised = 0;
        EventHandler onChange = (_, _) => raised++;
        l.CultureChanged += onChange;
        try
        {
            l.Apply("en");
            Assert.Equal("Added JA1ABC to the watch list", l.Format("Watch_Saved", "JA1ABC"));
            var english = l["Menu_Backup"];
            l.Apply("ja");
            Assert.NotEqual(english, l["Menu_Backup"]);
            Assert.Equal("No_Such_Key", l["No_Such_Key"]);
            Assert.Equal(2, raised);
        }
        finally
        {
            l.CultureChanged -= onChange;
        }
    }
}

[Collection(DataDirectoryCollection.Name)]
public sealed class AppServicesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-app-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);

    public AppServicesTests() => Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, true);
    }

    private static AppServices Create(AppSettings settings) => new(settings, new TestDialogs(), new TestDialogs());

    [Fact]
    public void Loads_cty_from_the_configured_path_and_log_lists_strictly_or_leniently()
    {
        var broken = Path.Combine(_root, "broken.hxlist.json");
        File.WriteAllText(broken, "{ not json");
        var settings = new AppSettings { LogListDefinitionFile = broken };
        settings.Dx.CtyFilePath = Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat");
        using var services = Create(settings);

        Assert.Equal(settings.Dx.CtyFilePath, services.CtyPath);
        Assert.Equal("Japan", services.Cty!.Lookup("JA1ABC")!.Entity.Name);
        Assert.Throws<FormatException>(() => services.LoadLogListDefinition());
        Assert.Equal(AppServices.CreateDefaultLogList().Name, services.LoadLogListDefinition(strict: false).Name);
    }

    [Fact]
    public void Entry_saves_a_typed_qso_with_band_mode_time_dupe_and_dx_status()
    {
        var settings = new AppSettings();
        settings.Dx.CtyFilePath = Path.Combine(AppContext.BaseDirectory, "Core", "Data", "cty.dat");
        using var services = Create(settings);
        using var db = LogDatabase.Open(Path.Combine(_root, "log.hxlog"));
        db.Qsos.Insert(new Qso { Callsign = "JA1ABC", StartUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), FrequencyMHz = 14.2m, Mode = "SSB" });
        services.EndWorkedRebuild(services.BeginWorkedRebuild(), WorkedIndex.Build(db.Qsos.Query(QsoFilter.Empty), services.Cty, settings.Dx.Confirmation));
        TimeDisplay.Mode = TimeDisplayMode.Jst;
        var entry = new QsoEntryViewModel(() => db, services)
        {
            Callsign = "W1AW", DateText = "2026/12/11", TimeText = "21:30", FrequencyText = "14.025", Mode = "cw",
        };
        Assert.Equal(DxStatus.NewEntity, entry.DxStatus);
        entry.SaveCommand.Execute(null);

        var saved = db.Qsos.Query(new QsoFilter { Callsign = "W1AW" }).Single();
        Assert.Equal(("20m", "CW", new DateTime(2026, 12, 11, 12, 30, 0)), (saved.Band, saved.Mode, saved.StartUtc));
        entry.Callsign = "JA1ABC";
        entry.FrequencyText = "14.2";
        entry.Mode = "SSB";
        Assert.True(entry.IsDuplicate);
        Assert.Equal(DxStatus.Dupe, entry.DxStatus);
    }
}

public sealed class CommandTests
{
    [Fact]
    public void A_command_whose_CanExecute_is_false_does_not_run()
    {
        var ran = 0;
        var command = new RelayCommand(() => ran++, () => false);
        command.Execute(null);
        Assert.Equal(0, ran);
    }

    [Fact]
    public async Task An_async_command_exception_reaches_UnhandledException()
    {
        var caught = new TaskCompletionSource<Exception>();
        var previous = AsyncRelayCommand.UnhandledException;
        AsyncRelayCommand.UnhandledException = ex => caught.TrySetResult(ex);
        try
        {
            new AsyncRelayCommand(async () => { await Task.Yield(); throw new IOException("boom"); }).Execute(null);
            Assert.Equal("boom", (await caught.Task.WaitAsync(TimeSpan.FromSeconds(5))).Message);
        }
        finally
        {
            AsyncRelayCommand.UnhandledException = previous;
        }
    }
}
