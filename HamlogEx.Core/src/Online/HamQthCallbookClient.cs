using System.Xml.Linq;

namespace HamlogEx.Core.Online;

/// <summary>
/// HamQTH XML callbook (<c>hamqth.com/xml.php</c>): <c>?u=..&amp;p=..</c> answers
/// <c>&lt;session&gt;&lt;session_id&gt;</c>; <c>?id=..&amp;callsign=..&amp;prg=..</c> answers <c>&lt;search&gt;</c>.
/// Errors come in <c>&lt;session&gt;&lt;error&gt;</c>.
/// </summary>
public sealed class HamQthCallbookClient(string user, string password, HttpClient? http = null)
    : XmlCallbookClient(user, password, http)
{
    /// <summary>XML interface URL.</summary>
    public const string XmlUrl = "https://www.hamqth.com/xml.php";

    protected override string LoginUrl =>
        $"{XmlUrl}?u={Uri.EscapeDataString(User)}&p={Uri.EscapeDataString(Password)}";

    protected override string LookupUrl(string session, string callsign) =>
        $"{XmlUrl}?id={Uri.EscapeDataString(session)}&callsign={Uri.EscapeDataString(callsign)}&prg=HamlogEx";

    protected override (string? Session, string? Error) ReadSession(XElement root)
    {
        var session = Element(root, "session");
        var id = Child(session, "session_id");
        return id.Length > 0 ? (id, null) : (null, Child(session, "error"));
    }

    protected override (CallbookInfo? Info, string? Error) ReadLookup(XElement root)
    {
        var s = Element(root, "search");
        if (s is null) return (null, Child(Element(root, "session"), "error") is { Length: > 0 } e ? e : "No record.");
        var name = Child(s, "adr_name") is { Length: > 0 } full ? full : Child(s, "nick");
        return (new CallbookInfo(Child(s, "callsign").ToUpperInvariant(), name, Child(s, "qth"),
            Child(s, "us_state"), Child(s, "country"), Child(s, "grid").ToUpperInvariant()), null);
    }

    protected override bool IsNotFound(string error) => error.Contains("not found", StringComparison.OrdinalIgnoreCase);

    protected override bool IsExpired(string error) =>
        error.Contains("Session does not exist", StringComparison.OrdinalIgnoreCase)
        || error.Contains("expired", StringComparison.OrdinalIgnoreCase);
}
