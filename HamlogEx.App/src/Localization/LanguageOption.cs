namespace HamlogEx.App.Localization;

/// <summary>設定画面の表示言語の選択肢。Code は "auto" または言語コード（"ja", "en"）。</summary>
public sealed class LanguageOption
{
    public LanguageOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    /// <summary>
    /// Either "auto" or a table code; Apply treats "auto", empty or blank as the OS display
    /// language.
    /// </summary>
    public string Code { get; }

    /// <summary>その言語自身の文字で書いた名前（"日本語", "English"）。</summary>
    public string DisplayName { get; }
}
