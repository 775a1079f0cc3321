/*
 * Resolves the per-user app-data and documents folders. When the data-directory environment
 * variable holds a usable path, both folders sit under that root. Otherwise they use the user's
 * roaming application-data and documents folders.
 */
namespace HamlogEx.Core.Settings;

public static class AppPaths
{
    public const string DataDirectoryVariable = "HAMLOGEX_DATA_DIR";

    private static string? Override
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            // A blank value, or one that GetFullPath rejects, yields null, so a bad override
            // silently falls back to the default folders.
            if (string.IsNullOrWhiteSpace(value)) return null;
            try { return Path.GetFullPath(value.Trim()); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        }
    }

    public static string AppDataDirectory => Override is { } root
        ? Path.Combine(root, "AppData")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HamlogEx");

    public static string DocumentsDirectory => Override is { } root
        ? Path.Combine(root, "Documents", "HamlogEx")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "HamlogEx");
}
