/*
 * Scans QSOs once, in the order given, and reports each problem as a QsoCheckIssue holding the
 * QSO, the kind of check, the severity, the field and sometimes a replacement value. ApplyFixes
 * then writes those replacements back through QsoFieldAccess. A check runs only when its kind is
 * in QsoCheckOptions.Enabled. The duplicate check keeps its state across the whole loop, so the
 * first QSO of each group is never reported and later ones point back to it. Only callsign
 * normalization and band mismatch suggest fixes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Maintenance;

/// <summary>交信データの検査の種類 (この順に画面に並ぶ)。</summary>
public enum QsoCheckKind
{
    /// <summary>コールサインの形が正しくない (全角・小文字・空白の混入を含む)。</summary>
    InvalidCallsign,
    /// <summary>交信日時が未来、または 1945 年より前。</summary>
    InvalidDate,
    /// <summary>周波数とバンドが食い違う。</summary>
    BandMismatch,
    /// <summary>RS(T) がモードに合わない。</summary>
    InvalidRst,
    /// <summary>市郡区町村コードが台帳に無い。</summary>
    UnknownCode,
    /// <summary>グリッドロケーターの形が正しくない。</summary>
    InvalidGrid,
    /// <summary>同じ局・バンド・モード・分の交信が重なっている。</summary>
    Duplicate,
}

/// <summary>指摘の重さ (並べ替えにも使う)。</summary>
public enum QsoCheckSeverity { Error, Warning, Information }

/// <summary>どの検査をするか。</summary>
public sealed class QsoCheckOptions
{
    /// <summary>
    /// By default every check kind is enabled.
    /// </summary>
    public HashSet<QsoCheckKind> Enabled { get; init; } = [.. Enum.GetValues<QsoCheckKind>()];
}

/// <summary>
/// 検査の指摘 1 件。<paramref name="Field"/> は指摘した項目 (日時や重複のように項目を 1 つに決められなければ null)、
/// <paramref name="Suggested"/> は修正案 (あれば <see cref="QsoChecker.ApplyFixes"/> で当てられる)。
/// </summary>
public sealed record QsoCheckIssue(
    Qso Qso, QsoCheckKind Kind, QsoCheckSeverity Severity, QsoTextField? Field, string Detail, string? Suggested)
{
    /// <summary>
    /// An issue can be fixed only when it names a field and carries a replacement; ApplyFixes skips
    /// all other issues.
    /// </summary>
    public bool CanFix => Field is not null && Suggested is not null;
}

/// <summary>交信データの検査と、修正案の適用。</summary>
public static partial class QsoChecker
{
    /// <summary>
    /// R is 1–5 and S is 1–9, as in "59".
    /// </summary>
    [GeneratedRegex(@"^[1-5][1-9]$")]
    private static partial Regex PhoneRst();

    /// <summary>
    /// Adds a tone digit of 1–9, as in "599".
    /// </summary>
    [GeneratedRegex(@"^[1-5][1-9][1-9]$")]
    private static partial Regex CwRst();

    /// <summary>
    /// Accepts a signed one- or two-digit dB report, such as "-12" or "+5", or a three-digit RST.
    /// </summary>
    [GeneratedRegex(@"^([+-]?\d{1,2}|[1-5][1-9][1-9])$")]
    private static partial Regex DigitalReport();

    /// <summary>
    /// 交信を検査する。<paramref name="findCode"/> が null なら市郡区町村コードは検査しない。
    /// <paramref name="progress"/> には検査し終えた件数を知らせる。
    /// </summary>
    public static List<QsoCheckIssue> Check(IEnumerable<Qso> qsos, QsoCheckOptions options,
        Func<string, AreaCode?>? findCode, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var on = options.Enabled;
        var issues = new List<QsoCheckIssue>();
        // Maps each group to the first QSO in it. A group is the base callsign, the upper-cased
        // band, the mode and the start minute.
        var seen = new Dictionary<(string, string, string, DateTime), Qso>();
        // QSOs up to one day after the current UTC time are not reported as future dates.
        var latest = DateTime.UtcNow.AddDays(1);
        int done = 0;
        foreach (var q in qsos)
        {
            ct.ThrowIfCancellationRequested();
            // Captures the current QSO, so each check only supplies its own details.
            void Add(QsoCheckKind kind, QsoCheckSeverity severity, QsoTextField? field, string detail, string? suggested = null)
                => issues.Add(new QsoCheckIssue(q, kind, severity, field, detail, suggested));

            if (on.Contains(QsoCheckKind.InvalidCallsign))
            {
                // For example, "ja1abc " becomes "JA1ABC". If the normalized call is valid, a
                // Warning offers it as the fix; if it is still invalid, an Error is raised with no
                // fix.
                var fixedCall = NormalizeCallsign(q.Callsign);
                bool valid = CallsignHelper.IsValid(fixedCall);
                if (fixedCall != q.Callsign || !valid)
                    Add(QsoCheckKind.InvalidCallsign, valid ? QsoCheckSeverity.Warning : QsoCheckSeverity.Error,
                        QsoTextField.Callsign, q.Callsign, valid ? fixedCall : null);
            }
            if (on.Contains(QsoCheckKind.InvalidDate) && (q.StartUtc > latest || q.StartUtc.Year < 1945))
                Add(QsoCheckKind.InvalidDate, QsoCheckSeverity.Error, null,
                    q.StartUtc.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture));
            // Checked only when a frequency is logged and BandPlan knows its band. The logged band
            // is trimmed and compared without case, and the known band's name is offered as the
            // fix.
            if (on.Contains(QsoCheckKind.BandMismatch) && q.FrequencyMHz is { } mhz && BandPlan.GetBand(mhz) is { } band
                && !band.Name.Equals(q.Band.Trim(), StringComparison.OrdinalIgnoreCase))
                Add(QsoCheckKind.BandMismatch, QsoCheckSeverity.Error, QsoTextField.Band,
                    $"{mhz.ToString("0.######", CultureInfo.InvariantCulture)} MHz / {q.Band}", band.Name);
            if (on.Contains(QsoCheckKind.InvalidRst))
            {
                // Sent and received reports are checked on their own, so one QSO can yield two RST
                // issues.
                if (!IsValidRst(q.RstSent, q.Mode))
                    Add(QsoCheckKind.InvalidRst, QsoCheckSeverity.Warning, QsoTextField.RstSent, q.RstSent);
                if (!IsValidRst(q.RstReceived, q.Mode))
                    Add(QsoCheckKind.InvalidRst, QsoCheckSeverity.Warning, QsoTextField.RstReceived, q.RstReceived);
            }
            // Runs only when a lookup was supplied and the code is not blank; the code is looked
            // up after trimming.
            if (on.Contains(QsoCheckKind.UnknownCode) && findCode is not null && q.Code.Trim().Length > 0
                && findCode(q.Code.Trim()) is null)
                Add(QsoCheckKind.UnknownCode, QsoCheckSeverity.Warning, QsoTextField.Code, q.Code);
            // A blank grid is allowed, and only a non-blank one is checked.
            if (on.Contains(QsoCheckKind.InvalidGrid) && q.GridLocator.Trim().Length > 0 && !Maidenhead.IsValid(q.GridLocator))
                Add(QsoCheckKind.InvalidGrid, QsoCheckSeverity.Warning, QsoTextField.GridLocator, q.GridLocator);
            if (on.Contains(QsoCheckKind.Duplicate))
            {
                // Drops seconds and smaller units; for example, a start of 12:34:56.7 becomes
                // 12:34:00.
                var minute = q.StartUtc.AddTicks(-(q.StartUtc.Ticks % TimeSpan.TicksPerMinute));
                var key = (q.BaseCallsign, q.Band.ToUpperInvariant(), q.Mode, minute);
                // The detail names the Id, callsign and time of the first QSO in the group.
                if (seen.TryGetValue(key, out var first))
                    Add(QsoCheckKind.Duplicate, QsoCheckSeverity.Information, null,
                        $"#{first.Id} {first.Callsign} {first.StartUtc.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}");
                else
                    seen[key] = q;
            }
            // Reports progress after every 500 QSOs and once more at the end, so the final count
            // is always reported.
            if (++done % 500 == 0) progress?.Report(done);
        }
        progress?.Report(done);
        return issues;
    }

    /// <summary>修正案のある指摘を交信に当て、変わった交信を (重複なく) 返す。</summary>
    public static List<Qso> ApplyFixes(IEnumerable<QsoCheckIssue> issues)
    {
        // Fixes are applied in issue order, so when two fixes hit the same field the last one
        // wins. A QSO with several fixes appears once, where it was first changed.
        var changed = new List<Qso>();
        foreach (var issue in issues.Where(i => i.CanFix))
        {
            QsoFieldAccess.Set(issue.Qso, issue.Field!.Value, issue.Suggested!);
            if (!changed.Contains(issue.Qso)) changed.Add(issue.Qso);
        }
        return changed;
    }

    /// <summary>全角を半角にし、空白を除いて大文字にする。</summary>
    private static string NormalizeCallsign(string call)
        => string.Concat(call.Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();

    /// <summary>空は可。電話は RS (2 桁)、デジタルは dB 値か RST、それ以外は RST (3 桁)。</summary>
    private static bool IsValidRst(string rst, string mode)
    {
        // Blank reports pass. Modes outside the phone, digital and CW categories accept either a
        // two-digit or a three-digit report.
        var r = rst.Trim();
        if (r.Length == 0) return true;
        return ModeCategory.Of(mode) switch
        {
            ModeCategory.Phone => PhoneRst().IsMatch(r),
            ModeCategory.Digital => DigitalReport().IsMatch(r),
            ModeCategory.Cw => CwRst().IsMatch(r),
            _ => PhoneRst().IsMatch(r) || CwRst().IsMatch(r),
        };
    }
}
