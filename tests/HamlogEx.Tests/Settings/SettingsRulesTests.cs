/*
 * Tests settings rules that need no file: the recent-files list, the default RST chosen for a
 * mode, and merging a saved entry-field layout with the default layout.
 */
using HamlogEx.Core.Settings;

namespace HamlogEx.Tests.Settings;

public sealed class SettingsRulesTests
{
    [Fact]
    public void RecentFilesKeepOrderDropDuplicatesAndAreCapped()
    {
        var settings = new AppSettings();
        for (var i = 1; i <= 12; i++)
        {
            settings.AddRecentFile($"/logs/{i}.hxlog");
        }
        // After twelve adds only the newest ten remain, newest first. Adding 5 again with
        // different case moves it to the front and removes the old entry, so the comparison
        // ignores case. 2.hxlog falls off the end of the list.
        settings.AddRecentFile("/LOGS/5.hxlog");

        Assert.Equal(10, settings.RecentFiles.Count);
        Assert.Equal(["/LOGS/5.hxlog", "/logs/12.hxlog", "/logs/11.hxlog"], settings.RecentFiles.Take(3));
        Assert.DoesNotContain("/logs/5.hxlog", settings.RecentFiles);
        Assert.DoesNotContain("/logs/2.hxlog", settings.RecentFiles);
    }

    [Fact]
    public void RstForPicksModeRstAndFallsBackToDefault()
    {
        var settings = new AppSettings { DefaultRst = "57" };
        // A CW entry with an empty Rst is skipped, so CW still gets 599 from a later entry. Mode
        // matching ignores case, and unknown or empty modes use DefaultRst.
        settings.ModeRst.Insert(0, new ModeRstEntry { Modes = "CW", Rst = string.Empty });

        Assert.Equal("599", EntryDefaults.RstFor(settings, "CW"));
        Assert.Equal("-10", EntryDefaults.RstFor(settings, "ft8"));
        Assert.Equal("57", EntryDefaults.RstFor(settings, "OLIVIA"));
        Assert.Equal("57", EntryDefaults.RstFor(settings, string.Empty));

        settings.UseModeRst = false;
        Assert.Equal("57", EntryDefaults.RstFor(settings, "CW"));
    }

    [Fact]
    public void EffectiveLayoutDropsUnknownFieldsAndAddsMissingOnes()
    {
        var defaults = EntryFieldLayout.CreateDefault();
        // Remarks1 is saved twice. The first entry wins, with Width 10, and its Row 4 and Order 9
        // place it last. The unknown key Retired is dropped, and default fields that were not
        // saved are added.
        List<EntryField> saved =
        [
            new() { Key = "Remarks1", Row = 4, Order = 9, Width = 10 },
            new() { Key = "Remarks1", Row = 1, Order = 0, Width = 20 },
            new() { Key = "Retired", Row = 1, Order = 0 }
        ];

        var effective = EntryFieldLayout.Effective(saved).ToList();

        Assert.Equal(defaults.Select(f => f.Key).Order(), effective.Select(f => f.Key).Order());
        Assert.Equal(10, effective.Single(f => f.Key == "Remarks1").Width);
        Assert.Equal("Remarks1", effective[^1].Key);
        // An empty saved layout gives exactly the default fields.
        Assert.Equal(defaults.Count, EntryFieldLayout.Effective([]).Count());
    }
}
