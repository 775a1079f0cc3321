using System.Net.Http.Headers;
using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>
/// Club Log uploads: one QSO in real time (realtime.php) or an ADIF file for
/// the upload queue (putlogs.php). Both take the account e-mail, the
/// (application) password, the target callsign and the API key as form fields.
/// </summary>
public sealed class ClubLogClient
{
    /// <summary>Real-time upload of one ADIF record.</summary>
    public const string RealtimeUrl = "https://clublog.org/realtime.php";

    /// <summary>Upload of an ADIF file (multipart).</summary>
    public const string PutLogsUrl = "https://clublog.org/putlogs.php";

    private readonly HttpClient _http;

    /// <param name="http">For tests; by default a shared one with 10 min timeout.</param>
    public ClubLogClient(HttpClient? http = null)
        => _http = http ?? OnlineQsl.CreateHttp(TimeSpan.FromMinutes(10));

    /// <summary>Uploads one QSO. HTTP 200 (also "duplicate") is success; 400/403/500 carry the reason in the body.</summary>
    public async Task<OnlineResult> UploadAsync(
        string email, string password, string callsign, string apiKey, Qso qso, CancellationToken ct = default)
    {
        // The URL-encoded form carries the single ADIF record of this QSO in the "adif" field.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
            ["callsign"] = callsign,
            ["adif"] = AdifExporter.ToRecord(qso),
            ["api"] = apiKey
        });
        using var res = await _http.PostAsync(RealtimeUrl, content, ct).ConfigureAwait(false);
        // On success the count is always 1, including when the service reports a duplicate.
        return await ToResultAsync(res, 1, ct).ConfigureAwait(false);
    }

    /// <summary>Uploads QSOs as one ADIF file into the log of <paramref name="callsign"/> (merged, not cleared).</summary>
    public async Task<OnlineResult> UploadBatchAsync(
        string email, string password, string callsign, string apiKey, IEnumerable<Qso> qsos, CancellationToken ct = default)
    {
        // The sequence is materialized once so the reported count matches the records in the file.
        var list = qsos.ToList();
        using var content = new MultipartFormDataContent
        {
            { new StringContent(email), "email" },
            { new StringContent(password), "password" },
            { new StringContent(callsign), "callsign" },
            { new StringContent(apiKey), "api" }
        };
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(OnlineQsl.BuildAdif(list)));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The file part must be named "file", with the ADIF encoded as UTF-8 bytes.
        content.Add(file, "file", "hamlogex.adi");
        using var res = await _http.PostAsync(PutLogsUrl, content, ct).ConfigureAwait(false);
        return await ToResultAsync(res, list.Count, ct).ConfigureAwait(false);
    }

    private static async Task<OnlineResult> ToResultAsync(HttpResponseMessage res, int count, CancellationToken ct)
    {
        // The body is read before the status check so a failure carries the service's reason. When
        // the body is empty, TrimEnd leaves just "HTTP 403".
        var body = (await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
        if (!res.IsSuccessStatusCode)
            return OnlineResult.Fail($"HTTP {(int)res.StatusCode} {body}".TrimEnd());
        // Success depends only on a 2xx status. The body is not parsed, so Count and Total are
        // simply the number submitted.
        return new OnlineResult
        {
            Success = true,
            Count = count,
            Total = count,
            Messages = body.Length > 0 ? [body] : []
        };
    }
}
