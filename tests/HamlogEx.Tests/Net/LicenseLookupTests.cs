/*
 * Tests LicenseLookupClient against LicenseApiStandIn. Japanese calls are looked up by base call,
 * and the full-width space in the location is normalized. Each call's answer is cached, including
 * a null for no match. Non-Japanese calls send no request, and requests are spaced by MinInterval.
 */
using HamlogEx.Core.Online;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Net;

public sealed class LicenseLookupTests
{
    private static (LicenseApiStandIn Api, LicenseLookupClient Client) Create()
    {
        var api = new LicenseApiStandIn();
        api.AddStation("JA1ABC", "東京都　千代田区", "2020-04-01", "2030-03-31");
        api.AddStation("JH2XYZ", "愛知県 名古屋市", "2019-07-10", "2029-07-09");
        // A short MinInterval of 300 ms keeps the test fast while still letting the spacing be
        // measured.
        return (api, new LicenseLookupClient(new HttpClient(api)) { MinInterval = TimeSpan.FromMilliseconds(300) });
    }

    [Fact]
    public async Task LooksUpJapaneseCallsOnceEachSpacedByTheMinimumInterval()
    {
        var (api, client) = Create();
        using var _ = client;

        var info = await client.LookupAsync("JA1ABC/1");
        // The "/1" suffix is removed before the query, and the full-width space becomes an ASCII
        // space.
        Assert.Equal(new LicenseInfo("JA1ABC", "東京都 千代田区", "2020-04-01", "2030-03-31", "アマチュア業務用", "アマチュア局"), info);
        // The lowercase query returns the same cached object, so no second request is sent.
        Assert.Same(info, await client.LookupAsync("ja1abc"));
        Assert.Equal("愛知県 名古屋市", (await client.LookupAsync("JH2XYZ"))?.Location);
        // W1AW gives null, and no request is made for it.
        Assert.Null(await client.LookupAsync("W1AW"));

        var requests = api.Requests;
        Assert.Equal(["JA1ABC", "JH2XYZ"], requests.Select(r => r.Query));
        // 280 ms leaves some slack below 300 ms for timestamp resolution.
        Assert.True(requests[1].Utc - requests[0].Utc >= TimeSpan.FromMilliseconds(280));
    }

    [Fact]
    public async Task AnswerWithoutTheExactCallIsNoMatchAndCached()
    {
        var (api, client) = Create();
        using var _ = client;

        // 部分一致で JA1ABC だけが返る。
        Assert.Null(await client.LookupAsync("JA1AB"));
        // A miss is cached as a null entry, so the repeated lookup sends no new request.
        Assert.True(client.TryGetCached("JA1AB", out var cached));
        Assert.Null(cached);
        Assert.Null(await client.LookupAsync("JA1AB"));
        Assert.Single(api.Requests);
    }
}
