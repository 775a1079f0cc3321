// Stands in for the QRZ.com XML callbook (xmldata.qrz.com/xml/current/): log-in for a session key, look-ups within it, errors in <Session><Error>.
using System.Xml.Linq;

namespace HamlogEx.Stubs;

public sealed class QrzCallbookStub : CallbookStub
{
    private static readonly XNamespace Ns = "http://xmldata.qrz.com";

    protected override XElement Answer(Dictionary<string, string> query)
    {
        XElement Db(params object[] content) => new(Ns + "QRZDatabase", new XAttribute("version", "1.34"), content);
        // Session holds only Key or Error; QRZ.com also sends Count, SubExp and GMTime in it.
        XElement Session(string? key, string? error) => new(Ns + "Session",
            key is null ? null : new XElement(Ns + "Key", key), error is null ? null : new XElement(Ns + "Error", error));
        if (query.TryGetValue("USERNAME", out var user))
            return Login(user, query.GetValueOrDefault("PASSWORD")) is { } key
                ? Db(Session(key, null)) : Db(Session(null, "Username/password incorrect"));
        var s = query.GetValueOrDefault("S");
        if (!IsSession(s)) return Db(Session(null, "Invalid session key"));
        var call = query.GetValueOrDefault("CALLSIGN", string.Empty);
        if (Find(call) is not { } st) return Db(Session(s, $"Not found: {call}"));
        return Db(new XElement(Ns + "Callsign",
            new XElement(Ns + "call", st.Call), new XElement(Ns + "fname", st.FirstName), new XElement(Ns + "name", st.LastName),
            new XElement(Ns + "addr2", st.Qth), new XElement(Ns + "state", st.State), new XElement(Ns + "country", st.Country),
            new XElement(Ns + "grid", st.Grid)), Session(s, null));
    }
}
