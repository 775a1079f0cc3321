// Stands in for the QRZ.com Logbook API (logbook.qrz.com/api, ACTION=INSERT): one logbook per API key, duplicate check, name=value answers.
using System.Net;

namespace HamlogEx.Stubs;

public sealed class QrzLogbookStub : HttpMessageHandler
{
    /// <summary>The QSO records (ADIF fields) of each API key's logbook.</summary>
    public Dictionary<string, List<Dictionary<string, string>>> Logbooks { get; } = [];

    public void AddLogbook(string apiKey) => Logbooks[apiKey] = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var form = await StubHttp.FormAsync(request);
        lock (Logbooks)
        {
            if (!Logbooks.TryGetValue(form.GetValueOrDefault("KEY", string.Empty), out var book))
                return StubHttp.Text(HttpStatusCode.OK, "RESULT=AUTH&REASON=invalid api key");
            // Only INSERT works; the API's STATUS, FETCH and DELETE fail here.
            if (form.GetValueOrDefault("ACTION") != "INSERT")
                return StubHttp.Text(HttpStatusCode.OK, "RESULT=FAIL&REASON=invalid action");
            var record = StubHttp.ParseAdif(form.GetValueOrDefault("ADIF", string.Empty)).Records.FirstOrDefault();
            if (record is null || !record.ContainsKey("CALL"))
                return StubHttp.Text(HttpStatusCode.OK, "RESULT=FAIL&REASON=no QSO in ADIF");
            // Duplicates always fail; OPTION=REPLACE, which overwrites them on QRZ.com, is
            // ignored.
            if (book.Any(r => new[] { "CALL", "QSO_DATE", "TIME_ON", "BAND" }.All(f => r.GetValueOrDefault(f) == record.GetValueOrDefault(f))))
                return StubHttp.Text(HttpStatusCode.OK, "RESULT=FAIL&REASON=" + WebUtility.UrlEncode("Unable to add QSO to database: duplicate"));
            book.Add(record);
            return StubHttp.Text(HttpStatusCode.OK, $"RESULT=OK&LOGID={100000 + book.Count}&COUNT=1");
        }
    }
}
