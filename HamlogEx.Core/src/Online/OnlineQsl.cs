using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>
/// Shared building blocks for the online QSL clients: UTF-8 ADIF
/// generation, confirmation parsing and matching.
/// </summary>
public static class OnlineQsl
{
    /// <summary>Default User-Agent for the online services.</summary>
    public static string UserAgent { get; set; } = "HamlogEx/1.0";

    // One HttpClient per timeout for the whole app (avoids socket exhaustion).
    private static readonly ConcurrentDictionary<TimeSpan, HttpClient> Clients = new();

    internal static HttpClient CreateHttp(TimeSpan? timeout = null)
    {
        return Clients.GetOrAdd(timeout ?? TimeSpan.FromSeconds(60), t =>
        {
            var c = new HttpClient { Timeout = t };
            c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            return c;
        });
    }

    /// <summary>Builds an ADIF document (UTF-8) with mandatory headers.</summary>
    public static string BuildAdif(
        IEnumerable<Qso> qsos,
        IEnumerable<(string Name, string Value)>? headerFields = null,
        IReadOnlyList<(string Name, string Value)>? recordFields = null)
    {
        var enc = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var sb = new StringBuilder();
        var w = new StringWriter(sb, CultureInfo.InvariantCulture);
        w.Write("HamlogEx ADIF export\r\n");
        Adif.WriteField(w, enc, "ADIF_VER", "3.1.4");
        Adif.WriteField(w, enc, "PROGRAMID", "HamlogEx");
        foreach (var (name, value) in headerFields ?? Enumerable.Empty<(string, string)>())
            Adif.WriteField(w, enc, name, value);
        w.Write("<EOH>\r\n");
        foreach (var q in qsos)
        {
            AdifExporter.WriteRecord(w, enc, q);
            foreach (var (name, value) in recordFields ?? [])
                Adif.WriteField(w, enc, name, value);
            w.Write("<EOR>\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Parses an ADIF response into confirmations (one per record).</summary>
    /// <param name="receivedField">
    /// Field that must equal "Y" (e.g. LOTW_QSL_RCVD); pass string.Empty to skip.
    /// </param>
    /// <param name="dateField">Field with the received date (optional).</param>
    public static List<OnlineConfirmation> ParseConfirmations(
        byte[] adif, string receivedField, string dateField)
    {
        var list = new List<OnlineConfirmation>();
        foreach (var r in Adif.Parse(adif, new UTF8Encoding(false)))
        {
            string Field(string k) => r.TryGetValue(k, out var v) ? v.Trim() : string.Empty;
            var call = Field("CALL").ToUpperInvariant();
            if (call.Length == 0) continue;
            if (receivedField.Length > 0 && Field(receivedField).Length > 0
                && !Field(receivedField).Equals("Y", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!DateTime.TryParseExact(Field("QSO_DATE"), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
            var t = Field("TIME_ON").PadRight(6, '0');
            if (!TimeSpan.TryParseExact(t[..6], "hhmmss",
                    CultureInfo.InvariantCulture, out var time)) time = TimeSpan.Zero;
            var when = d + time;
            DateTime? rdate = DateTime.TryParseExact(Field(dateField), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var rd) ? rd : null;
            var band = BandPlan.FindByName(Field("BAND"))?.Name ?? Field("BAND").ToLowerInvariant();
            list.Add(new OnlineConfirmation(
                call, DateTime.SpecifyKind(when, DateTimeKind.Utc), band,
                Field("MODE").ToUpperInvariant(), rdate));
        }
        return list;
    }

    /// <summary>
    /// Matches confirmations against local QSOs and applies the mark.
    /// <paramref name="findNear"/> must return the candidate QSOs near the given time.
    /// </summary>
    public static (int Updated, List<OnlineConfirmation> Unmatched) Apply(
        IEnumerable<OnlineConfirmation> confirmations,
        Func<string, DateTime, TimeSpan, IEnumerable<Qso>> findNear,
        Func<Qso, OnlineConfirmation, bool> apply)
    {
        int updated = 0;
        var unmatched = new List<OnlineConfirmation>();
        foreach (var c in confirmations)
        {
            var q = findNear(c.Callsign, c.Utc, TimeSpan.FromMinutes(30))
                        .Where(x => c.Band.Length == 0 || x.Band.Length == 0
                                    || x.Band.Equals(c.Band, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.Callsign.Equals(c.Callsign, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ThenBy(x => Math.Abs((x.StartUtc - c.Utc).TotalMinutes))
                        .FirstOrDefault();
            if (q is null) { unmatched.Add(c); continue; }
            if (apply(q, c)) updated++;
        }
        return (updated, unmatched);
    }

    /// <summary>Remote QSOs that are NOT already in the local logbook (duplicate detection).</summary>
    public static List<Qso> FindMissing(
        IEnumerable<Qso> remote,
        Func<string, DateTime, TimeSpan, IEnumerable<Qso>> findNear)
        => remote
            .Where(r => !findNear(r.Callsign, r.StartUtc, TimeSpan.FromMinutes(30))
                            .Any(x => r.Band.Length == 0 || x.Band.Length == 0
                                      || x.Band.Equals(r.Band, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(r => r.StartUtc)
            .ToList();
}
