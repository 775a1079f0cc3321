using HamlogEx.App.Mvvm;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面のキー割り当て 1 行。キーを変えるとキーの重複を調べ直す。</summary>
public sealed class KeyAssignmentRow : ObservableObject
{
    private readonly SettingsViewModel _owner;
    private string _gesture;

    /// <summary>
    /// The gesture is stored directly, so building the rows does not trigger duplicate checks.
    /// </summary>
    public KeyAssignmentRow(SettingsViewModel owner, string id, string label, string defaultGesture, string gesture)
    {
        _owner = owner;
        Id = id;
        Label = label;
        DefaultGesture = defaultGesture;
        _gesture = gesture;
    }

    /// <summary>コマンド ID。</summary>
    public string Id { get; }

    public string Label { get; }

    public string DefaultGesture { get; }

    public string Gesture
    {
        get => _gesture;
        // Null becomes empty. Any real change makes the owner recheck duplicate keys across all
        // rows.
        set { if (SetProperty(ref _gesture, value ?? string.Empty)) _owner.OnKeysChanged(); }
    }
}
