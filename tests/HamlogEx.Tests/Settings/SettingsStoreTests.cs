/*
 * Tests SettingsStore against a temporary data folder chosen through the environment variable that
 * AppPaths reads. The constructor points the variable at a new folder, and Dispose restores the
 * old value and deletes the folder. Because the variable is process-wide, the class runs in a
 * collection with parallelization disabled.
 */
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;

namespace HamlogEx.Tests.Settings;

/// <summary>HAMLOGEX_DATA_DIR はプロセス全体の値なので、他のテストと並行させない。</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataDirectoryCollection
{
    /// <summary>
    /// Shared by the collection definition and the Collection attribute, which must match.
    /// </summary>
    public const string Name = "Settings data directory";
}

[Collection(DataDirectoryCollection.Name)]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-settings-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the constructor replaces it.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);

    public SettingsStoreTests() => Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// AppDataDirectory follows the variable, so this path is inside the temporary root.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppPaths.AppDataDirectory, "settings.json");

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var settings = new AppSettings { MyCallsign = "JA1ABC", TimeDisplay = TimeDisplayMode.Utc, LastQslVia = 'B' };
        settings.Rotator.Type = RotatorType.Gs232;
        settings.Dx.Confirmation = ConfirmationPolicy.Paper | ConfirmationPolicy.Eqsl;
        settings.Dx.MyLatitude = 35.5;
        settings.ModeRst = [new ModeRstEntry { Modes = "CW", Rst = "579" }];
        settings.Contest.NextSerial = 42;
        settings.AddRecentFile("/logs/a.hxlog");

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        // Save leaves only settings.json in the folder.
        Assert.Equal([SettingsFile], Directory.GetFiles(AppPaths.AppDataDirectory));
        // Enums are stored as their names.
        Assert.Contains("\"Gs232\"", File.ReadAllText(SettingsFile));
        Assert.Null(loaded.LoadWarning);
        Assert.Equal("JA1ABC", loaded.MyCallsign);
        Assert.Equal(TimeDisplayMode.Utc, loaded.TimeDisplay);
        Assert.Equal('B', loaded.LastQslVia);
        Assert.Equal(RotatorType.Gs232, loaded.Rotator.Type);
        Assert.Equal(ConfirmationPolicy.Paper | ConfirmationPolicy.Eqsl, loaded.Dx.Confirmation);
        Assert.Equal(35.5, loaded.Dx.MyLatitude);
        Assert.Equal("579", Assert.Single(loaded.ModeRst).Rst);
        Assert.Equal(42, loaded.Contest.NextSerial);
        Assert.Equal(["/logs/a.hxlog"], loaded.RecentFiles);
        // None were set, yet eight CW messages come back, so loading keeps the defaults of
        // collections.
        Assert.Equal(8, loaded.Keyer.CwMessages.Count);
    }

    [Fact]
    public void BrokenFileLoadsDefaultsWithWarning()
    {
        Directory.CreateDirectory(AppPaths.AppDataDirectory);
        // The JSON is cut off. Loading falls back to defaults, such as an empty callsign and QSL
        // via J, with a warning that names the file.
        File.WriteAllText(SettingsFile, "{ \"MyCallsign\": \"JA1ABC\", ");

        var loaded = SettingsStore.Load();

        Assert.Equal(string.Empty, loaded.MyCallsign);
        Assert.Equal('J', loaded.DefaultQslVia);
        Assert.Contains(SettingsFile, loaded.LoadWarning);
    }

    [Fact]
    public void UnknownAndMissingMembersAreTolerated()
    {
        Directory.CreateDirectory(AppPaths.AppDataDirectory);
        // The lowercase key is still matched and the unknown member is ignored. The partial Rig
        // section keeps its default TcpPort, 4532, and the absent Digital section keeps UdpPort
        // 2237.
        File.WriteAllText(SettingsFile, """{ "mycallsign": "JA1ABC", "Retired": { "X": 1 }, "Rig": { "Host": "rig.local" } }""");

        var loaded = SettingsStore.Load();

        Assert.Null(loaded.LoadWarning);
        Assert.Equal("JA1ABC", loaded.MyCallsign);
        Assert.Equal("rig.local", loaded.Rig.Host);
        Assert.Equal(4532, loaded.Rig.TcpPort);
        Assert.Equal(2237, loaded.Digital.UdpPort);
    }
}
