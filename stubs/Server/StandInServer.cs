// Stand-in for the service's server: builds and starts it (from the command line, or in-process for tests).
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace IxraRia.StandInServer;

/// <summary>The stand-in server, started in-process: <c>await using var server = await StandInServer.StartAsync("http://127.0.0.1:0", seed, stateDir);</c></summary>
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app, ServerState state, Uri baseUri)
    {
        _app = app;
        State = state;
        BaseUri = baseUri;
    }

    /// <summary>Where it listens, e.g. http://127.0.0.1:5080/ (port 0 in the url picks a free one).</summary>
    public Uri BaseUri { get; }

    public ServerState State { get; }

    /// <summary>The seed file beside the server's assembly.</summary>
    public static string DefaultDataFile => Path.Combine(AppContext.BaseDirectory, "seed.json");

    public static async Task<StandInServer> StartAsync(string url, string dataFile, string stateDir)
    {
        var (app, state) = Build(["--urls", url], dataFile, stateDir);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInServer(app, state, new Uri(address.Replace("[::]", "127.0.0.1") + "/"));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static (WebApplication App, ServerState State) Build(string[] args, string dataFile, string stateDir)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.TimestampFormat = "HH:mm:ss ";
        });
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 1L << 30);
        // the v1 blob upload is a multipart form: let it carry the client's largest file (200 MB) as well
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
        var app = builder.Build();

        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("StandIn");
        var state = new ServerState(Seed.Load(dataFile), stateDir, logger);
        var hub = new CableHub(state, logger);

        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiError e) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                await Json.Result(e.ToJson(), e.Status).ExecuteAsync(context);
            }
            catch (Exception e) when (!context.Response.HasStarted && e is not OperationCanceledException)
            {
                logger.LogError(e, "{Method} {Path} failed", context.Request.Method, context.Request.Path);
                context.Response.Clear();
                await Json.Result(new ApiError(500, "internal_error", e.Message).ToJson(), 500).ExecuteAsync(context);
            }

            logger.LogInformation("{Method} {Path}{Query} -> {Status}", context.Request.Method, context.Request.Path,
                context.Request.QueryString, context.Response.StatusCode);
        });
        Endpoints.Map(app, state, hub);
        logger.LogInformation("Stand-in server: data {DataFile}, state {StateDir}", dataFile, stateDir);
        return (app, state);
    }
}
