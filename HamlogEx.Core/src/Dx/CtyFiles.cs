/*
 * Finds, loads and downloads the callsign-prefix database file. Candidates yields paths in
 * priority order, and TryLoad walks them lazily, returning the first file that exists, parses and
 * holds at least one entity. DownloadAsync fetches the file, checks it by parsing, and only then
 * writes it to disk.
 */
namespace HamlogEx.Core.Dx;

public static class CtyFiles
{
    public const string DownloadUrl = "https://www.country-files.com/cty/cty.dat";

    /// <summary>
    /// Standard file locations: configured path, the user data folder,
    /// the application folder and the classic HAMLOG default folders.
    /// </summary>
    public static IEnumerable<string> Candidates(string? configured, string appDataDirectory)
    {
        // A configured path is tried before every default location; a null or blank setting is
        // skipped rather than combined into a path.
        if (!string.IsNullOrWhiteSpace(configured)) yield return configured;
        yield return Path.Combine(appDataDirectory, "cty.dat");
        yield return Path.Combine(appDataDirectory, "cty.csv");
        yield return Path.Combine(AppContext.BaseDirectory, "cty.dat");
        foreach (var root in new[] { @"C:\Hamlog", @"C:\HAMLOG", @"C:\Program Files (x86)\Hamlog", @"C:\Program Files\Hamlog" })
            yield return Path.Combine(root, "cty.dat");
    }

    public static CtyDatabase? TryLoad(string? configured, string appDataDirectory, out string? loadedFrom)
    {
        foreach (var path in Candidates(configured, appDataDirectory))
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are swallowed, moving on to the
                // next candidate; any other exception escapes to the caller.
                if (!File.Exists(path)) continue;
                var db = CtyDatabase.Load(path);
                // A file that parses to zero entities is passed over, so a later candidate can
                // still be used.
                if (db.Entities.Count == 0) continue;
                loadedFrom = path;
                return db;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The out value must be set on every path, and it is null whenever no candidate produced a
        // database.
        loadedFrom = null;
        return null;
    }

    /// <summary>Downloads cty.dat into <paramref name="destinationPath"/>; returns the path.</summary>
    public static async Task<string> DownloadAsync(string destinationPath, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HamlogEx/0.2");
        var bytes = await http.GetByteArrayAsync(DownloadUrl, ct).ConfigureAwait(false);
        var text = System.Text.Encoding.Latin1.GetString(bytes); // decoded as Latin-1, like Load
        // Parsing happens before anything is written, so a download with fewer than 100 entities
        // never replaces an existing file.
        if (CtyDatabase.ParseDat(text).Entities.Count < 100) // sanity check
            throw new InvalidDataException("Downloaded file is not a valid cty.dat.");
        // GetFullPath turns a bare name such as "cty.dat" into a full path, so GetDirectoryName
        // yields the current directory rather than an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        // The raw downloaded bytes are saved, not the decoded text.
        await File.WriteAllBytesAsync(destinationPath, bytes, ct).ConfigureAwait(false);
        return destinationPath;
    }

    /// <summary>
    /// The invariant culture fixes the group separator, so 12345.6 becomes "12,346 km".
    /// </summary>
    public static string FormatDistance(double km) => km.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " km";
}
