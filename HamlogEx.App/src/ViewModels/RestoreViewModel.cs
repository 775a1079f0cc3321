/*
 * Holds the user's choices for restoring a backup zip: whether to restore the log, the settings
 * and the other files, and where the log goes. The checkboxes default to what the manifest
 * contains, and the log destination defaults to the original path when its folder still exists.
 * Each setter calls Notify to refresh the overwrite warnings and CanRestore. Confirm shows those
 * warnings before proceeding, and BuildOptions turns the choices into RestoreOptions.
 */
using System.IO;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

public sealed class RestoreViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly string? _currentLogPath;
    private bool _restoreLog;
    private bool _restoreSettings;
    private bool _restoreFiles;
    private string _logDestination;
    public RestoreViewModel(AppServices services, string zipPath, BackupManifest manifest, string? currentLogPath)
    {
        _services = services;
        _currentLogPath = currentLogPath;
        ZipPath = zipPath;
        Manifest = manifest;
        _restoreLog = manifest.HasLog;
        _restoreSettings = manifest.HasSettings;
        // Other files are entries outside log/ and other than the settings file, so this box
        // starts ticked only when the backup holds such extras.
        _restoreFiles = manifest.Files.Any(f => !f.Entry.StartsWith("log/", StringComparison.Ordinal) &&
                                                f.Entry != "appdata/settings.json");
        string fileName = manifest.LogFileName ?? "MyLog.hxlog";
        string original = manifest.OriginalLogPath;
        // Falls back to the default log folder with the backup's log file name, or "MyLog.hxlog"
        // when the manifest has none.
        _logDestination = !string.IsNullOrWhiteSpace(original) &&
                          Directory.Exists(Path.GetDirectoryName(original))
                              ? original
                              : Path.Combine(Path.GetDirectoryName(AppServices.DefaultLogPath)!, fileName);
        BrowseLogDestinationCommand = new RelayCommand(BrowseLogDestination);
    }

    public string ZipPath { get; }
    public BackupManifest Manifest { get; }
    /// <summary>
    /// Invariant culture keeps the date format fixed whatever the UI language is.
    /// </summary>
    public string CreatedText => Manifest.CreatedUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss",
        System.Globalization.CultureInfo.InvariantCulture);
    public string SummaryText => LocalizationManager.Instance.Format("Restore_Summary", CreatedText,
        Manifest.AppVersion, Manifest.MachineName, Manifest.LogFileName ?? "-",
        Manifest.QsoCount, Manifest.PrintDefinitionCount, Manifest.Files.Count);
    public bool HasLog => Manifest.HasLog;
    public bool HasSettings => Manifest.HasSettings;

    public bool RestoreLog { get => _restoreLog; set { if (SetProperty(ref _restoreLog, value)) Notify(); } }
    public bool RestoreSettings { get => _restoreSettings; set { if (SetProperty(ref _restoreSettings, value)) Notify(); } }
    public bool RestoreFiles { get => _restoreFiles; set { if (SetProperty(ref _restoreFiles, value)) Notify(); } }
    public string LogDestination { get => _logDestination; set { if (SetProperty(ref _logDestination, value ?? string.Empty)) Notify(); } }
    /// <summary>
    /// Compares full paths without regard to case, so different spellings of the open log's path
    /// still count as overwriting it.
    /// </summary>
    public bool OverwritesCurrentLog => RestoreLog && _currentLogPath is not null &&
                                        SamePath(LogDestination, _currentLogPath);
    public bool OverwritesExistingLog => RestoreLog && !string.IsNullOrWhiteSpace(LogDestination) &&
                                         File.Exists(LogDestination);
    public string WarningText
    {
        get
        {
            var l = LocalizationManager.Instance;
            var warnings = new List<string>();
            // The current-log warning replaces the generic existing-file warning, since the open
            // log file also exists on disk.
            if (OverwritesCurrentLog) warnings.Add(l["Restore_WarnCurrentLog"]);
            else if (OverwritesExistingLog) warnings.Add(l["Restore_WarnExistingLog"]);
            if (RestoreSettings) warnings.Add(l["Restore_WarnSettings"]);
            return string.Join(Environment.NewLine, warnings);
        }
    }
    /// <summary>
    /// A log restore counts only with a non-blank destination; settings or files alone are enough
    /// to enable restoring.
    /// </summary>
    public bool CanRestore => (RestoreLog && !string.IsNullOrWhiteSpace(LogDestination)) ||
                              RestoreSettings || RestoreFiles;
    public RelayCommand BrowseLogDestinationCommand { get; }

    private void BrowseLogDestination()
    {
        var l = LocalizationManager.Instance;
        var result = _services.Dialogs.SaveFile(l["Restore_LogDestination"], l["Filter_LogFile"], LogDestination);
        // A cancelled dialog returns null and leaves the destination unchanged.
        if (result is not null) LogDestination = result;
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(OverwritesCurrentLog));
        OnPropertyChanged(nameof(OverwritesExistingLog));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(CanRestore));
        CommandManagerHub.Invalidate();
    }

    public bool Confirm()
    {
        if (!CanRestore) return false;
        return _services.Dialogs.Confirm(
            LocalizationManager.Instance["Restore_Confirm"] +
            (WarningText.Length > 0 ? Environment.NewLine + Environment.NewLine + WarningText : string.Empty));
    }

    /// <summary>
    /// The log destination is passed only when the log is chosen, present in the backup and
    /// non-blank, and it is made absolute. Settings also require the backup to contain them, while
    /// files are passed as ticked. Both flags default to false.
    /// </summary>
    public RestoreOptions BuildOptions(bool allowOriginalFolders = false, bool restoreRiskySettings = false) => new()
    {
        LogDestination = RestoreLog && HasLog && !string.IsNullOrWhiteSpace(LogDestination)
            ? Path.GetFullPath(LogDestination) : null,
        RestoreSettings = RestoreSettings && HasSettings,
        RestoreFiles = RestoreFiles,
        AppDataDirectory = SettingsStore.AppDataDirectory,
        AllowOriginalFolders = allowOriginalFolders,
        RestoreRiskySettings = restoreRiskySettings
    };

    private static bool SamePath(string a, string b)
    {
        // Paths that cannot be resolved count as different, so the current-log warning is skipped
        // instead of throwing.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
