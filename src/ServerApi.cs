/*
 * Wraps one shared HttpClient to make three kinds of GET against a ServerAddress: a
 * maintenance/status probe, a news feed fetch and an update manifest check. Each public method
 * turns its failures into a result record with a string state. It rethrows only cancellation that
 * the caller's token requested. Feed and manifest bodies go through ReadLimitedAsync, which caps
 * their size, and their text fields pass through Clean before they are returned. Dispose releases
 * the client.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace NinjaSagaEvo.Launcher;

/// <summary>
/// Reaches the public site only. Every request carries the launcher's User-Agent.
/// </summary>
internal sealed partial class ServerApi : IDisposable
{
    /// <summary>
    /// Byte cap for the news feed body. ReadLimitedAsync enforces it on the declared Content-Length
    /// and again on the bytes actually read.
    /// </summary>
    private const int MaxFeedBytes = 1_000_000;
    private const int MaxUpdateBytes = 64_000;
    /// <summary>
    /// Shared by every request and released only by Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public ServerApi()
    {
        // Cookies are off, so no state carries between requests. Pooled connections are replaced
        // after two minutes, and connecting alone may take up to six of the ten request seconds.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            ConnectTimeout = TimeSpan.FromSeconds(6),
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            UseCookies = false,
        };
        // When this timeout fires, HttpClient throws a TaskCanceledException while the caller's
        // token is not cancelled. The exception filters below then report offline or error instead
        // of rethrowing.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgentToken);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// HttpStatus is 0 when no response arrived. LatencyMs times only the request whose code was
    /// classified.
    /// </summary>
    public sealed record StatusResult(string State, int HttpStatus, long LatencyMs);

    /// <summary>
    /// Maintenance signalling, in priority order:
    ///   1. public/api/v1/up/ -> 503   (server's API maintenance contract)
    ///   2. homepage          -> 503   (operator put the whole site in maintenance)
    /// The homepage is only asked when the up endpoint answers 404 or 405.
    /// </summary>
    public async Task<StatusResult> CheckStatusAsync(ServerAddress server, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // ResponseHeadersRead avoids downloading the body, since only the status code is used.
            using (var resp = await _http.GetAsync(server.Page("up"), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                int code = (int)resp.StatusCode;
                // Example: up answers 200 → online, 503 → maintenance, 401 → offline under strict
                // rules. A 404 or 405 falls through to the homepage.
                if (code is not 404 and not 405)
                    return new StatusResult(Classify(code, strict: true), code, sw.ElapsedMilliseconds);
            }
            // Restarted so the latency reflects the homepage request alone.
            sw.Restart();
            using var home = await _http.GetAsync(server.Base, HttpCompletionOption.ResponseHeadersRead, ct);
            int homeCode = (int)home.StatusCode;
            // Non-strict: a homepage 403 still counts as online, while 502 is offline.
            return new StatusResult(Classify(homeCode, strict: false), homeCode, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // DNS, connection, TLS and timeout failures all land here with status 0.
            return new StatusResult("offline", 0, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// 503 is checked first, so it reads as maintenance even though it is also a 5xx code.
    /// </summary>
    private static string Classify(int code, bool strict)
    {
        if (code == 503) return "maintenance";
        if (code is >= 200 and < 400) return "online";
        if (strict || code >= 500) return "offline";
        return "online"; // e.g. 404/403 from an otherwise alive site
    }

    public sealed record NewsItem(string Title, string Url, string? Date, string Summary, string[] Tags);
    /// <summary>
    /// State is ok, empty, unavailable or error.
    /// </summary>
    public sealed record NewsResult(string State, NewsItem[] Items);

    /// <summary>
    /// Fetches the news feed and turns its items into plain-text entries.
    /// </summary>
    public async Task<NewsResult> GetNewsAsync(ServerAddress server, int max, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(server.Page("news/feed.xml"),
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return new NewsResult("unavailable", Array.Empty<NewsItem>());
            var body = await ReadLimitedAsync(resp, MaxFeedBytes, ct);
            // Malformed XML or an oversized body throws here and becomes "error".
            var items = ParseFeed(body, server, max);
            return new NewsResult(items.Length > 0 ? "ok" : "empty", items);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return new NewsResult("error", Array.Empty<NewsItem>()); }
    }

    internal static NewsItem[] ParseFeed(byte[] body, ServerAddress server, int max)
    {
        // DTDs are rejected and no resolver is set, so entity declarations and external references
        // in the feed are not processed.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 4_000_000,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
        using var reader = XmlReader.Create(new MemoryStream(body), settings);
        var doc = XDocument.Load(reader);
        var list = new List<NewsItem>();
        // Matches elements named item in no namespace, at any depth.
        foreach (var it in doc.Descendants("item"))
        {
            string title = Clean(it.Element("title")?.Value, 140);
            string link = (it.Element("link")?.Value ?? "").Trim();
            // Items without a usable title are dropped and do not count toward max.
            if (title.Length == 0) continue;
            // A missing, relative or non-http(s) link is replaced by the site's news page.
            if (!IsWebUrl(link)) link = server.Page("news").AbsoluteUri;
            string? date = ParseRssDate(it.Element("pubDate")?.Value);
            string summary = Clean(it.Element("description")?.Value, 220);
            // Keeps at most three non-empty categories, each cut to 24 characters.
            var tags = it.Elements("category").Select(c => Clean(c.Value, 24))
                .Where(t => t.Length > 0).Take(3).ToArray();
            list.Add(new NewsItem(title, link, date, summary, tags));
            if (list.Count >= max) break;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns null for blank or unparseable input. Otherwise it returns a round-trippable string
    /// that keeps the source offset, for example "+0200" becomes "+02:00".
    /// </summary>
    internal static string? ParseRssDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // HTTP dates and feed sources vary slightly in their offset spelling. Normalise a
        // terminal four-digit offset, then parse with the invariant culture;
        // display-local conversion happens when the value is shown.
        var normalised = RfcOffset().Replace(value.Trim(), "$1:$2")
            .Replace(" GMT", " +00:00", StringComparison.Ordinal)
            .Replace(" UTC", " +00:00", StringComparison.Ordinal);
        // " GMT" and " UTC" were already rewritten to " +00:00" so that the invariant parse sees a
        // numeric offset.
        return DateTimeOffset.TryParse(normalised,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var dt)
            ? dt.ToString("yyyy-MM-ddTHH:mm:sszzz",
                System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// State is none, current, available or error. Url is set only when available.
    /// </summary>
    public sealed record UpdateResult(string State, string? Version, string? Url, string? Notes);

    /// <summary>
    /// Reads public/downloads/windows/latest.json. 404 => no release yet.
    /// Anything unparseable => "error". A newer version only yields a download link:
    /// an https URL, a local http URL on the server's own origin, a plain .exe file in
    /// the downloads folder, or else the downloads page.
    /// </summary>
    public async Task<UpdateResult> CheckUpdateAsync(ServerAddress server, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(server.Page("downloads/windows/latest.json"),
                HttpCompletionOption.ResponseHeadersRead, ct);
            // 404 means no release is published and is checked before the generic failure branch.
            if (resp.StatusCode == HttpStatusCode.NotFound) return new UpdateResult("none", null, null, null);
            if (!resp.IsSuccessStatusCode) return new UpdateResult("error", null, null, null);
            var body = await ReadLimitedAsync(resp, MaxUpdateBytes, ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only JSON string values are kept, so a numeric "version" becomes null and the result
            // is "error".
            string? version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string? url = root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            string? file = root.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            string? notes = root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String ? Clean(n.GetString(), 280) : null;
            // The launcher's own version must also parse, or the check reports error.
            if (!TryVersion(version, out var remote) || !TryVersion(AppInfo.Version, out var local))
                return new UpdateResult("error", null, null, null);
            // Example: remote "v1.2" → 1.2.0 and local 1.2.0 → current. Equal versions never offer
            // an update.
            if (remote <= local) return new UpdateResult("current", version, null, null);
            if (!IsAllowedDownload(server, url))
            {
                // Fall back to a plain installer file name inside the downloads folder.
                url = file is not null && SetupFileName().IsMatch(file)
                    ? server.Page("downloads/windows/" + file).AbsoluteUri
                    : null;
            }
            // The built file URL must itself pass the scheme and origin test. If nothing passes,
            // the downloads page is used unchecked.
            if (!IsAllowedDownload(server, url))
                url = server.Page("downloads").AbsoluteUri;
            return new UpdateResult("available", version, url, notes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return new UpdateResult("error", null, null, null); }
    }

    /// <summary>
    /// Accepts plain versions with an optional leading "v", a pre-release or build suffix
    /// ("0.0.0-dev.20260521010019") and a single number ("5" is read as 5.0).
    /// </summary>
    internal static bool TryVersion(string? s, out Version version)
    {
        // Assigned first so the out value is defined on every false return.
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        var text = s.Trim().TrimStart('v', 'V');
        // cut > 0 ignores a leading separator, so "-1" stays whole and then fails to parse.
        int cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut > 0) text = text[..cut];
        // Example: "5" → "5.0"; "v1.4.2-beta+7" → "1.4.2".
        if (!Version.TryParse(text.Contains('.') ? text : text + ".0", out var parsed)) return false;
        // A missing build (-1) becomes 0 and any revision is dropped, so 1.2 equals 1.2.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }

    /// <summary>
    /// https is accepted from any host. Plain http passes only when the server itself is cleartext
    /// and SameOrigin accepts the URI.
    /// </summary>
    private static bool IsAllowedDownload(ServerAddress server, string? url)
    {
        return url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps ||
             (uri.Scheme == Uri.UriSchemeHttp && server.IsCleartext && server.SameOrigin(uri)));
    }

    internal static bool IsWebUrl(string? s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Example: "&lt;p&gt;Hi&amp;amp;  there&lt;/p&gt;" → " Hi&amp;amp;  there " → "Hi&amp;  there"
    /// → "Hi&amp; there". Over max, the text keeps max-1 characters plus "…", so the result never
    /// exceeds max.
    /// </summary>
    private static string Clean(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Tags are stripped before decoding. Encoded markup such as "&lt;b&gt;" therefore survives
        // as visible text.
        var t = WebUtility.HtmlDecode(Tags().Replace(s, " "));
        t = Spaces().Replace(t, " ").Trim();
        return t.Length <= max ? t : t[..(max - 1)].TrimEnd() + "…";
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage resp, int limit, CancellationToken ct)
    {
        // Early rejection from the header alone. The loop below still counts bytes because the
        // header may be absent or wrong.
        if (resp.Content.Headers.ContentLength is { } len && len > limit)
            throw new InvalidDataException("response too large");
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        // The stream yields decompressed bytes, so the limit applies after automatic
        // decompression.
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // A body of exactly limit bytes is accepted.
            if (ms.Length + n > limit) throw new InvalidDataException("response too large");
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Anchored at the end: "+0530" → "+05:30" via the "$1:$2" replacement.
    /// </summary>
    [GeneratedRegex(@"([+-]\d{2})(\d{2})$")]
    private static partial Regex RfcOffset();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}\.exe$")]
    private static partial Regex SetupFileName();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
