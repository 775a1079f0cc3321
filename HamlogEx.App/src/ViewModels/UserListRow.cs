/*
 * Edits one user list entry in the settings screen. The name, path and enabled flag are copied
 * from a definition and edited with change notification. Build turns them back into a new
 * definition with the name and path trimmed. Test loads the list to show its entry count or the
 * error message.
 */
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.Core.Lists;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面のローカルリスト 1 行。Test で読み込んで件数かエラーを Status に出す。</summary>
public sealed class UserListRow : ObservableObject
{
    private string _name;
    private string _path;
    private bool _enabled;
    private string _status = string.Empty;

    public UserListRow(UserListDefinition definition)
    {
        _name = definition.Name;
        _path = definition.Path;
        _enabled = definition.Enabled;
    }

    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }

    public string Path { get => _path; set => SetProperty(ref _path, value ?? string.Empty); }

    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    /// <summary>ファイルを読んでみて、件数か読めなかった理由を表示する。</summary>
    public void Test()
    {
        try
        {
            // The path is trimmed before loading, matching what Build stores.
            Status = LocalizationManager.Instance.Format("UserList_Loaded", UserList.Load(Name, Path.Trim()).Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these exception kinds are shown as status; any other exception propagates to
            // the caller.
            Status = ex.Message;
        }
    }

    public UserListDefinition Build() => new() { Name = Name.Trim(), Path = Path.Trim(), Enabled = Enabled };
}
