/*
 * File only builds a path inside the folder and creates nothing; callers write the file
 * themselves.
 */
namespace HamlogEx.Tests.Services;

/// <summary>テストごとの一時フォルダ。破棄すると中身ごと消す。</summary>
public sealed class ServicesTempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("hamlogex-services-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { /* 開いたままのファイルは残す */ }
    }
}
