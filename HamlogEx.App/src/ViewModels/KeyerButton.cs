namespace HamlogEx.App.ViewModels;

/// <summary>Display model for one F-key / V-key button.</summary>
public sealed class KeyerButton
{
    public required int Index { get; init; }          // 0-based message number
    public required bool IsVoice { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Index is 0-based but the key is 1-based: Index 0 gives "F1", or "V1" for voice.
    /// </summary>
    public string Key => IsVoice ? "V" + (Index + 1) : "F" + (Index + 1);
    public required string ToolTip { get; init; }
}
