using HamlogEx.App.Mvvm;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面のキーヤーのメッセージ 1 行。Key は "F1"〜"F8"（CW）か "V1"〜"V4"（音声）。</summary>
public sealed class KeyerMessageRow : ObservableObject
{
    private string _label;
    private string _text;

    /// <summary>
    /// Key is fixed for the row's lifetime; only Label and Text are editable.
    /// </summary>
    public KeyerMessageRow(string key, KeyerMessage message)
    {
        Key = key;
        _label = message.Label;
        _text = message.Text;
    }

    public string Key { get; }

    /// <summary>ボタンの表示名。</summary>
    public string Label { get => _label; set => SetProperty(ref _label, value ?? string.Empty); }

    /// <summary>CW なら送信文、音声なら WAV ファイルのパス。</summary>
    public string Text { get => _text; set => SetProperty(ref _text, value ?? string.Empty); }

    /// <summary>
    /// Only the label is trimmed. Text is passed through exactly as entered, whether it is CW text
    /// or a WAV path.
    /// </summary>
    public KeyerMessage Build() => new() { Label = Label.Trim(), Text = Text };
}
