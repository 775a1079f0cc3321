using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HamlogEx.Core.Data;
using HamlogEx.Core.Maintenance;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.Services;

/// <summary>
/// Upload/download QSOs with the online confirmation services.
/// </summary>
public sealed class OnlineQslService
{
    /// <summary>
    /// Service-side failures come back as localized message text. Missing configuration, such as no
    /// tqsl or no LoTW login, throws InvalidOperationException.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly HttpClient? _http;

    // Download progress marks live in the Meta table of the log database.
    // Legacy values from OnlineSettings are migrated the first time a key is missing.
    private const string EqslMarkKey = "eqsl_last_download_utc";
    private const string LotwMarkKey = "lotw_last_qsl";

    /// <param name="http">各サービスとの通信に使う HttpClient（既定は各クライアントの共有のもの）。</param>
    public OnlineQslService(AppSettings settings, HttpClient? http = null)
    {
        _settings = settings;
        _http = http;
    }

    private OnlineSettings O => _settings.Online;

    private static Localization.LocalizationManager L => Localization.LocalizationManager.Instance;

    /// <summary>
    /// LoTW counts as configured with either a login, used for downloads, or a station location,
    /// used for tqsl uploads. The other services need every credential. Auto-upload checks this for
    /// Club Log and QRZ.
    /// </summary>
    public bool IsConfigured(OnlineService s) => s switch
    {
        OnlineService.Eqsl => O.EqslUser.Length > 0 && O.EqslPasswordProtected.Length > 0,
        OnlineService.Lotw => O.LotwLogin.Length > 0 || O.TqslStationLocation.Length > 0,
        OnlineService.Clublog => O.ClublogEmail.Length > 0 && O.ClublogPasswordProtected.Length > 0 && O.ClublogApiKeyProtected.Length > 0,
        OnlineService.Qrz => O.QrzLogbookKeyProtected.Length > 0,
        _ => false,
    };

