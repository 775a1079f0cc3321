/*
 * Wraps a logged QSO as a selectable row with an optional email address. It exposes whether an
 * email exists, a change-notifying check flag, and the QSO start as date and time text.
 */
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Models;

namespace HamlogEx.App.ViewModels;

public sealed class HqslCandidateRow : ObservableObject
{
    private bool _isChecked;

    public required Qso Qso { get; init; }

    public string Email { get; init; } = string.Empty;

    public bool HasEmail => Email.Length > 0;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public string Date => TimeDisplay.FormatDate(Qso.StartUtc);

    public string Time => TimeDisplay.FormatTime(Qso.StartUtc);
}
