using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.Core.Maintenance;

namespace HamlogEx.App.ViewModels;

/// <summary>データチェックの検査の種類 1 つ（チェックボックス）。表示名は読むたびに引く。</summary>
public sealed class CheckKindOption : ObservableObject
{
    private bool _isChecked;

    public CheckKindOption(QsoCheckKind kind, bool isChecked)
    {
        Kind = kind;
        _isChecked = isChecked;
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    private void OnCultureChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(Label));

    public QsoCheckKind Kind { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public string Label => LocalizationManager.Instance["Check_" + Kind];
}
