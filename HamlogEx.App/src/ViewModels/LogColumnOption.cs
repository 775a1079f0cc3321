using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面のログ一覧の列 1 つ（表示・非表示）。コールサインの列は隠せない。</summary>
public sealed class LogColumnOption : ObservableObject
{
    private bool _isVisible;

    public LogColumnOption(LogColumnInfo info, bool isVisible)
    {
        Info = info;
        _isVisible = isVisible;
    }

    public LogColumnInfo Info { get; }

    /// <summary>
    /// The label is looked up on every read, so it follows the current language.
    /// </summary>
    public string Label => LocalizationManager.Instance[Info.HeaderKey];

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// The "Call" column can never be hidden.
    /// </summary>
    public bool CanHide => Info.Key != "Call";
}
