using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>Upload ADIF + download of the inbox confirmations (eQSL).</summary>
public sealed partial class EqslClient
{
    /// <summary>ADIF import URL (multipart upload).</summary>
    public const string UploadUrl = "https://www.eQSL.cc/qslcard/ImportADIF.cfm";

    /// <summary>Download of the inbox (builds the ADIF on the server):
    /// <c>DownloadInBox.cfm?UserName=..&amp;Password=..&amp;RcvdSince=YYYYMMDDHHmm</c>.</summary>
    public const string InboxUrl = "https://www.eQSL.cc/qslcard/DownloadInBox.cfm";

    private readonly HttpClient _http;

    /// <param name="http">For tests; by default a shared one with 10 min timeout.</param>
    public EqslClient(HttpClient? http = null)
        => _http = http ?? OnlineQsl.CreateHttp(TimeSpan.FromMinutes(10));

    // eQSL HTML:
    //   "Result: 12 out of 12 records added"
    //   "Warning: a previously uploaded QSO with ..."
    //   "Caution: missing Station Location for ..."
    //   "Error: ..."
    [GeneratedRegex(@"Result:\s*(\d+)\s+out of\s+(\d+)\s+records added", RegexOptions.IgnoreCase)]
    private static partial Regex ResultLine();

    /// <summary>
    /// Stops at '&lt;' or a line break so HTML tags and the following lines are not captured.
    /// </summary>
    [GeneratedRegex(@"(Error|Warning|Caution):[^<\r\n]*", RegexOptions.IgnoreCase)]
    private static partial Regex MessageLine();

    /// <summary>
    /// The href may be relative; it is resolved against InboxUrl below.
    /// </summary>
    [GeneratedRegex(@"href\s*=\s*""([^""]+\.adi)""", RegexOptions.IgnoreCase)]
    private static partial Regex AdiLink();

