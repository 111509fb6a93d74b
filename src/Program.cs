using System.Globalization;

namespace NinjaSagaEvo.Launcher;

/// <summary>
/// Runs the three site jobs once against the address given and prints what they report.
/// </summary>
internal static class Program
{
    private const int MaxNews = 5;

    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1 || !ServerAddress.TryParse(args[0], out var server))
        {
            Console.Error.WriteLine("usage: Launcher <https://site/ | http://localhost:port/>");
            return 2;
        }
        using var api = new ServerApi();
        var ct = CancellationToken.None;

        var status = await api.CheckStatusAsync(server, ct);
        Console.WriteLine($"status: {status.State} (HTTP {status.HttpStatus}, {status.LatencyMs} ms)");

        var news = await api.GetNewsAsync(server, MaxNews, ct);
        Console.WriteLine($"news: {news.State}");
        foreach (var item in news.Items)
        {
            // The feed's date keeps its own offset; it is shown in the user's local time.
            var date = item.Date is null ? "" : DateTimeOffset.Parse(item.Date, CultureInfo.InvariantCulture)
                .ToLocalTime().ToString("yyyy-MM-dd HH:mm ", CultureInfo.InvariantCulture);
            Console.WriteLine($"- {date}{item.Title} [{string.Join(", ", item.Tags)}]");
            Console.WriteLine($"  {item.Summary}");
            Console.WriteLine($"  {item.Url}");
        }

        var update = await api.CheckUpdateAsync(server, ct);
        Console.WriteLine($"update: {update.State}");
        if (update.State == "available")
            Console.WriteLine($"  {update.Version} {update.Url}\n  {update.Notes}");
        return 0;
    }
}
