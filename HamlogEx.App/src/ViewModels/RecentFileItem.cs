/*
 * Holds one recent-file path for a menu, with its file name for display and a command supplied by
 * the caller.
 */
using System.Windows.Input;

namespace HamlogEx.App.ViewModels;

/// <summary>「最近使ったファイル」メニューの 1 項目。コマンドの引数はファイルのパス。</summary>
public sealed class RecentFileItem
{
    public RecentFileItem(string path, ICommand openCommand)
    {
        Path = path;
        OpenCommand = openCommand;
    }

    public string Path { get; }

    public string FileName => System.IO.Path.GetFileName(Path);

    public ICommand OpenCommand { get; }
}