    /// <summary>
    /// Uploads QSOs to eQSL. Credentials are in the ADIF headers themselves.
    /// </summary>
    /// <param name="qthNickname">eQSL.cc Account &gt; QTH Nickname (fills the Station Location).</param>
    public async Task<OnlineResult> UploadAsync(
        string user, string password, IReadOnlyList<Qso> qsos,
        string? qthNickname = null, CancellationToken ct = default)
    {
        // An empty list succeeds without a request and with Total 0.
        if (qsos.Count == 0) return new OnlineResult { Success = true };
        var header = new List<(string, string)>
        {
            ("EQSL_USER", user),
            ("EQSL_PSWD", password)
        };
        // The QTH nickname is only sent when it is not blank, and it is trimmed.
        var adif = OnlineQsl.BuildAdif(qsos, header,
            string.IsNullOrWhiteSpace(qthNickname)
                ? null
                : [("APP_EQSL_QTH_NICKNAME", qthNickname.Trim())]);
        using var content = new MultipartFormDataContent();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(adif));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // eQSL reads the file from the form field named "Filename".
        content.Add(file, "Filename", "hamlogex.adi");
        using var res = await _http.PostAsync(UploadUrl, content, ct).ConfigureAwait(false);
        var html = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseUploadResponse((int)res.StatusCode, html);
    }

    /// <summary>Parses the upload HTML result (exposed for tests).</summary>
    public static OnlineResult ParseUploadResponse(int status, string html)
    {
        // Duplicates are counted before Distinct, so two identical duplicate warnings count as 2.
        var messages = MessageLine().Matches(html)
            .Select(m => WebUtility.HtmlDecode(m.Value.Trim()))
            .ToList();
        var dup = messages.Count(x => x.Contains("duplicate", StringComparison.OrdinalIgnoreCase));
        var distinct = messages.Distinct().ToList();
        if (status != 200)
            return new OnlineResult { Success = false, Messages = distinct.Prepend($"HTTP {status}").ToList() };
        var m = ResultLine().Match(html);
        // With no Result line, Total stays 0, which UploadInBatchesAsync treats as fatal.
        if (!m.Success)
            return new OnlineResult
            {
                Success = false,
                Messages = distinct.Count > 0 ? distinct : ["No result from eQSL."]
            };
        int count = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int total = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // Any Error line fails the upload even if the Result line reports records added.
        bool error = distinct.Any(x => x.StartsWith("Error", StringComparison.OrdinalIgnoreCase));
        return new OnlineResult
        {
            Success = !error,
            Count = count,
            Total = total,
            Duplicates = dup,
            Messages = distinct
        };
    }

    /// <summary>
    /// Uploads in batches of <paramref name="batchSize"/>. A batch that is not
    /// fully accepted falls back to per-QSO uploads: accepted QSOs are saved and
    /// the rejections are reported with the reason.
    /// </summary>
    /// <param name="upload">Batch upload (see <see cref="UploadAsync"/>).</param>
    /// <param name="markSent">Marks the batch's QSOs as sent in the logbook.</param>
    /// <param name="progress">Accumulated sent records (0..total).</param>
    /// <param name="retryDelayOverride">For tests (no real waiting).</param>
    public static async Task<EqslUploadSummary> UploadInBatchesAsync(
        IReadOnlyList<Qso> qsos,
        Func<IReadOnlyList<Qso>, CancellationToken, Task<OnlineResult>> upload,
        Action<IReadOnlyList<Qso>> markSent,
        IProgress<int>? progress = null,
        int batchSize = 200,
        CancellationToken ct = default,
        TimeSpan? retryDelayOverride = null)
    {
        // The delay applies only between per-QSO retries, never between batches.
        var retryDelay = retryDelayOverride ?? TimeSpan.FromMilliseconds(300); // rate limit

        var summary = new EqslUploadSummary();
        foreach (var chunk in qsos.Chunk(batchSize))
        {
            ct.ThrowIfCancellationRequested();
            var r = await upload(chunk, ct).ConfigureAwait(false);
            // Credentials or infrastructure: stop (retrying in bulk makes no sense).
            if (r.Total == 0)
            {
                // Fatal keeps at most 10 distinct messages.
                summary.Fatal = string.Join("\n", r.Messages.Distinct().Take(10));
                return summary;
            }
            // Accepted and duplicate records together must cover the chunk. For example, a chunk
            // of 200 with Count 195 and Duplicates 5 is taken as a whole.
            if (r.Success && r.Count + r.Duplicates >= chunk.Length)
            {
                markSent(chunk);
                summary.Sent += chunk.Length;
                // Duplicates are clamped to 0..(chunk - Count). For example, 200 records, Count
                // 195 and 8 duplicate messages adds 5.
                summary.Duplicates += Math.Max(0, Math.Min(r.Duplicates, chunk.Length - r.Count));
                summary.Warnings.AddRange(r.Messages);
                progress?.Report(summary.Sent);
                continue;
            }
            // Otherwise: one at a time to identify the bad ones and do not lose
            // the batch.
            bool first = true;
            // Each accepted QSO is marked on its own, so a cancellation keeps the progress already
            // made.
            foreach (var q in chunk)
            {
                ct.ThrowIfCancellationRequested();
                // There is no pause before the first single upload.
                if (!first && retryDelay > TimeSpan.Zero) await Task.Delay(retryDelay, ct).ConfigureAwait(false);
                first = false;
                var one = await upload([q], ct).ConfigureAwait(false);
                if (one.Total == 0)
                {
                    summary.Fatal = string.Join("\n", one.Messages.Distinct().Take(10));
                    return summary;
                }
                bool oneDup = one.Messages.Any(m => m.Contains("duplicate", StringComparison.OrdinalIgnoreCase));
                // A duplicate counts as sent. Success is not checked here, only Count or a
                // duplicate message.
                if (one.Count >= 1 || oneDup)
                {
                    markSent([q]);
                    summary.Sent++;
                    if (oneDup) summary.Duplicates++;
                    summary.Warnings.AddRange(one.Messages);
                }
                else
                {
                    // With no messages, TrimEnd drops the dangling ": ".
                    summary.Rejected.Add(
                        $"{q.Callsign} {q.StartUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}: {string.Join(" ", one.Messages)}".TrimEnd(' ', ':'));
                }
                // Progress is reported after a rejection too, with Sent unchanged.
                progress?.Report(summary.Sent);
            }
        }
        return summary;
    }

    /// <summary>
    /// Downloads the inbox confirmations (DownloadInBox.cfm) and parses them.
    /// </summary>
    /// <param name="sinceUtc">Only confirmations received since this date (UTC).</param>
    /// <param name="qthNickname">Filter by QTH Nickname (optional).</param>
    public async Task<(OnlineResult Result, List<OnlineConfirmation> Confirmations)> DownloadInboxAsync(
        string user, string password, DateTime? sinceUtc = null,
        string? qthNickname = null, CancellationToken ct = default)
    {
        // The credentials are escaped into the query string.
        var url = $"{InboxUrl}?UserName={Uri.EscapeDataString(user)}&Password={Uri.EscapeDataString(password)}";
        if (sinceUtc is { } since)
            url += "&RcvdSince=" + since.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(qthNickname))
            url += "&QTHNickname=" + Uri.EscapeDataString(qthNickname);
        var html = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        // Only this text marks a successful build. Otherwise the first Error, Warning or Caution
        // line becomes the failure message.
        if (!html.Contains("Your ADIF log file has been built", StringComparison.OrdinalIgnoreCase))
        {
            var msg = MessageLine().Match(html);
            return (OnlineResult.Fail(msg.Success
                ? WebUtility.HtmlDecode(msg.Value) : "eQSL did not build the ADIF file."),
                new List<OnlineConfirmation>());
        }
        var link = AdiLink().Match(html);
        if (!link.Success) return (OnlineResult.Fail("eQSL: the link to the ADIF file was not found."),
            new List<OnlineConfirmation>());
        // The href is entity-decoded (e.g. &amp;) before it is resolved relative to InboxUrl.
        var adiUrl = new Uri(new Uri(InboxUrl), WebUtility.HtmlDecode(link.Groups[1].Value));
        var bytes = await _http.GetByteArrayAsync(adiUrl, ct).ConfigureAwait(false);
        var confirmations = OnlineQsl.ParseConfirmations(bytes, string.Empty, "EQSL_QSLRDATE");
        return (new OnlineResult { Success = true, Count = confirmations.Count }, confirmations);
    }
}

/// <summary>
/// Result of an eQSL upload with fallback per QSO (per-QSO rejections surfaced).
/// </summary>
public sealed class EqslUploadSummary
{
    /// <summary>QSOs accepted (saved as sent).</summary>
    public int Sent { get; set; }

    /// <summary>Duplicates reported by the server (also saved as sent).</summary>
    public int Duplicates { get; set; }

    /// <summary>QSOs NOT accepted even individually (with the eQSL reason).</summary>
    public List<string> Rejected { get; } = [];

    /// <summary>Non-fatal warnings at QSO level.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>Non-null when upload stopped due to account/connection error.</summary>
    public string? Fatal { get; set; }
}
