using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NinjaSagaEvo.Launcher.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers each path from Routes, 404 otherwise,
/// and notes the paths it was asked.
/// </summary>
internal sealed class Site : IDisposable
{
    private readonly HttpListener _listener = new();

    public Site()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(root);
        _listener.Start();
        ServerAddress.TryParse(root, out var address);
        Address = address!;
        _ = Serve();
    }

    public ServerAddress Address { get; }
    public Dictionary<string, (int Code, string Body)> Routes { get; } = new();
    public List<string> Asked { get; } = new();

    private async Task Serve()
    {
        while (true)
        {
            var ctx = await _listener.GetContextAsync();
            var path = ctx.Request.Url!.AbsolutePath;
            lock (Asked) Asked.Add(path);
            var (code, body) = Routes.GetValueOrDefault(path, (404, ""));
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentLength64 = bytes.Length;
            try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); }
            catch (HttpListenerException) { } // the client stopped reading, as the size limit does
        }
    }

    public void Dispose() => _listener.Close();
}
