using System.Diagnostics.CodeAnalysis;

namespace NinjaSagaEvo.Launcher;

/// <summary>
/// The site's root address. Only https is accepted, or plain http to a loopback host for a local
/// server, so nothing the launcher asks or offers travels in clear text over a network.
/// </summary>
internal sealed class ServerAddress
{
    private ServerAddress(Uri root) => Base = root;

    /// <summary>The site's root, always ending in "/", so that pages resolve beneath it.</summary>
    public Uri Base { get; }

    public bool IsCleartext => Base.Scheme == Uri.UriSchemeHttp;

    /// <summary>"up" names the API's up endpoint under the web root; other paths resolve as given.</summary>
    public Uri Page(string path) => new(Base, path == "up" ? "api/v1/up/" : path);

    public bool SameOrigin(Uri uri) =>
        Uri.Compare(uri, Base, UriComponents.SchemeAndServer, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;

    public static bool TryParse(string? text, [NotNullWhen(true)] out ServerAddress? address)
    {
        address = null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return false;
        var root = uri.GetLeftPart(UriPartial.Path);
        address = new ServerAddress(new Uri(root.EndsWith('/') ? root : root + "/"));
        return true;
    }
}
