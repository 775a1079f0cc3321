/*
 * Tests QsoChecker. Check returns one issue per problem found, each with its record, kind,
 * severity, fix flag and suggested value. ApplyFixes writes the fixable suggestions back into
 * their records and returns the records it changed. QsoCheckOptions.Enabled limits which rules
 * run, and an already cancelled token makes Check throw. Q builds every record from shared
 * defaults, so each case differs from a valid record in one field.
 */
using HamlogEx.Core.Data;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;

namespace HamlogEx.Tests.Services;

public sealed class DataCheckTests
{
    /// <summary>
    /// Base time for the records. They are offset from it by days or minutes, so the gaps between
    /// them are known exactly.
    /// </summary>
    private static readonly DateTime T = new(2024, 5, 3, 12, 0, 30, DateTimeKind.Utc);

    /// <summary>
    /// Only code 100110 is found. Any other code, such as 999999 below, gives null and is reported
    /// as UnknownCode.
    /// </summary>
    private static AreaCode? FindCode(string code) => code == "100110" ? new AreaCode(code, "千代田区", "City") : null;

    private static Qso Q(string call, string code = "100110", string mode = "CW", string rst = "599", DateTime? utc = null)
        => new() { Callsign = call, Code = code, Mode = mode, RstSent = rst, RstReceived = rst, StartUtc = utc ?? T, FrequencyMHz = 7.01m };

    [Fact]
    public void Check_FindsUnknownCodeAndBadCall_AndApplyFixesMendsTheFixableOne()
    {
        // Full-width letters give a warning that can be fixed, and its suggestion is the
        // half-width JA1ABC.
        var wide = Q("ｊａ１ａｂｃ");
        var bad = Q("12345", utc: T.AddDays(-1));
        var unknown = Q("JH3XYZ", code: "999999", utc: T.AddDays(-2));
        int reported = 0;

        var issues = QsoChecker.Check([wide, bad, unknown], new QsoCheckOptions(), FindCode, new SyncProgress(n => reported = n));

        // Progress is reported synchronously, and the last value it receives is 3, the number of
        // records checked.
        Assert.Equal(3, reported);
        // Issues follow the input order even though the records' times run backwards. A callsign
        // with no letters, such as 12345, is an error with no fix.
        Assert.Equal(
            [(wide, QsoCheckKind.InvalidCallsign, QsoCheckSeverity.Warning, true),
             (bad, QsoCheckKind.InvalidCallsign, QsoCheckSeverity.Error, false),
             (unknown, QsoCheckKind.UnknownCode, QsoCheckSeverity.Warning, false)],
            issues.Select(i => (i.Qso, i.Kind, i.Severity, i.CanFix)));
        Assert.Equal("JA1ABC", issues[0].Suggested);

        var changed = QsoChecker.ApplyFixes(issues);

        // Only the issue with CanFix true is applied. The error record keeps its callsign.
        Assert.Equal([wide], changed);
        Assert.Equal("JA1ABC", wide.Callsign);
        Assert.Equal("12345", bad.Callsign);
        Assert.Empty(QsoChecker.Check([wide], new QsoCheckOptions(), FindCode));
    }

    [Fact]
    public void Check_Rules_BandRstGridDateDuplicateAndOptions()
    {
        // 7.01 MHz lies in 40m, so a stored 20m band is reported with 40m as the suggestion.
        var mismatch = Q("JA1AAA");
        mismatch.Band = "20m";
        // Q puts the same RST in both sent and received, so a three-digit 599 on SSB gives two
        // InvalidRst issues. The FT8 record's -12 gives none.
        var phone = Q("JA1BBB", mode: "SSB", rst: "599", utc: T.AddMinutes(1));
        var digital = Q("JA1CCC", mode: "FT8", rst: "-12", utc: T.AddMinutes(2));
        var grid = Q("JA1DDD", utc: T.AddMinutes(3));
        grid.GridLocator = "PM9";
        // Set relative to the real clock so that it is still in the future whenever the test runs.
        var future = Q("JA1EEE", utc: DateTime.UtcNow.AddDays(3));
        // Same mode as the JA1CCC record, 20 seconds later. It is still a duplicate despite the /P
        // suffix, and only the later record is reported.
        var again = Q("JA1CCC/P", mode: "FT8", rst: "+05", utc: T.AddMinutes(2).AddSeconds(20));
        Qso[] qsos = [mismatch, phone, digital, grid, future, again];

        var issues = QsoChecker.Check(qsos, new QsoCheckOptions(), null);

        Assert.Equal(
            [(mismatch, QsoCheckKind.BandMismatch, "40m"), (phone, QsoCheckKind.InvalidRst, null),
             (phone, QsoCheckKind.InvalidRst, null), (grid, QsoCheckKind.InvalidGrid, null),
             (future, QsoCheckKind.InvalidDate, null), (again, QsoCheckKind.Duplicate, null)],
            issues.Select(i => (i.Qso, i.Kind, i.Suggested)));
        QsoChecker.ApplyFixes(issues);
        Assert.Equal("40m", mismatch.Band);

        var some = QsoChecker.Check(qsos, new QsoCheckOptions { Enabled = [QsoCheckKind.InvalidGrid] }, null);
        Assert.Equal(grid, Assert.Single(some).Qso);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token that is already cancelled throws before any result is returned.
        Assert.Throws<OperationCanceledException>(() => QsoChecker.Check(qsos, new QsoCheckOptions(), null, null, cancelled.Token));
    }

    /// <summary>
    /// Calls back directly on the reporting thread. Progress&lt;T&gt; would post through the
    /// synchronization context, so the count might not be set before Check returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
