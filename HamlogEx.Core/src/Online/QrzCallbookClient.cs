using System.Xml.Linq;

namespace HamlogEx.Core.Online;

/// <summary>
/// QRZ.com XML callbook (<c>xmldata.qrz.com</c>): <c>?username=..&amp;password=..&amp;agent=..</c>
/// answers <c>&lt;Session&gt;&lt;Key&gt;</c>; <c>?s=KEY&amp;callsign=..</c> answers <c>&lt;Callsign&gt;</c>.
/// Errors come in <c>&lt;Session&gt;&lt;Error&gt;</c>.
/// </summary>
public sealed class QrzCallbookClient(string user, string password, HttpClient? http = null)
    : XmlCallbookClient(user, password, http)
{
    /// <summary>XML interface URL.</summary>
    public const string XmlUrl = "https://xmldata.qrz.com/xml/current/";

    protected override string LoginUrl =>
        $"{XmlUrl}?username={Uri.EscapeDataString(User)}&password={Uri.EscapeDataString(Password)}&agent={Uri.EscapeDataString(OnlineQsl.UserAgent)}";

    protected override string LookupUrl(string session, string callsign) =>
        $"{XmlUrl}?s={Uri.EscapeDataString(session)}&callsign={Uri.EscapeDataString(callsign)}";

    protected override (string? Session, string? Error) ReadSession(XElement root)
    {
        var session = Element(root, "Session");
        var key = Child(session, "Key");
        return key.Length > 0 ? (key, null) : (null, Child(session, "Error"));
    }

    protected override (CallbookInfo? Info, string? Error) ReadLookup(XElement root)
    {
        var c = Element(root, "Callsign");
        if (c is null) return (null, Child(Element(root, "Session"), "Error") is { Length: > 0 } e ? e : "No record.");
        var name = $"{Child(c, "fname")} {Child(c, "name")}".Trim();
        return (new CallbookInfo(Child(c, "call").ToUpperInvariant(), name, Child(c, "addr2"),
            Child(c, "state"), Child(c, "country"), Child(c, "grid")), null);
    }

    protected override bool IsNotFound(string error) => error.StartsWith("Not found", StringComparison.OrdinalIgnoreCase);

    protected override bool IsExpired(string error) =>
        error.Contains("Session Timeout", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Invalid session key", StringComparison.OrdinalIgnoreCase);
}
