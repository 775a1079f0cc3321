/*
 * Wraps one award definition for display, and raises a change of Label when the culture changes.
 */
using System;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Awards;
using HamlogEx.Core.Data;

namespace HamlogEx.App.ViewModels;

/// <summary>One award choice; its label is resolved at read time.</summary>
public sealed class AwardOption : ObservableObject
{
    public AwardOption(IAwardDefinition award)
    {
        Award = award;
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    private void OnCultureChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(Label));

    public IAwardDefinition Award { get; }

    /// <summary>
    /// Read anew each time, so the change notice is enough for bound text to show the new language.
    /// </summary>
    public string Label => LocalizationManager.Instance[Award.NameKey];
}
