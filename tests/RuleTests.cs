/*
 * Pins the edge rules of the status, news and update jobs, mostly through local Site routes and
 * partly by calling ServerApi's parsing helpers directly.
 */
using System.Text;

namespace NinjaSagaEvo.Launcher.Tests;

/// <summary>The rules and error paths that the three site jobs rest on, one case a branch.</summary>
public sealed class RuleTests
{
    private readonly ServerApi _api = new();

    /// <summary>
    /// Traced from the rows: a 404 or 405 from up sends the check to the homepage, whose 403 still
    /// counts as online, 503 as maintenance and 500 as offline; any other up code decides alone, so
    /// a 403 there means offline.
    /// </summary>
    [Theory]
    [InlineData(503, 200, "maintenance", 503)]
    [InlineData(403, 200, "offline", 403)]
    [InlineData(404, 403, "online", 403)]
    [InlineData(405, 503, "maintenance", 503)]
    [InlineData(404, 500, "offline", 500)]
    public async Task StatusFallsBackToTheHomepageOnlyWhenUpIsAbsent(int up, int home, string state, int code)
    {
        using var site = new Site();
        site.Routes["/api/v1/up/"] = (up, "");
        site.Routes["/"] = (home, "");
        var status = await _api.CheckStatusAsync(site.Address, default);
        Assert.Equal((state, code), (status.State, status.HttpStatus));
        // Asked shows the homepage was requested in the fallback rows and in no others.
        Assert.Equal(up is 404 or 405, site.Asked.Contains("/"));
    }

    [Fact]
    public async Task StatusIsOfflineWhenNothingListens()
    {
        // Disposing closes the listener, leaving an address where nothing answers, which is
        // expected to read as offline with code 0.
        var site = new Site();
        site.Dispose();
        var status = await _api.CheckStatusAsync(site.Address, default);
        Assert.Equal(("offline", 0), (status.State, status.HttpStatus));
    }

    [Fact]
    public void FeedItemsAreCleanedAndCounted()
    {
        ServerAddress.TryParse("https://example.com/", out var server);
        var feed = $"""
            <rss><channel><item><link>https://example.com/0</link></item>
            <item><title> &lt;b&gt;Big&lt;/b&gt;&amp;amp;  new
             day </title><link>ftp://example.com/1</link>
            <category>a</category><category>b</category><category>c</category><category>d</category></item>
            <item><title>{new string('x', 200)}</title></item><item><title>past max</title></item></channel></rss>
            """;
        // With a limit of 2, the untitled first item is not counted, the ftp link falls back to
        // the site's news page, tags stop at three, the 200-character title is cut to 139 plus an
        // ellipsis, and the fourth item is left out.
        var items = ServerApi.ParseFeed(Encoding.UTF8.GetBytes(feed), server!, 2);
        Assert.Equal(["Big & new day", new string('x', 139) + "…"], items.Select(i => i.Title));
        Assert.Equal("https://example.com/news", items[0].Url);
        Assert.Equal(["a", "b", "c"], items[0].Tags);
    }

    [Theory]
    [InlineData("Tue, 10 Jun 2025 08:00:00 +0200", "2025-06-10T08:00:00+02:00")]
    [InlineData("2025-06-10T08:00:00 GMT", "2025-06-10T08:00:00+00:00")]
    [InlineData("soon", null)]
    public void RssDatesAreNormalised(string value, string? expected) =>
        Assert.Equal(expected, ServerApi.ParseRssDate(value));

    /// <summary>
    /// The DOCTYPE row expects error rather than an expanded entity, and the null row pads a valid
    /// feed past a million bytes, which is expected to fail as well.
    /// </summary>
    [Theory]
    [InlineData(500, "<rss/>", "unavailable")]
    [InlineData(200, "<rss><channel/></rss>", "empty")]
    [InlineData(200, "<!DOCTYPE rss [<!ENTITY x 'y'>]><rss><channel><item><title>&x;</title></item></channel></rss>", "error")]
    [InlineData(200, null, "error")]
    public async Task NewsStates(int code, string? body, string state)
    {
        using var site = new Site();
        site.Routes["/news/feed.xml"] = (code, body ?? "<rss><channel><item><title>a</title></item></channel></rss>" + new string(' ', 1_000_000));
        Assert.Equal(state, (await _api.GetNewsAsync(site.Address, 5, default)).State);
    }

    [Theory]
    [InlineData(404, "{}", "none", null)]
    [InlineData(500, "{}", "error", null)]
    [InlineData(200, """{"version":"soon"}""", "error", null)]
    [InlineData(200, """{"version":"CURRENT"}""", "current", null)]
    [InlineData(200, """{"version":"99","url":"SITE/a.exe"}""", "available", "SITE/a.exe")]
    [InlineData(200, """{"version":"99","url":"http://example.com/a.exe","file":"Setup-2.exe"}""", "available", "SITE/downloads/windows/Setup-2.exe")]
    [InlineData(200, """{"version":"99","url":"http://example.com/a.exe","file":"../a.exe"}""", "available", "SITE/downloads")]
    public async Task UpdateStatesAndLinks(int code, string json, string state, string? url)
    {
        using var site = new Site();
        // The trailing slash is dropped so that SITE/a.exe joins with one slash; SITE and CURRENT
        // become this site's root and the running version.
        var root = site.Address.Base.AbsoluteUri.TrimEnd('/');
        site.Routes["/downloads/windows/latest.json"] = (code, json.Replace("CURRENT", AppInfo.Version).Replace("SITE", root));
        var update = await _api.CheckUpdateAsync(site.Address, default);
        Assert.Equal((state, url?.Replace("SITE", root)), (update.State, update.Url));
    }

    /// <summary>
    /// Rows show a leading v stripped, missing parts filled with zero, a hyphen suffix dropped and
    /// a negative refused.
    /// </summary>
    [Theory]
    [InlineData("v1.2", "1.2.0")]
    [InlineData("1.2.3-dev.20260521", "1.2.3")]
    [InlineData("5", "5.0.0")]
    [InlineData("-1", null)]
    public void VersionsAreRead(string text, string? expected) =>
        Assert.Equal(expected, ServerApi.TryVersion(text, out var v) ? v.ToString() : null);

    [Fact]
    public void PlainHttpIsRefusedOffLoopback() =>
        Assert.False(ServerAddress.TryParse("http://example.com/", out _));
}
