/*
 * Holds the form for a JARL electronic contest log. It is pre-filled from the station and contest
 * settings and from the QSO list, including a per-band count and the first five log lines.
 * Validate must pass before BuildValues is called, because BuildValues parses the score without
 * reporting failure and writes the contest name and category back to settings.
 */
using System.Globalization;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

public sealed class JarlElogViewModel : ObservableObject
{
    private readonly AppServices _services;

    /// <summary>Name of the logging program written into the log.</summary>
    public string LogType { get; set; } = "HamlogEx";

    public JarlElogViewModel(AppServices services, IReadOnlyList<Qso> qsos)
    {
        _services = services;
        AppSettings settings = services.Settings;
        ContestSettings contest = settings.Contest;

        Callsign = settings.MyCallsign;
        Name = settings.MyName;
        Signature = settings.MyName;
        ContestName = contest.JarlContestName;
        CategoryCode = contest.JarlCategoryCode;
        QsoCount = qsos.Count;
        // The score starts as the number of QSOs and can be edited as text.
        TotalScore = qsos.Count.ToString(CultureInfo.InvariantCulture);
        SignDate = DateTime.Today;

        BandSummary = string.Join("  ",
            qsos.GroupBy(JarlElog.BandText)
                .OrderBy(g => BandPlan.Bands.ToList().FindIndex(b => b.HamlogFreq == g.Key
                    || (g.Key == "10.1G" && b.Name == "3cm")))
                .Select(g => $"{g.Key}: {g.Count()}"));

        // The preview shows the five earliest QSOs, formatted with the contest's JST time setting.
        PreviewLines = string.Join("\n",
            qsos.OrderBy(q => q.StartUtc).Take(5)
                .Select(q => JarlElog.LogLine(q, contest.JarlTimeJst)));
    }

    public string Callsign { get; set; }
    public string Name { get; set; }
    public string Signature { get; set; }
    public string ContestName { get; set; }
    public string CategoryCode { get; set; }
    public string TotalScore { get; set; }
    public DateTime? SignDate { get; set; }

    public int QsoCount { get; }
    public string BandSummary { get; }
    public string PreviewLines { get; }

    /// <summary>Returns a localized error message, or null when the form is usable.</summary>
    public string? Validate()
    {
        LocalizationManager L = LocalizationManager.Instance;
        if (string.IsNullOrWhiteSpace(ContestName) || string.IsNullOrWhiteSpace(CategoryCode))
            return L["Jarl_NeedContest"];
        if (string.IsNullOrWhiteSpace(Callsign) || string.IsNullOrWhiteSpace(Name))
            return L["Jarl_NeedCallName"];
        // Commas are removed before parsing, so "1,234" is accepted as 1234.
        if (!long.TryParse(TotalScore?.Replace(",", "").Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            return L["Jarl_NeedScore"];
        // The address is read from settings because the form has no field for it.
        if (string.IsNullOrWhiteSpace(_services.Settings.Contest.Address))
            return L["Jarl_NeedAddress"];
        return null;
    }

    /// <summary>Reads the form back out (also remembers the last-used contest values).</summary>
    public JarlElogValues BuildValues()
    {
        ContestSettings contest = _services.Settings.Contest;
        // These assignments change the shared settings, so the values are reused the next time the
        // form opens.
        contest.JarlContestName = (ContestName ?? string.Empty).Trim();
        contest.JarlCategoryCode = (CategoryCode ?? string.Empty).Trim().ToUpperInvariant();

        // A parse failure is ignored and leaves the score at 0, which is why Validate must be
        // called first.
        long.TryParse(TotalScore?.Replace(",", "").Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out long score);

        return new JarlElogValues
        {
            Callsign = (Callsign ?? string.Empty).Trim().ToUpperInvariant(),
            Name = (Name ?? string.Empty).Trim(),
            TotalScore = score,
            SignDate = SignDate ?? DateTime.Today,
            Signature = (Signature ?? string.Empty).Trim(),
            LogType = string.IsNullOrWhiteSpace(LogType) ? "HamlogEx" : LogType.Trim(),
        };
    }
}
