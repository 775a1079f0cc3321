// Stands in for the HamQTH XML callbook (hamqth.com/xml.php): log-in for a session id, look-ups within it, errors in <session><error>.
using System.Xml.Linq;

namespace HamlogEx.Stubs;

public sealed class HamQthCallbookStub : CallbookStub
{
    private static readonly XNamespace Ns = "https://www.hamqth.com";

    protected override XElement Answer(Dictionary<string, string> query)
    {
        XElement Root(XElement content) => new(Ns + "HamQTH", new XAttribute("version", "2.8"), content);
        XElement Error(string text) => Root(new XElement(Ns + "session", new XElement(Ns + "error", text)));
        if (query.TryGetValue("U", out var user))
            return Login(user, query.GetValueOrDefault("P")) is { } id
                ? Root(new XElement(Ns + "session", new XElement(Ns + "session_id", id)))
                : Error("Wrong user name or password");
        if (!IsSession(query.GetValueOrDefault("ID"))) return Error("Session does not exist or expired");
        if (Find(query.GetValueOrDefault("CALLSIGN")) is not { } st) return Error("Callsign not found");
        return Root(new XElement(Ns + "search",
            new XElement(Ns + "callsign", st.Call.ToLowerInvariant()), new XElement(Ns + "nick", st.FirstName),
            new XElement(Ns + "adr_name", $"{st.FirstName} {st.LastName}".Trim()), new XElement(Ns + "qth", st.Qth),
            new XElement(Ns + "us_state", st.State), new XElement(Ns + "country", st.Country),
            new XElement(Ns + "grid", st.Grid.ToLowerInvariant())));
    }
}
