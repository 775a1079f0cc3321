// Stands in for Club Log's upload interfaces (realtime.php for one QSO, putlogs.php for an ADIF file): checks the account and keeps each callsign's log.
using System.Net;

namespace HamlogEx.Stubs;

public sealed class ClubLogStub(string email, string password, string apiKey, params string[] callsigns) : HttpMessageHandler
{
    /// <summary>The QSO records (ADIF fields) each callsign's log holds.</summary>
    public Dictionary<string, List<Dictionary<string, string>>> Logs { get; } = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var form = await StubHttp.FormAsync(request);
        if (form.GetValueOrDefault("API") != apiKey)
            return StubHttp.Text(HttpStatusCode.Forbidden, "Invalid API key");
        if (form.GetValueOrDefault("EMAIL") != email || form.GetValueOrDefault("PASSWORD") != password)
            return StubHttp.Text(HttpStatusCode.Forbidden, "Access denied: wrong email or password");
        var call = form.GetValueOrDefault("CALLSIGN", string.Empty);
        if (!callsigns.Contains(call, StringComparer.OrdinalIgnoreCase))
            return StubHttp.Text(HttpStatusCode.Forbidden, $"Callsign {call} is not in this account");
        var records = StubHttp.ParseAdif(form.GetValueOrDefault(path.EndsWith("/realtime.php") ? "ADIF" : "FILE", string.Empty)).Records;
        if (records.Count == 0)
            return StubHttp.Text(HttpStatusCode.BadRequest, "No QSO found in the upload");
        lock (Logs)
        {
            var log = Logs.TryGetValue(call, out var l) ? l : Logs[call] = [];
            string Key(Dictionary<string, string> r) => string.Join('|', r.GetValueOrDefault("CALL"), r.GetValueOrDefault("QSO_DATE"),
                r.GetValueOrDefault("TIME_ON"), r.GetValueOrDefault("BAND"));
            var added = records.Where(r => !log.Any(x => Key(x) == Key(r))).ToList();
            log.AddRange(added);
            if (path.EndsWith("/realtime.php"))
                return StubHttp.Text(HttpStatusCode.OK, added.Count > 0 ? "OK" : "Dupe");
            return StubHttp.Text(HttpStatusCode.OK, $"Upload queued: {records.Count} QSOs");
        }
    }
}
