// Helpers for the HTTP stand-ins: the query and form fields a client sent, ADIF records in them, and text answers.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HamlogEx.Stubs;

internal static partial class StubHttp
{
    [GeneratedRegex(@"<([A-Za-z0-9_]+):(\d+)(:[A-Za-z])?>")]
    private static partial Regex AdifTag();

    /// <summary>Query fields (separated by '&amp;' or ';'), names upper-cased.</summary>
    public static Dictionary<string, string> Query(Uri uri) => Pairs(uri.Query.TrimStart('?'), '&', ';');

    /// <summary>Form fields of a url-encoded or multipart POST, names upper-cased.</summary>
    public static async Task<Dictionary<string, string>> FormAsync(HttpRequestMessage request)
    {
        if (request.Content is not MultipartContent multipart)
            return Pairs(request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(), '&');
        var form = new Dictionary<string, string>();
        foreach (var part in multipart)
            form[(part.Headers.ContentDisposition?.Name ?? string.Empty).Trim('"').ToUpperInvariant()] = await part.ReadAsStringAsync();
        return form;
    }

    /// <summary>ADIF header fields (before &lt;EOH&gt;) and records; field lengths are UTF-8 byte counts.</summary>
    public static (Dictionary<string, string> Header, List<Dictionary<string, string>> Records) ParseAdif(string adif)
    {
        var bytes = Encoding.UTF8.GetBytes(adif);
        var ascii = Encoding.Latin1.GetString(bytes);
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var records = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inHeader = ascii.Contains("<eoh>", StringComparison.OrdinalIgnoreCase);
        for (var i = ascii.IndexOf('<'); i >= 0 && i < ascii.Length; i = ascii.IndexOf('<', i + 1))
        {
            var end = ascii.IndexOf('>', i);
            if (end < 0) break;
            var tag = ascii[(i + 1)..end].ToUpperInvariant();
            if (tag is "EOH") { inHeader = false; header = current; current = new(StringComparer.OrdinalIgnoreCase); continue; }
            if (tag is "EOR") { if (!inHeader) records.Add(current); current = new(StringComparer.OrdinalIgnoreCase); continue; }
            var m = AdifTag().Match(ascii, i);
            if (!m.Success || m.Index != i) continue;
            var length = int.Parse(m.Groups[2].Value);
            current[m.Groups[1].Value] = Encoding.UTF8.GetString(bytes, end + 1, length);
            i = end + length;
        }
        return (header, records);
    }

    public static HttpResponseMessage Text(HttpStatusCode status, string body, string mediaType = "text/plain")
        => new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    private static Dictionary<string, string> Pairs(string text, params char[] separators)
        => text.Split(separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => WebUtility.UrlDecode(p[0]).ToUpperInvariant())
            .ToDictionary(g => g.Key, g => WebUtility.UrlDecode(g.First().ElementAtOrDefault(1) ?? string.Empty));
}
