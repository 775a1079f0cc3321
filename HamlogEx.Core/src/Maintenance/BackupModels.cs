/*
 * Carries the data that BackupService passes around. BackupSource says what goes into a backup,
 * and BackupManifest is serialized into the zip as manifest.json and read back before anything is
 * restored. RestoreOptions chooses what is put back and where, and RestoreResult collects the
 * paths that were written. The manifest's Files list is the record of the zip's entries: HasLog
 * and HasSettings are worked out from its entry prefixes, so they are kept out of the JSON.
 */
using System.Text.Json.Serialization;
using HamlogEx.Core.Data;
using HamlogEx.Core.Settings;

namespace HamlogEx.Core.Maintenance;

/// <summary>バックアップに入れるもの。設定 (settings.json) は <see cref="AppDataDirectory"/> にあれば入れる。</summary>
public sealed class BackupSource
{
    /// <summary>ログ。null なら設定とファイルだけのバックアップ。</summary>
    public LogDatabase? Database { get; init; }
    /// <summary>設定フォルダ。この下のファイルは復元先の設定フォルダへ戻す。</summary>
    public string AppDataDirectory { get; init; } = AppPaths.AppDataDirectory;
    /// <summary>ほかに入れるファイル (印刷定義、cty.dat など) のパス。無いファイルは飛ばす。</summary>
    public IReadOnlyList<string> Files { get; init; } = [];
    /// <summary>
    /// Copied into BackupManifest.AppVersion as given; nothing here checks or fills it.
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;
}

/// <summary>バックアップの zip の 1 ファイル: zip の中の名前 ("log/…"、"appdata/…"、"files/…") と元の場所。</summary>
public sealed record BackupFileEntry(string Entry, string OriginalPath);

/// <summary>バックアップの zip に入れる目録 (manifest.json)。</summary>
public sealed class BackupManifest
{
    public DateTime CreatedUtc { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    /// <summary>
    /// Create sets this only when a log is included, so it stays null in a settings-and-files
    /// backup.
    /// </summary>
    public string? LogFileName { get; set; }
    public string OriginalLogPath { get; set; } = string.Empty;
    /// <summary>
    /// Counted from the database's Qsos while the backup is made; it stays zero when there is no
    /// log.
    /// </summary>
    public int QsoCount { get; set; }
    public int PrintDefinitionCount { get; set; }
    public List<BackupFileEntry> Files { get; set; } = [];

    /// <summary>
    /// Not stored in the JSON because it is recomputed from Files, which holds one entry per zipped
    /// file.
    /// </summary>
    [JsonIgnore]
    public bool HasLog => Files.Any(f => f.Entry.StartsWith(BackupService.LogFolder, StringComparison.Ordinal));

    [JsonIgnore]
    public bool HasSettings => Files.Any(f => f.Entry == BackupService.SettingsEntry);
}

/// <summary>何をどこへ復元するか。</summary>
public sealed class RestoreOptions
{
    /// <summary>ログの復元先。null ならログは戻さない。</summary>
    public string? LogDestination { get; init; }
    /// <summary>
    /// Restore acts on this only when the manifest also has the settings entry.
    /// </summary>
    public bool RestoreSettings { get; init; }
    /// <summary>ログと設定以外のファイル (印刷定義など) も戻すか。</summary>
    public bool RestoreFiles { get; init; }
    /// <summary>
    /// Restore turns this into a full path; it is where appdata/ entries go and where the Restored
    /// folder is made.
    /// </summary>
    public string AppDataDirectory { get; init; } = AppPaths.AppDataDirectory;
    /// <summary>設定フォルダの外にあったファイルを元のフォルダへ戻してよいか。false なら設定フォルダの Restored へ置く。</summary>
    public bool AllowOriginalFolders { get; init; }
    /// <summary>危険な設定 (<see cref="BackupService.RiskySettings"/>) もそのまま戻すか。false なら今の値を残す。</summary>
    public bool RestoreRiskySettings { get; init; }
}

/// <summary>復元の結果。</summary>
public sealed class RestoreResult
{
    /// <summary>
    /// Full paths in the order they were written. Restore also searches this list to avoid two
    /// relocated files landing on the same name.
    /// </summary>
    public List<string> RestoredFiles { get; } = [];
    /// <summary>元のフォルダの代わりに置いたファイル (元の場所, 置いた場所)。</summary>
    public List<(string Original, string RestoredTo)> Relocated { get; } = [];
    public bool SettingsRestored { get; set; }
    /// <summary>復元したログのパス。ログを戻さなければ null。</summary>
    public string? LogPath { get; set; }
}
