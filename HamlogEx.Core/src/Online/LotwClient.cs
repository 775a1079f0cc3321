using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>
/// Downloads from ARRL Logbook of the World through its ADIF report query
/// (<c>lotwreport.adi?login=..&amp;password=..&amp;qso_query=1&amp;...</c>).
/// Uploads go through TQSL (<see cref="TqslUploader"/>).
/// </summary>
public sealed partial class LotwClient
{
    /// <summary>ADIF report URL.</summary>
    public const string ReportUrl = "https://lotw.arrl.org/lotwuser/lotwreport.adi";

    private readonly HttpClient _http;

    /// <param name="http">For tests; by default a shared one with 10 min timeout.</param>
    public LotwClient(HttpClient? http = null)
        => _http = http ?? OnlineQsl.CreateHttp(TimeSpan.FromMinutes(10));

    [GeneratedRegex(@"<APP_LoTW_LASTQSL:(\d+)(:[A-Z])?>", RegexOptions.IgnoreCase)]
    private static partial Regex LastQslField();

    [GeneratedRegex(@"<[^>]*>|\s+")]
    private static partial Regex TagsAndSpace();

    /// <summary>
    /// Downloads the QSL records received since <paramref name="since"/> (the
    /// <c>APP_LoTW_LASTQSL</c> mark of the previous run, "yyyy-MM-dd HH:mm:ss";
    /// empty for all). Returns the new mark as <c>Last</c>.
    /// </summary>
    /// <param name="ownCall">Only records of this own callsign (optional).</param>
    public async Task<(OnlineResult Result, List<OnlineConfirmation> Confirmations, string Last)> DownloadConfirmationsAsync(
        string login, string password, string since, string? ownCall = null, CancellationToken ct = default)
    {
        var query = new List<(string, string?)> { ("qso_qsl", "yes"), ("qso_qslsince", since), ("qso_owncall", ownCall) };
        var (error, adif) = await QueryAsync(login, password, query, ct).ConfigureAwait(false);
        if (error is not null) return (error, [], since);
        var confirmations = OnlineQsl.ParseConfirmations(adif, "QSL_RCVD", "QSLRDATE");
        var text = Encoding.ASCII.GetString(adif);
        var m = LastQslField().Match(text);
        var last = m.Success
            ? text.Substring(m.Index + m.Length, Math.Min(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                text.Length - m.Index - m.Length))
            : since;
        return (new OnlineResult { Success = true, Count = confirmations.Count, Total = confirmations.Count },
            confirmations, last);
    }

    /// <summary>Downloads the QSO records (confirmed or not) dated on or after <paramref name="start"/>.</summary>
    public async Task<(OnlineResult Result, List<Qso> Qsos)> DownloadQsosAsync(
        string login, string password, DateTime? start, string? ownCall, CancellationToken ct = default)
    {
        var query = new List<(string, string?)>
        {
            ("qso_qsl", "no"),
            ("qso_startdate", start?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("qso_owncall", ownCall)
        };
        var (error, adif) = await QueryAsync(login, password, query, ct).ConfigureAwait(false);
        if (error is not null) return (error, []);
        var qsos = AdifImporter.ParseText(Encoding.UTF8.GetString(adif));
        return (new OnlineResult { Success = true, Count = qsos.Count, Total = qsos.Count }, qsos);
    }

    /// <summary>Runs one report query; a reply without an ADIF header (e.g. the log-in page) is an error.</summary>
    private async Task<(OnlineResult? Error, byte[] Adif)> QueryAsync(
        string login, string password, IEnumerable<(string Name, string? Value)> query, CancellationToken ct)
    {
        var url = new StringBuilder(ReportUrl)
            .Append("?login=").Append(Uri.EscapeDataString(login))
            .Append("&password=").Append(Uri.EscapeDataString(password))
            .Append("&qso_query=1");
        foreach (var (name, value) in query)
            if (!string.IsNullOrWhiteSpace(value))
                url.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value.Trim()));
        using var res = await _http.GetAsync(url.ToString(), ct).ConfigureAwait(false);
        var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return (OnlineResult.Fail($"HTTP {(int)res.StatusCode}"), bytes);
        var text = Encoding.UTF8.GetString(bytes);
        if (text.Contains("<eoh>", StringComparison.OrdinalIgnoreCase)) return (null, bytes);
        var plain = WebUtility.HtmlDecode(TagsAndSpace().Replace(text, " ")).Trim();
        return (OnlineResult.Fail("LoTW: " + (plain.Length > 200 ? plain[..200] : plain)), bytes);
    }
}
