// Stand-in server for local runs and the tests, bound to 127.0.0.1. It stands in for the product
// maker's own servers, which can't be had: the open-tracking server (TrackingStub.cs) and the
// follow-up scheduling server (FollowUpStub.cs); and the local Ollama AI server, which can't be
// installed here (OllamaStub.cs, under /ollama). Each stand-in maps its endpoints from a static
// extension method, so another file can add its own.
namespace JALLETO.Stubs;

public static class StubServer
{
    /// <summary>The tracking API key when none is given with --ApiKey; enter it in Settings > Tracking.</summary>
    public const string DefaultApiKey = "local-key";

    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var app = builder.Build();
        app.MapTrackingStub(app.Configuration["ApiKey"] ?? DefaultApiKey);
        app.MapFollowUpStub();
        app.MapOllamaStub();
        return app;
    }

    /// <summary>Builds and starts the server on <paramref name="url"/> (an http://127.0.0.1 address) and returns it running.</summary>
    public static WebApplication Start(string url, string apiKey = DefaultApiKey)
    {
        var app = Build(new[] { "--urls", url, "--ApiKey", apiKey });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