    /// <summary>
    /// Locate tqsl.exe: the configured path first, then the registry and the
    /// common install locations. Returns null when not found.
    /// </summary>
    public string? FindTqsl()
    {
        // A configured path on a network share, or one not ending in .exe, is passed over, and the
        // search continues with the registry.
        if (!string.IsNullOrWhiteSpace(O.TqslPath) && !BackupService.IsNetworkPath(O.TqslPath)
            && O.TqslPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(O.TqslPath))
        {
            return O.TqslPath;
        }
        // Registry lookup is only attempted on Windows.
        if (OperatingSystem.IsWindows())
        {
            // Probe both registry views.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                    using var key = hklm.OpenSubKey(@"Software\TrustedQSL");
                    if (key?.GetValue("InstallPath") is string installPath)
                    {
                        var candidate = Path.Combine(installPath, "tqsl.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // Registry inaccessible; fall back to the well-known paths below.
                }
            }
        }
        // The x86 folder is tried before the native one. An empty root means the folder is
        // unavailable on this system.
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var root = Environment.GetFolderPath(pf);
            if (root.Length == 0) continue;
            var candidate = Path.Combine(root, "TrustedQSL", "tqsl.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Upload unsent QSOs and clear their markers once accepted.
    /// </summary>
    public async Task<string> UploadAsync(LogDatabase db, OnlineService service,
        DateTime? fromUtc, IProgress<string>? progress, CancellationToken ct)
    {
        // An empty result returns a message without contacting the service.
        var qsos = db.Qsos.FindUnsent(service, fromUtc);
        if (qsos.Count == 0) return L.Format("Online_NothingToUpload", NameOf(service));
        progress?.Report(L.Format("Online_Uploading", NameOf(service), qsos.Count));
        // The mark callback clears markers per batch, so a failure midway leaves earlier batches
        // marked as sent.
        if (service == OnlineService.Eqsl)
        {
            // Duplicates and rejections come back per record instead of as an HTTP error.
            var client = new EqslClient(_http);
            var user = _settings.Online.EqslUser;
            var password = Secrets.Unprotect(_settings.Online.EqslPasswordProtected);
            var summary = await EqslClient.UploadInBatchesAsync(qsos,
                (list, token) => client.UploadAsync(user, password, list,
                    _settings.Online.EqslQthNickname, token),
                list => db.Qsos.MarkOnline(list.Select(q => q.Id), service, false),
                progress: new Progress<int>(n => progress?.Report($"{NameOf(service)}: {n}/{qsos.Count}")),
                ct: ct);
            // A fatal error with nothing sent reports only the failure. After a partial send, the
            // count is reported and the failure is appended below.
            var message = summary.Fatal is { } fatal && summary.Sent == 0
                ? L.Format("Online_Failed", NameOf(OnlineService.Eqsl), fatal)
                : L.Format("Online_Uploaded", NameOf(OnlineService.Eqsl), summary.Sent);
            if (summary.Fatal is not null && summary.Sent > 0)
                message += "\n" + L.Format("Online_Failed", NameOf(OnlineService.Eqsl), summary.Fatal);
            if (summary.Duplicates > 0)
                message += "\n" + L.Format("Online_EqslDuplicates", summary.Duplicates);
            if (summary.Rejected.Count > 0)
                message += "\n" + L.Format("Online_EqslRejected", summary.Rejected.Count) +
                           "\n" + string.Join("\n", summary.Rejected.Take(10));
            // Repeated warnings are collapsed, and at most 10 are shown.
            var warnings = summary.Warnings.Distinct().Take(10).ToList();
            if (warnings.Count > 0)
                message += "\n" + string.Join("\n", warnings);
            return message;
        }
        if (service == OnlineService.Lotw)
        {
            // Both checks run before the temp file is written, so a configuration error leaves
            // nothing on disk.
            var tqsl = FindTqsl() ?? throw new InvalidOperationException(L["Online_TqslNotFound"]);
            if (string.IsNullOrWhiteSpace(_settings.Online.TqslStationLocation))
                throw new InvalidOperationException(L["Online_NoStationLocation"]);
            // tqsl reads one file per run; a temp .adi keeps the user's log file
            // untouched.
            var adiPath = Path.Combine(Path.GetTempPath(),
                $"hamlogex-lotw-{DateTime.UtcNow:yyyyMMddHHmmss}.adi");
            // Written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(adiPath, OnlineQsl.BuildAdif(qsos), new UTF8Encoding(false), ct);
            try
            {
                var (exitCode, output) = await TqslUploader.UploadAsync(tqsl,
                    _settings.Online.TqslStationLocation, adiPath,
                    Secrets.Unprotect(_settings.Online.TqslPasswordProtected), ct);
                if (!TqslUploader.IsSuccess(exitCode))
                    return L.Format("Online_Failed", NameOf(service), $"TQSL ({exitCode}) {output}");
                // Markers are cleared for the whole set, and only after tqsl reports success.
                db.Qsos.MarkOnline(qsos.Select(q => q.Id), service, false);
                // Exit codes 8 and 9 pass IsSuccess but add the skipped note to the message.
                var duplicates = exitCode is 8 or 9;
                return L.Format("Online_Uploaded", NameOf(service), qsos.Count)
                    + (duplicates ? "\n" + L["Online_TqslSkipped"] : string.Empty)
                    + (output.Length > 0 ? "\n" + output : string.Empty);
            }
            finally
            {
                // Runs on success, failure and cancellation alike. A failed delete is ignored and
                // does not hide the upload result.
                try { File.Delete(adiPath); } catch (IOException) { /* best effort */ }
            }
        }
        // Without batch mode, Club Log falls through to the per-QSO loop below, which also serves
        // QRZ.
        if (service == OnlineService.Clublog && O.ClublogBatchUpload)
        {
            // Batch upload, grouped by the callsign each QSO is logged under.
            var client = new ClubLogClient(_http);
            int sent = 0;
            // At most 2000 QSOs per request per callsign; for example, 4500 QSOs under one call go
            // as 2000, 2000 and 500.
            foreach (var group in qsos.GroupBy(ClublogCallsignOf, StringComparer.OrdinalIgnoreCase))
            foreach (var chunk in group.Chunk(2000))
            {
                ct.ThrowIfCancellationRequested();
                var result = await client.UploadBatchAsync(
                    O.ClublogEmail,
                    Secrets.Unprotect(O.ClublogPasswordProtected),
                    group.Key,
                    Secrets.Unprotect(O.ClublogApiKeyProtected),
                    chunk, ct);
                // Chunks already accepted stay marked, and their count is still reported.
                if (!result.Success)
                {
                    var msg = L.Format("Online_Failed", NameOf(service),
                        string.Join("\n", result.Messages));
                    return sent > 0
                        ? L.Format("Online_Uploaded", NameOf(service), sent) + "\n" + msg
                        : msg;
                }
                db.Qsos.MarkOnline(chunk.Select(q => q.Id), service, false);
                sent += chunk.Length;
                progress?.Report($"{NameOf(service)}: {sent}/{qsos.Count}");
            }
            // The queued note is appended because the batch upload is reported as queued by Club
            // Log.
            return L.Format("Online_Uploaded", NameOf(service), sent) + "\n" + L["Online_ClublogQueued"];
        }
        int count = 0;
        var errors = new List<string>();
        // A bad API key / auth failure fails every record; stop after a few
        // consecutive fatal errors instead of looping over the whole log.
        int consecutiveErrors = 0;
        int attempted = 0;
        int? stoppedAt = null;
        foreach (var q in qsos)
        {
            ct.ThrowIfCancellationRequested();
            attempted++;
            var result = await UploadOneAsync(service, q, ct);
            if (result.Success || IsDuplicate(result))
            {
                db.Qsos.MarkOnline(new[] { q.Id }, service, false);
                count++;
                consecutiveErrors = 0;
            }
            else
            {
                // Every error is kept, but only the first 10 are listed in the report.
                errors.Add($"{q.Callsign} {q.StartUtc:yyyy-MM-dd HH:mm}: {string.Join(" ", result.Messages)}");
                // A fatal error, or any error before the first success, adds one. A non-fatal
                // error after a success resets to 0. For example, a bad key failing the first
                // three of 100 QSOs stops the run with 97 not attempted.
                consecutiveErrors = IsFatal(result) || count == 0 ? consecutiveErrors + 1 : 0;
                if (consecutiveErrors >= 3) { stoppedAt = attempted; break; }
            }
            progress?.Report($"{NameOf(service)}: {count}/{qsos.Count}");
        }
        var report = L.Format("Online_Uploaded", NameOf(service), count);
        // qsos.Count - stopped is the number of QSOs never attempted.
        if (stoppedAt is { } stopped) report += "\n" + L.Format("Online_Stopped", qsos.Count - stopped);
        if (errors.Count > 0)
            report += "\n" + L.Format("Online_Errors", errors.Count) + "\n" +
                       string.Join("\n", errors.Take(10));
        return report;
    }

    /// <summary>
    /// Single-QSO upload to Club Log or QRZ Logbook.
    /// </summary>
    public Task<OnlineResult> UploadOneAsync(OnlineService service, Qso q, CancellationToken ct = default)
    {
        // Only Club Log and QRZ upload one QSO at a time; any other service throws.
        return service switch
        {
            OnlineService.Clublog => new ClubLogClient(_http).UploadAsync(
                O.ClublogEmail,
                Secrets.Unprotect(O.ClublogPasswordProtected),
                ClublogCallsignOf(q),
                Secrets.Unprotect(O.ClublogApiKeyProtected),
                q, ct),
            OnlineService.Qrz => new QrzLogbookClient(_http).InsertAsync(
                Secrets.Unprotect(O.QrzLogbookKeyProtected), q, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(service)),
        };
    }

    /// <summary>
    /// The callsign a QSO is uploaded under on Club Log: the configured Club Log
    /// callsign wins, then the QSO's station callsign, then the operator's own call.
    /// </summary>
    private string ClublogCallsignOf(Qso q)
    {
        if (!string.IsNullOrWhiteSpace(O.ClublogCallsign)) return O.ClublogCallsign;
        if (!string.IsNullOrWhiteSpace(q.StationCallsign)) return q.StationCallsign;
        return _settings.MyCallsign;
    }

    /// <summary>True when retrying the rest of the batch is futile (auth /
    /// config problems that affect every record).</summary>
    public static bool IsFatal(OnlineResult r) =>
        r.Messages.Any(m => m.StartsWith("HTTP 401", StringComparison.Ordinal) ||
                            m.StartsWith("HTTP 403", StringComparison.Ordinal) ||
                            m.StartsWith("HTTP 5", StringComparison.Ordinal) ||
                            m.Contains("AUTH", StringComparison.OrdinalIgnoreCase) ||
                            m.Contains("api key", StringComparison.OrdinalIgnoreCase) ||
                            m.Contains("invalid key", StringComparison.OrdinalIgnoreCase) ||
                            m.Contains("password", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "Duplicate" style rejections count as success (the QSO is already
    /// there, so clear the flag).
    /// </summary>
    public static bool IsDuplicate(OnlineResult r) =>
        r.Messages.Any(m => m.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                            m.Contains("Dupe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Display names for messages. An unknown enum value falls back to its own name.
    /// </summary>
    public static string NameOf(OnlineService s) => s switch
    {
        OnlineService.Eqsl => "eQSL.cc",
        OnlineService.Lotw => "LoTW",
        OnlineService.Clublog => "Club Log",
        OnlineService.Qrz => "QRZ.com",
        _ => s.ToString(),
    };

    /// <summary>
    /// Call from the UI thread right after a QSO is saved to push it to Club Log
    /// and/or QRZ Logbook when auto-upload is enabled.
    /// Returns null when auto-upload is off or no error occurred.
    /// </summary>
    public async Task<string?> AutoUploadAsync(LogDatabase db, Qso q)
    {
        // Does nothing when auto-upload is off. Services that are not configured are skipped
        // without an error.
        if (!O.AutoUpload) return null;
        var errors = new List<string>();
        foreach (var s in new[] { OnlineService.Clublog, OnlineService.Qrz })
        {
            if (!IsConfigured(s)) continue;
            try
            {
                var result = await UploadOneAsync(s, q);
                if (result.Success || IsDuplicate(result))
                {
                    db.Qsos.MarkOnline(new[] { q.Id }, s, false);
                    // The in-memory QSO is updated too, so the caller's copy matches the database
                    // without a reload.
                    if (s == OnlineService.Clublog) q.ClublogSent = true; else q.QrzSent = true;
                }
                else
                {
                    errors.Add(NameOf(s) + ": " + string.Join(" ", result.Messages));
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                       or IOException or System.Data.Common.DbException
                                       or ObjectDisposedException or InvalidOperationException)
            {
                // UI thread: an unhandled exception here would crash the app on a
                // dropped connection. The QSO stays flagged, so the next upload
                // run picks it up again.
                errors.Add(NameOf(s) + ": " + e.Message);
            }
        }
        return errors.Count > 0 ? string.Join("\n", errors) : null;
    }

    /// <summary>
    /// Returns the current watermark, migrating the legacy OnlineSettings value
    /// into the DB the first time the key is missing.
    /// </summary>
    private static string? GetMark(LogDatabase db, string key, string? legacy, Action clearLegacy)
    {
        // A value in the database wins. A legacy value is copied in once and then cleared from
        // settings. A blank legacy value gives null, meaning no starting point.
        var current = db.GetMeta(key);
        if (!string.IsNullOrEmpty(current)) return current;
        if (string.IsNullOrWhiteSpace(legacy)) return null;
        db.SetMeta(key, legacy);
        clearLegacy();
        return legacy;
    }

    /// <summary>Download confirmations and mark matching QSOs.</summary>
    public async Task<string> DownloadAsync(LogDatabase db, OnlineService service,
        IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report(L.Format("Online_Downloading", NameOf(service)));
        List<OnlineConfirmation> confirmations;
        Action? commitMark = null;
        if (service == OnlineService.Eqsl)
        {
            // Captured before the request, so confirmations arriving during the download fall
            // inside the next window. For example, a run started at 12:00 on day 10 stores 12:00
            // on day 9.
            var started = DateTime.UtcNow;
            // The legacy value is converted to the same round-trip "O" form the mark is stored in.
            var mark = GetMark(db, EqslMarkKey, O.EqslLastDownloadUtc?.ToString("O", System.Globalization.CultureInfo.InvariantCulture), () => O.EqslLastDownloadUtc = null);
            // A missing or unparsable mark gives null, and the inbox is fetched without a start
            // time.
            DateTime? since = DateTime.TryParse(
                mark, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var w)
                ? w : null;
            var (result, downloaded) = await new EqslClient(_http).DownloadInboxAsync(
                _settings.Online.EqslUser, Secrets.Unprotect(_settings.Online.EqslPasswordProtected),
                since, _settings.Online.EqslQthNickname, ct);
            if (!result.Success)
                return L.Format("Online_Failed", NameOf(service), string.Join("\n", result.Messages));
            confirmations = downloaded;
            // Commit the mark only after a successful pass, one day before the
            // request start so that the next run overlaps this one.
            commitMark = () => db.SetMeta(EqslMarkKey, started.AddDays(-1).ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (service == OnlineService.Lotw)
        {
            if (string.IsNullOrWhiteSpace(_settings.Online.LotwLogin))
                throw new InvalidOperationException(L["Online_NoLotwLogin"]);
            // With no mark, an empty string is passed.
            var since = GetMark(db, LotwMarkKey, _settings.Online.LotwLastQsl, () => _settings.Online.LotwLastQsl = string.Empty) ?? string.Empty;
            var (result, downloaded, last) = await new LotwClient(_http).DownloadConfirmationsAsync(
                _settings.Online.LotwLogin, Secrets.Unprotect(_settings.Online.LotwPasswordProtected),
                since, null, ct);
            if (!result.Success)
                return L.Format("Online_Failed", NameOf(service), string.Join("\n", result.Messages));
            confirmations = downloaded;
            // The old mark is kept when the service returned no last value.
            if (!string.IsNullOrWhiteSpace(last)) commitMark = () => db.SetMeta(LotwMarkKey, last);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(service));
        }
        // The callback returns false for QSOs already confirmed, so they are not written again.
        var (matched, unmatched) = OnlineQsl.Apply(confirmations,
            db.Qsos.FindNear,
            (q, c) =>
            {
                // Only set the flag for QSOs the service has not confirmed before.
                if (service == OnlineService.Eqsl ? q.EqslReceived : q.LotwReceived) return false;
                db.Qsos.MarkOnline(new[] { q.Id }, service, true);
                return true;
            });
        // Committed only after Apply completes. If applying throws, the next run downloads the
        // same range again.
        commitMark?.Invoke();
        var message = L.Format("Online_Downloaded", NameOf(service), confirmations.Count, matched);
        // At most 20 unmatched confirmations are listed.
        if (unmatched.Count > 0)
            message += "\n" + L.Format("Online_Unmatched", unmatched.Count) + "\n" +
                       string.Join("\n", unmatched.Take(20).Select(c => $"{c.Callsign} {c.Utc:yyyy-MM-dd HH:mm} {c.Band} {c.Mode}"));
        return message;
    }

    /// <summary>
    /// QSOs recorded in LoTW from <paramref name="startDate"/> that have no
    /// match in the own log.
    /// </summary>
    public async Task<List<Qso>> FindMissingLotwAsync(LogDatabase db, DateTime? startDate,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Unlike DownloadAsync, a service failure here throws instead of returning a message.
        if (string.IsNullOrWhiteSpace(_settings.Online.LotwLogin))
            throw new InvalidOperationException(L["Online_NoLotwLogin"]);
        progress?.Report(L.Format("Online_Downloading", "LoTW"));
        // A blank own callsign is passed as null.
        var (result, downloaded) = await new LotwClient(_http).DownloadQsosAsync(
            _settings.Online.LotwLogin, Secrets.Unprotect(_settings.Online.LotwPasswordProtected),
            startDate, string.IsNullOrWhiteSpace(_settings.MyCallsign) ? null : _settings.MyCallsign, ct);
        if (!result.Success)
            throw new InvalidOperationException(string.Join("\n", result.Messages));
        return OnlineQsl.FindMissing(downloaded, db.Qsos.FindNear);
    }
}
