using System.ComponentModel;

namespace HamlogEx.App.Localization;

/// <summary>
/// 表示名を文字列表から引く選択肢（ComboBox 用）。表示名は読むたびに引くので、
/// 表示言語を切り替えると Label の変更を通知して追随する。
/// </summary>
public sealed class LocalizedOption<T> : INotifyPropertyChanged
{
    private readonly string _key;

    public LocalizedOption(T value, string key)
    {
        Value = value;
        _key = key;
        // The subscription is weak; a strong one on the static Instance would keep every option
        // alive for the whole run.
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public T Value { get; }

    public string Label => LocalizationManager.Instance[_key];

    private void OnCultureChanged(object? sender, EventArgs e) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
}
