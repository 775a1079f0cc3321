/*
 * Runs the same lookup and wrong-password checks against the QRZ and HamQTH callbook clients.
 * Service picks the stub for the provider and seeds user ja1abc and station K1ABC. It returns a
 * factory that builds the matching client for a given password, over an HttpClient that sends
 * every request to that stub.
 */
using HamlogEx.Core.Online;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Online;

public sealed class CallbookTests
{
    private static (CallbookStub Stub, Func<string, ICallbookClient> Client) Service(string provider)
    {
        CallbookStub stub = provider == "QRZ" ? new QrzCallbookStub() : new HamQthCallbookStub();
        stub.AddUser("ja1abc", "secret");
        stub.AddStation("K1ABC", "John", "Smith", "Boston", "MA", "United States", "FN42");
        return (stub, password => provider == "QRZ"
            ? new QrzCallbookClient("ja1abc", password, new HttpClient(stub))
            : new HamQthCallbookClient("ja1abc", password, new HttpClient(stub)));
    }

    [Theory]
    [InlineData("QRZ")]
    [InlineData("HamQTH")]
    public async Task LookupReturnsNameQthAndGrid(string provider)
    {
        var (stub, client) = Service(provider);
        var callbook = client("secret");

        var info = await callbook.LookupAsync("k1abc");
        // ExpireSessions runs between the two lookups, so the second lookup checks two things: the
        // client must keep working after the stub's sessions are ended, and an unknown call must
        // give null rather than an error.
        stub.ExpireSessions();
        var unknown = await callbook.LookupAsync("W9NONE");

        Assert.Equal(new CallbookInfo("K1ABC", "John Smith", "Boston", "MA", "United States", "FN42"), info);
        Assert.Null(unknown);
    }

    [Theory]
    [InlineData("QRZ")]
    [InlineData("HamQTH")]
    public async Task WrongPasswordRaisesCallbookException(string provider)
    {
        var (_, client) = Service(provider);

        await Assert.ThrowsAsync<CallbookException>(() => client("wrong").LookupAsync("K1ABC"));
    }
}
