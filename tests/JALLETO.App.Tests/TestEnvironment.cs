/*
 * Prepares the test process and provides a loopback HTTP stub. A module initializer creates a
 * temporary config folder and points XDG_CONFIG_HOME at it before any test runs, so settings files
 * land there. LocalHttpServer takes a port from FreePort, records each request's path and body,
 * and answers with whatever its handler returns for that path.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace JALLETO.App.Tests;

internal static class TestEnvironment
{
    /// <summary>The app keeps its files under ApplicationData: point it at a fresh folder before any store is touched.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "jalleto-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, which is how settings end
        // up under ConfigHome.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static int FreePort()
    {
        // Port 0 asks the OS for an unused port, and the listener is stopped right away so
        // HttpListener can bind that port next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>A small HTTP server on 127.0.0.1 that answers each request with the handler's (status, content type, body).</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    /// <summary>
    /// The background loop adds to this list while holding a lock on the list itself.
    /// </summary>
    public List<(string Path, string Body)> Requests { get; } = new();

    public LocalHttpServer(Func<string, string, (int Status, string ContentType, string Body)> handler)
    {
        BaseUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and the return then
                // ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(ctx.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                var path = ctx.Request.Url!.PathAndQuery;
                lock (Requests) Requests.Add((path, body));
                var (status, type, text) = handler(path, body);
                var bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
