using System.Xml.Linq;

namespace HamlogEx.Core.Online;

/// <summary>An on-line callbook (QRZ.com XML, HamQTH).</summary>
public interface ICallbookClient
{
    /// <summary>Looks a callsign up; null when the callbook does not know it.</summary>
    /// <exception cref="CallbookException">The service refused the log-in or the query.</exception>
    Task<CallbookInfo?> LookupAsync(string callsign, CancellationToken ct = default);
}

/// <summary>What a callbook knows about a station (empty strings where it has nothing).</summary>
public sealed record CallbookInfo(string Callsign, string Name, string Qth, string State, string Country, string Grid);

/// <summary>The callbook answered with an error (wrong log-in, no subscription, ...).</summary>
public sealed class CallbookException(string message) : Exception(message);

/// <summary>
/// Session handling shared by the XML callbooks: log in once for a session key,
/// look up with it, and log in again once when the service says the session expired.
/// </summary>
public abstract class XmlCallbookClient : ICallbookClient
{
    private readonly HttpClient _http;
    private string? _session;

    protected XmlCallbookClient(string user, string password, HttpClient? http)
    {
        User = user;
        Password = password;
        // The default client uses a 20-second timeout.
        _http = http ?? OnlineQsl.CreateHttp(TimeSpan.FromSeconds(20));
    }

    protected string User { get; }
    protected string Password { get; }

    /// <summary>URL that logs in and answers with a session key.</summary>
    protected abstract string LoginUrl { get; }

    /// <summary>URL that looks <paramref name="callsign"/> up within <paramref name="session"/>.</summary>
    protected abstract string LookupUrl(string session, string callsign);

    /// <summary>Reads the session key, or the error text, from a log-in answer.</summary>
    protected abstract (string? Session, string? Error) ReadSession(XElement root);

    /// <summary>Reads the record, or the error text, from a look-up answer.</summary>
    protected abstract (CallbookInfo? Info, string? Error) ReadLookup(XElement root);

    /// <summary>The error says the callsign is unknown (the look-up returns null).</summary>
    protected abstract bool IsNotFound(string error);

    /// <summary>The error says the session key is no longer valid.</summary>
    protected abstract bool IsExpired(string error);

    public async Task<CallbookInfo?> LookupAsync(string callsign, CancellationToken ct = default)
    {
        // The callsign is trimmed and upper-cased before it goes into the look-up URL.
        var call = callsign.Trim().ToUpperInvariant();
        // The loop makes at most two passes; a second pass happens only after the first look-up
        // reports an expired session.
        for (var attempt = 0; ; attempt++)
        {
            if (_session is null)
            {
                var (session, loginError) = ReadSession(await GetXmlAsync(LoginUrl, ct).ConfigureAwait(false));
                // A refused log-in throws and leaves _session null, so the next call logs in
                // again.
                _session = session ?? throw new CallbookException(loginError ?? "No session key.");
            }
            var (info, error) = ReadLookup(await GetXmlAsync(LookupUrl(_session, call), ct).ConfigureAwait(false));
            // No error means success, even when info is null.
            if (error is null) return info;
            if (IsNotFound(error)) return null;
            // Only a first expiry triggers a new log-in. A second expiry, or any other error, is
            // thrown.
            if (attempt > 0 || !IsExpired(error)) throw new CallbookException(error);
            // Clearing the key makes the next pass log in before looking up.
            _session = null;
        }
    }

    private async Task<XElement> GetXmlAsync(string url, CancellationToken ct)
    {
        var xml = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        // An answer that is not XML surfaces as XmlException, not CallbookException. A non-success
        // HTTP status throws from GetStringAsync.
        return XDocument.Parse(xml).Root ?? throw new System.Xml.XmlException("Empty answer.");
    }

    /// <summary>Text of the first child named <paramref name="name"/> (any namespace), or empty.</summary>
    protected static string Child(XElement? parent, string name)
        => Element(parent, name)?.Value.Trim() ?? string.Empty;

    /// <summary>The first child element named <paramref name="name"/> (any namespace).</summary>
    protected static XElement? Element(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
}
