/*
 * Packs a log copy, the settings file and other chosen files into one zip with a manifest, and
 * restores chosen parts of such a zip. Create and CreateRotating build the archive. ReadManifest,
 * OriginalFolders and RiskySettings let a caller look at a backup before calling Restore with
 * RestoreOptions. Each write goes to a ".tmp" sibling first and is then moved over its target:
 * this covers the zip, the log, the settings and every restored file. Entry names are resolved
 * under a root through Within and IsInside, and one that resolves outside it throws
 * InvalidDataException.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;

namespace HamlogEx.Core.Maintenance;

/// <summary>
/// ログ・設定・印刷定義などを 1 つの zip にまとめるバックアップと、その復元。
/// zip には目録 manifest.json、ログ "log/&lt;名前&gt;"、設定 "appdata/settings.json"、設定フォルダの中のファイル
/// "appdata/&lt;相対パス&gt;"、外のファイル "files/&lt;番号&gt;/&lt;名前&gt;" が入る。
/// </summary>
public static partial class BackupService
{
    /// <summary>
    /// Restore finds the log by this prefix and takes the first matching entry; HasLog uses the
    /// same prefix.
    /// </summary>
    internal const string LogFolder = "log/";
    /// <summary>
    /// The settings file has this fixed entry name. Create and Restore both leave it out of their
    /// general file pass so it is handled only once.
    /// </summary>
    internal const string SettingsEntry = AppDataFolder + SettingsStore.FileName;
    private const string AppDataFolder = "appdata/";
    private const string ManifestEntry = "manifest.json";
    /// <summary>
    /// CreateRotating counts and deletes only zips whose names start with this prefix, so other
    /// zips in the same folder are left alone.
    /// </summary>
    private const string RotatingPrefix = "HamlogEx-Auto_";

    /// <summary>
    /// Case-insensitive property names let a manifest or settings file written with different
    /// casing still load. Indenting applies both to manifest.json and to rewritten settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>外部のプログラムを起動する、またはログを書き出す設定 (値が空でなければ危険とみなす)。</summary>
    [GeneratedRegex(@"^(ExternalApps\[\d+\]\.Path|Online\.TqslPath|AlsoSaveTo\[\d+\])$", RegexOptions.IgnoreCase)]
    private static partial Regex RiskyKey();

    /// <summary>バックアップを作る。一時ファイルに書いてから置き換えるので、途中で失敗しても半端な zip は残らない。</summary>
    public static BackupManifest Create(string zipPath, BackupSource source)
    {
        // The temporary zip sits next to the final path, so the last step is a move within one
        // folder.
        var full = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var tmp = full + ".tmp";
        var manifest = new BackupManifest
        {
            CreatedUtc = DateTime.UtcNow,
            AppVersion = source.AppVersion,
            MachineName = Environment.MachineName,
        };
        try
        {
            // The archive must be disposed before the move, because its contents are only complete
            // once it is closed.
            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                if (source.Database is { } db)
                {
                    var name = Path.GetFileName(db.FilePath);
                    // The log is zipped from a BackupTo copy in the temp folder, not from
                    // db.FilePath. The copy is deleted in finally even when zipping fails. The
                    // entry keeps the original file name.
                    var copy = Path.Combine(Path.GetTempPath(), $"hamlogex-backup-{Guid.NewGuid():N}.hxlog");
                    try
                    {
                        db.BackupTo(copy);
                        Add(zip, manifest, copy, LogFolder + name, db.FilePath);
                    }
                    finally
                    {
                        File.Delete(copy);
                    }
                    manifest.LogFileName = name;
                    manifest.OriginalLogPath = db.FilePath;
                    // Count comes from the live database, not from the copy.
                    manifest.QsoCount = db.Qsos.Count();
                }
                var appData = Path.GetFullPath(source.AppDataDirectory);
                var settings = Path.Combine(appData, SettingsStore.FileName);
                // The settings are stored under the fixed entry, and their recorded original path
                // is the settings file itself.
                if (File.Exists(settings)) Add(zip, manifest, settings, SettingsEntry, settings);

                // Gives each outside folder a sequential index. For example, C:\A\x.def,
                // C:\B\y.def and C:\A\z.def become files/0/x.def, files/1/y.def and files/0/z.def,
                // so files with the same name from different folders don't collide.
                var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Paths are made full and de-duplicated case-insensitively. Missing files are
                // skipped, and so is the settings file, which was already added above.
                foreach (var file in source.Files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                             .Where(f => File.Exists(f) && !f.Equals(settings, StringComparison.OrdinalIgnoreCase)))
                {
                    string entry;
                    // A file inside the settings folder keeps its relative path, with forward
                    // slashes, so Restore can put it back under whatever settings folder it is
                    // given.
                    if (IsInside(file, appData))
                        entry = AppDataFolder + Path.GetRelativePath(appData, file).Replace('\\', '/');
                    else
                    {
                        var folder = Path.GetDirectoryName(file)!;
                        if (!folders.TryGetValue(folder, out int index)) folders[folder] = index = folders.Count;
                        entry = $"files/{index}/{Path.GetFileName(file)}";
                    }
                    Add(zip, manifest, file, entry, file);
                }
                // Counts every entry with the print-definition extension, whether it was stored
                // under appdata/ or files/.
                manifest.PrintDefinitionCount = manifest.Files.Count(
                    f => f.Entry.EndsWith(PrintDefinition.FileExtension, StringComparison.OrdinalIgnoreCase));

                // The manifest is written last so that it lists every entry added before it.
                using var stream = zip.CreateEntry(ManifestEntry).Open();
                JsonSerializer.Serialize(stream, manifest, JsonOptions);
            }
            // Replaces any existing zip. The finally block then deletes the temporary file: after
            // a successful move that file is gone, and after a failure the partial zip is removed.
            File.Move(tmp, full, overwrite: true);
        }
        finally
        {
            File.Delete(tmp);
        }
        return manifest;
    }

    /// <summary>
    /// Zips the file and records it in one step, so manifest.Files and the zip's entries stay in
    /// step.
    /// </summary>
    private static void Add(ZipArchive zip, BackupManifest manifest, string file, string entry, string originalPath)
    {
        zip.CreateEntryFromFile(file, entry, CompressionLevel.Optimal);
        manifest.Files.Add(new BackupFileEntry(entry, originalPath));
    }

    /// <summary>自動バックアップ: フォルダに新しい zip を作り、自動バックアップは新しい順に <paramref name="generations"/> 個だけ残す。</summary>
    public static void CreateRotating(string folder, int generations, BackupSource source)
    {
        // A backup without a log is named "settings"; otherwise it takes the log file name without
        // its extension.
        var name = source.Database is null ? "settings" : Path.GetFileNameWithoutExtension(source.Database.FilePath);
        // The local time down to milliseconds gives names like
        // HamlogEx-Auto_yyyyMMdd_HHmmssfff_name.zip, which sort by age. Math.Max(1, generations)
        // always keeps the newest zip: with 0 or a negative count one remains, and with 3 out of
        // five zips the two oldest names are deleted.
        Create(Path.Combine(folder, $"{RotatingPrefix}{DateTime.Now:yyyyMMdd_HHmmssfff}_{name}.zip"), source);
        // 名前の先頭が日時なので、名前の順が作った順になる
        foreach (var old in Directory.GetFiles(folder, RotatingPrefix + "*.zip")
                     .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(Math.Max(1, generations)))
            File.Delete(old);
    }

    /// <summary>目録を読む。zip でない、または目録の無い zip は <see cref="InvalidDataException"/>。</summary>
    public static BackupManifest ReadManifest(string zipPath)
    {
        // Disposes the archive once the manifest has been read; the overload below needs an
        // already open archive.
        using var zip = ZipFile.OpenRead(zipPath);
        return ReadManifest(zip);
    }

    /// <summary>
    /// Throws when the manifest entry is missing or deserializes to null.
    /// </summary>
    private static BackupManifest ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(ManifestEntry)
                    ?? throw new InvalidDataException("This zip file is not a HamlogEx backup (no manifest).");
        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<BackupManifest>(stream, JsonOptions)
                       ?? throw new InvalidDataException("The backup manifest is empty.");
        // A manifest with "Files": null would leave the list null, and HasLog, HasSettings and
        // Restore would then fail on it.
        manifest.Files ??= [];
        return manifest;
    }

    /// <summary>設定フォルダの外から取ったファイルの元のフォルダ (元の場所へ戻すなら書き込む先)。</summary>
    public static IReadOnlyList<string> OriginalFolders(BackupManifest manifest, string appDataDirectory)
        => manifest.Files
            .Where(f => f.Entry.StartsWith("files/", StringComparison.Ordinal))
            .Select(f => Path.GetDirectoryName(f.OriginalPath) ?? string.Empty)
            .Where(d => d.Length > 0 && !IsInside(d, appDataDirectory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// バックアップの設定のうち、戻すと外部のプログラムを起動したり、ログを外へ書いたり、
    /// ネットワーク上の場所を読み書きしたりするもの ("名前 = 値" の形)。設定が無ければ空。
    /// </summary>
    public static IReadOnlyList<string> RiskySettings(string zipPath)
    {
        // Returns an empty list when there is no settings entry, and throws InvalidDataException
        // when the settings JSON can't be parsed. Each item reads like "ExternalApps[0].Path =
        // value".
        using var zip = ZipFile.OpenRead(zipPath);
        if (zip.GetEntry(SettingsEntry) is not { } entry) return [];
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return FindRisky(ParseSettings(reader.ReadToEnd())).Select(v => $"{Key(v)} = {v.GetValue<string>()}").ToList();
    }

    /// <summary>選んだものを復元する。ログと設定は一時ファイルに書いてから置き換える。</summary>
    public static RestoreResult Restore(string zipPath, RestoreOptions options)
    {
        // The manifest is read before anything is written, so a zip that is not a backup throws
        // without changing any file.
        using var zip = ZipFile.OpenRead(zipPath);
        var manifest = ReadManifest(zip);
        var result = new RestoreResult();
        var appData = Path.GetFullPath(options.AppDataDirectory);

        // The log is restored only when a destination is given and an entry with the log prefix
        // exists.
        if (options.LogDestination is { } destination && manifest.Files.FirstOrDefault(
                f => f.Entry.StartsWith(LogFolder, StringComparison.Ordinal)) is { } log)
        {
            var target = Path.GetFullPath(destination);
            Extract(zip, log.Entry, target);
            // 上書きしたログに前のログの WAL が当てられないよう消す
            File.Delete(target + "-wal");
            File.Delete(target + "-shm");
            // Reports the full path of the restored log.
            result.LogPath = target;
            result.RestoredFiles.Add(target);
        }

        // Unless RestoreRiskySettings is set, risky values are taken from the settings file
        // already on disk, or blanked when no such file exists.
        if (options.RestoreSettings && manifest.HasSettings)
        {
            var target = Path.Combine(appData, SettingsStore.FileName);
            var json = ReadText(zip, SettingsEntry);
            if (!options.RestoreRiskySettings)
                json = KeepCurrentRiskySettings(json, File.Exists(target) ? File.ReadAllText(target, Encoding.UTF8) : null);
            // The folder may not exist yet on a new machine. The settings are written as UTF-8
            // without a BOM, through a temporary file.
            Directory.CreateDirectory(appData);
            File.WriteAllText(target + ".tmp", json, new UTF8Encoding(false));
            File.Move(target + ".tmp", target, overwrite: true);
            result.SettingsRestored = true;
            result.RestoredFiles.Add(target);
        }

        // Covers every entry except the log and the settings. Each entry goes to one of three
        // places: under the settings folder, back to its original path, or into the Restored
        // folder.
        if (options.RestoreFiles)
        {
            // Worked out against the resolved settings folder, so folders inside it are never
            // treated as outside folders.
            var originalFolders = OriginalFolders(manifest, appData);
            var settingsFile = Path.Combine(appData, SettingsStore.FileName);
            foreach (var file in manifest.Files.Where(f => !f.Entry.StartsWith(LogFolder, StringComparison.Ordinal)
                                                           && f.Entry != SettingsEntry))
            {
                string target;
                if (file.Entry.StartsWith(AppDataFolder, StringComparison.Ordinal))
                    target = Within(appData, file.Entry[AppDataFolder.Length..]);
                // 元のフォルダーへ戻すのは OriginalFolders が挙げて確かめたフォルダーのものだけ
                else if (options.AllowOriginalFolders && Path.IsPathFullyQualified(file.OriginalPath)
                         && originalFolders.Contains(Path.GetDirectoryName(file.OriginalPath) ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    target = file.OriginalPath;
                else
                {
                    // Only the file name is used. If that path was already written, the file goes
                    // under its entry name instead; for example, files/1/y.def ends up at
                    // Restored/files/1/y.def.
                    target = Within(Path.Combine(appData, "Restored"), Path.GetFileName(file.OriginalPath));
                    // 別のフォルダーの同じ名前のファイルは上書きせず、zip の中の名前の下へ置く
                    if (result.RestoredFiles.Contains(target, StringComparer.OrdinalIgnoreCase))
                        target = Within(Path.Combine(appData, "Restored"), file.Entry);
                    result.Relocated.Add((file.OriginalPath, target));
                }
                // 設定は上で (危険な設定を除いて) 戻したもの。別の綴りの名前で上書きしない
                if (target.Equals(settingsFile, StringComparison.OrdinalIgnoreCase)) continue;
                // Overwrites any existing file at the target.
                Extract(zip, file.Entry, target);
                result.RestoredFiles.Add(target);
            }
        }
        return result;
    }

    /// <summary>UNC パス (\\server\share、//server/share) か、Windows でネットワークドライブ上のパスなら true。</summary>
    public static bool IsNetworkPath(string path)
    {
        // Blank input is not a network path.
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Forward slashes are turned into backslashes, so "//server/share" is checked as
        // "\\server\share".
        var p = path.Trim().Replace('/', '\\');
        // An extended-length UNC prefix is a network path, while other \\?\ and \\.\ device paths
        // are not; they are checked first because they also begin with two backslashes.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal)) return false;
        if (p.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        // Only a drive-letter path on Windows reaches the drive check. For example, "Z:\logs" asks
        // DriveInfo about drive Z, and any other form returns false.
        if (!OperatingSystem.IsWindows() || p.Length < 2 || p[1] != ':' || !char.IsAsciiLetter(p[0])) return false;
        try
        {
            return new DriveInfo(p[..1]).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // A drive that can't be queried is treated as local.
            return false;
        }
    }

    /// <summary>
    /// Turns JsonException into InvalidDataException, so callers handle one exception type for a
    /// broken backup. JSON that parses to null (the literal null) also throws.
    /// </summary>
    private static JsonNode ParseSettings(string json)
    {
        try
        {
            return JsonNode.Parse(json) ?? throw new InvalidDataException("The settings file in the backup is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The settings file in the backup is broken: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// GetPath returns forms like "$.ExternalApps[0].Path". Trimming the leading "$" and "." leaves
    /// "ExternalApps[0].Path", which is the form RiskyKey matches and the form used as the lookup
    /// key for current values.
    /// </summary>
    private static string Key(JsonNode node) => node.GetPath().TrimStart('$', '.');

    /// <summary>
    /// Only non-blank strings count. A value is risky either when its key matches RiskyKey or when
    /// the value itself is a network path, whatever its key.
    /// </summary>
    private static List<JsonValue> FindRisky(JsonNode root)
        => Strings(root).Where(v => v.GetValue<string>().Trim().Length > 0
                                    && (RiskyKey().IsMatch(Key(v)) || IsNetworkPath(v.GetValue<string>()))).ToList();

    /// <summary>
    /// Walks objects and arrays depth-first and yields only string values; numbers, booleans and
    /// nulls are skipped.
    /// </summary>
    private static IEnumerable<JsonValue> Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Strings(p.Value)),
        JsonArray a => a.SelectMany(Strings),
        JsonValue v when v.GetValueKind() == JsonValueKind.String => [v],
        _ => [],
    };

    /// <summary>危険な設定を今の設定の値にする。今の設定に無ければ、配列の要素は除き、ほかは空にする。</summary>
    private static string KeepCurrentRiskySettings(string json, string? currentJson)
    {
        // A broken backup settings file throws here, before any file is written.
        var root = ParseSettings(json);
        // Maps each string's key in the current settings to its value, ignoring case, just as
        // RiskyKey does.
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (currentJson is not null)
        {
            try
            {
                foreach (var v in Strings(JsonNode.Parse(currentJson))) current[Key(v)] = v.GetValue<string>();
            }
            catch (JsonException)
            {
                // 今の設定が壊れていれば、危険な値は空にするだけ
            }
        }
        // 配列の要素を除くと後ろの要素の名前がずれるので、名前は先に決めておく
        foreach (var (value, key) in FindRisky(root).Select(v => (v, Key(v))).ToList())
        {
            // Risky values are looked up by their key in the current settings. For example, if the
            // backup has AlsoSaveTo[0] and AlsoSaveTo[1] but the current settings have only
            // AlsoSaveTo[0]="X", the first takes "X" and the second is removed from the array.
            var parent = value.Parent!;
            if (current.TryGetValue(key, out var keep)) value.ReplaceWith(keep);
            else if (parent is JsonArray array) array.Remove(value);
            else value.ReplaceWith(string.Empty);
        }
        // Serialized with the same indented options that are used for the manifest.
        return root.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Throws InvalidDataException when the entry is missing and reads the text as UTF-8.
    /// </summary>
    private static string ReadText(ZipArchive zip, string entryName)
    {
        var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException("Missing in the backup: " + entryName);
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Throws when the entry is missing. It creates the target folder, extracts to a temporary file
    /// and then moves that over the target, so a failed extraction never leaves the target
    /// half-written.
    /// </summary>
    private static void Extract(ZipArchive zip, string entryName, string target)
    {
        var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException("Missing in the backup: " + entryName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target + ".tmp", overwrite: true);
        File.Move(target + ".tmp", target, overwrite: true);
    }

    /// <summary>zip の中の相対パスを <paramref name="root"/> の下に置く。外へ出る名前 (..\ など) は壊れた zip とみなす。</summary>
    private static string Within(string root, string relative)
    {
        // For example, with root C:\App\Restored and relative "..\..\x", the path resolves to
        // C:\x, which is outside the root, so this throws.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!IsInside(full, root)) throw new InvalidDataException("Invalid entry name in the backup: " + relative);
        return full;
    }

    /// <summary>
    /// A relative path of "..", or one starting with ".." plus a separator, means the path is
    /// outside the folder. Checking for the separator lets a name such as "..data" still count as
    /// inside. A rooted result means the path is on another drive. The folder itself gives "." and
    /// counts as inside.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(folder), Path.GetFullPath(path));
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(relative);
    }
}
