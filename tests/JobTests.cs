/*
 * Drives each site job once against a local Site, registering a single route with the answer a
 * live server would give and asserting the record the job returns. Each test builds its own Site,
 * so no test shares routes or a port with another.
 */
namespace NinjaSagaEvo.Launcher.Tests;

/// <summary>One test a job, through ServerApi and an address made as the start makes it.</summary>
public sealed class JobTests
{
    private readonly ServerApi _api = new();

    [Fact]
    public async Task StatusIsOnlineFromTheUpEndpoint()
    {
        using var site = new Site();
        // Only the up endpoint is routed, and a 200 from it is expected to give online together
        // with that code.
        site.Routes["/api/v1/up/"] = (200, "up");
        var status = await _api.CheckStatusAsync(site.Address, default);
        Assert.Equal(("online", 200), (status.State, status.HttpStatus));
    }

    [Fact]
    public async Task NewsItemsAreParsedFromTheFeed()
    {
        using var site = new Site();
        site.Routes["/news/feed.xml"] = (200, """
            <rss version="2.0"><channel><item><title>Winter event</title>
            <link>https://example.com/news/1</link><pubDate>Fri, 11 Dec 2026 18:00:00 +0100</pubDate>
            <category>Event</category><description>&lt;p&gt;Snow&lt;/p&gt;</description></item></channel></rss>
            """);
        var news = await _api.GetNewsAsync(site.Address, 5, default);
        Assert.Equal("ok", news.State);
        var item = Assert.Single(news.Items);
        // The pubDate's +0100 offset is kept in the ISO form, and the escaped paragraph in the
        // description comes back as plain text.
        Assert.Equal(("Winter event", "https://example.com/news/1", "2026-12-11T18:00:00+01:00", "Snow", "Event"),
            (item.Title, item.Url, item.Date, item.Summary, Assert.Single(item.Tags)));
    }

    [Fact]
    public async Task UpdateIsAvailableWithItsLink()
    {
        using var site = new Site();
        site.Routes["/downloads/windows/latest.json"] =
            (200, """{"version":"99.0","url":"https://example.com/Setup.exe","notes":"new"}""");
        var update = await _api.CheckUpdateAsync(site.Address, default);
        Assert.Equal(("available", "99.0", "https://example.com/Setup.exe", "new"),
            (update.State, update.Version, update.Url, update.Notes));
    }
}
