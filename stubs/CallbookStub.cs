// Shared part of the XML callbook stand-ins (QRZ.com, HamQTH): accounts, session keys and the station records they look up.
using System.Net;
using System.Xml.Linq;

namespace HamlogEx.Stubs;

public abstract class CallbookStub : HttpMessageHandler
{
    protected sealed record Station(string Call, string FirstName, string LastName, string Qth, string State, string Country, string Grid);

    private readonly Dictionary<string, string> _users = [];
    private readonly HashSet<string> _sessions = [];
    private readonly Dictionary<string, Station> _stations = new(StringComparer.OrdinalIgnoreCase);

    public void AddUser(string user, string password)
    {
        lock (_users) _users[user] = password;
    }

    public void AddStation(string call, string firstName, string lastName, string qth, string state, string country, string grid)
    {
        lock (_users) _stations[call] = new Station(call, firstName, lastName, qth, state, country, grid);
    }

    /// <summary>Drops every session key, as when they time out.</summary>
    public void ExpireSessions()
    {
        lock (_users) _sessions.Clear();
    }

    /// <summary>A new session key when the user and password are right, else null.</summary>
    protected string? Login(string? user, string? password)
    {
        lock (_users)
        {
            if (user is null || !_users.TryGetValue(user, out var pw) || pw != password) return null;
            var key = Guid.NewGuid().ToString("N");
            _sessions.Add(key);
            return key;
        }
    }

    protected bool IsSession(string? key)
    {
        lock (_users) return key is not null && _sessions.Contains(key);
    }

    protected Station? Find(string? call)
    {
        lock (_users) return call is not null && _stations.TryGetValue(call, out var s) ? s : null;
    }

    /// <summary>The XML answer to a request with these query fields (names upper-cased).</summary>
    protected abstract XElement Answer(Dictionary<string, string> query);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => Task.FromResult(StubHttp.Text(HttpStatusCode.OK,
            new XDocument(new XDeclaration("1.0", "utf-8", null), Answer(StubHttp.Query(request.RequestUri!))).ToString(),
            "text/xml"));
}
