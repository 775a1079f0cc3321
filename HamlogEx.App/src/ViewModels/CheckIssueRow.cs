using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;

namespace HamlogEx.App.ViewModels;

/// <summary>データチェックの結果 1 行（表示用の包み）。</summary>
public sealed class CheckIssueRow
{
    public CheckIssueRow(QsoCheckIssue issue) => Issue = issue;

    public QsoCheckIssue Issue { get; }

    public Qso Qso => Issue.Qso;

    public QsoCheckSeverity Severity => Issue.Severity;

    public bool CanFix => Issue.CanFix;

    public string SeverityText => LocalizationManager.Instance["CheckSeverity_" + Severity];

    public string KindText => LocalizationManager.Instance["Check_" + Issue.Kind];

    public string DateText => TimeDisplay.FormatDate(Qso.StartUtc) + " " + TimeDisplay.FormatTime(Qso.StartUtc);

    public string Callsign => Qso.Callsign;

    public string FieldText => Issue.Field is { } name ? LocalizationManager.Instance["QField_" + name] : string.Empty;

    public string Detail => Issue.Detail;

    public string Suggested => Issue.Suggested ?? string.Empty;
}
