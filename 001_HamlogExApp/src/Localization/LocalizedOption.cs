using System.ComponentModel;

namespace HamlogEx.App.Localization;

/// <summary>
/// 表示名を文字列表から引く選択肢（ComboBox 用）。表示名は読むたびに引くので、
/// 表示言語を切り替えると Label の変更を通知して追随する。
/// </summary>
public sealed class LocalizedOption<T> : INotifyPropertyChanged
{
    public LocalizedOption(T value, string key)
    {
        Value = value;
        Key = key;
        LocalizationManager.SubscribeCultureChangedWeak(OnCultureChanged);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public T Value { get; }

    /// <summary>表示名の文字列表キー。</summary>
    public string Key { get; }

    public string Label => LocalizationManager.Instance[Key];

    private void OnCultureChanged(object? sender, EventArgs e) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));

    /// <summary>DisplayMemberPath のない ComboBox にも表示名を出す。</summary>
    public override string ToString() => Label;
}
