using HamlogEx.App.Mvvm;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面の外部アプリ 1 行。キーを変えるとキーの重複を調べ直す。</summary>
public sealed class ExternalAppRow : ObservableObject
{
    private readonly SettingsViewModel _owner;
    private string _name;
    private string _path;
    private string _gesture;

    public ExternalAppRow(SettingsViewModel owner, ExternalApp app, string gesture)
    {
        _owner = owner;
        _name = app.Name;
        _path = app.Path;
        Arguments = app.Arguments;
        WorkingDirectory = app.WorkingDirectory;
        _gesture = gesture;
    }

    public string Name
    {
        get => _name;
        // IsSeparator depends on Name, so it is raised only when the name actually changes; a row
        // named "-" is a menu separator.
        set { if (SetProperty(ref _name, value ?? string.Empty)) OnPropertyChanged(nameof(IsSeparator)); }
    }

    public string Path { get => _path; set => SetProperty(ref _path, value ?? string.Empty); }

    public string Arguments { get; set; }

    public string WorkingDirectory { get; set; }

    public string Gesture
    {
        get => _gesture;
        // Null becomes empty. Any real change makes the owner recheck duplicate keys across all
        // rows.
        set { if (SetProperty(ref _gesture, value ?? string.Empty)) _owner.OnKeysChanged(); }
    }

    /// <summary>メニューの区切り線の行か。</summary>
    public bool IsSeparator => Name == "-";

    /// <summary>
    /// Every field is trimmed. Arguments and WorkingDirectory have no null guard in their setters,
    /// so they are coalesced here.
    /// </summary>
    public ExternalApp Build() => new()
    {
        Name = Name.Trim(),
        Path = Path.Trim(),
        Arguments = (Arguments ?? string.Empty).Trim(),
        WorkingDirectory = (WorkingDirectory ?? string.Empty).Trim(),
    };
}
