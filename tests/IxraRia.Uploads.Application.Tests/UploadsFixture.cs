using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using IxraRia.Analytics;
using IxraRia.Application;
using IxraRia.Application.ApplicationInfo;
using IxraRia.Application.ApplicationState;
using IxraRia.Application.Initialization;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Configuration.Instance;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Http;
using IxraRia.Domain.ApiArgs;
using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Exceptions;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.Services.ClientNotifications;
using IxraRia.Uploads.Application.UseCases;
using Directory = System.IO.Directory;

namespace IxraRia.Uploads.Application.Tests;

/// <summary>
/// The stand-in server on a free 127.0.0.1 port, and the services built as the program builds them: the configuration,
/// application and uploads dependency configs, with the program's instance options (/Profile, /BaseApplicationUrl, ...).
/// A small head config stands in for the Windows head: the printing service whose events the tests raise, the
/// unsupported printer status provider, and a result presenter that counts. Requests pass through a recorder that can
/// answer a server error instead; the client notification queue runs on a fake clock.
/// </summary>
public sealed class UploadsFixture : IAsyncLifetime
{
    public const string Email = "anna@harbor.example";
    public const string Password = "Harbor-2024!";
    public const long AccountId = 5001;
    public const long FolderId = 7002;

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixraria-uploads-tests-" + Guid.NewGuid().ToString("N"));

    public StandInServer.StandInServer Server { get; private set; } = null!;

    public RecordingHttpClient Requests { get; } = new();

    public TestPrintingService Printing { get; } = new();

    public CountingPresenter Presenter { get; } = new();

    public FakeTimeProvider QueueClock { get; } = new(DateTimeOffset.UtcNow);

    private string[] _args = [];

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        Server = await StandInServer.StandInServer.StartAsync("http://127.0.0.1:0", StandInServer.StandInServer.DefaultDataFile,
            Path.Combine(Folder, "server"));
        var server = Server.BaseUri.ToString().TrimEnd('/');
        _args =
        [
            "/EnableMultiInstance:true", $"/ApplicationInstanceId:{Guid.NewGuid()}", $"/Profile:{Path.Combine(Folder, "profile")}",
            $"/BaseApplicationUrl:{server}", $"/BaseAuthUrl:{server}", $"/BaseCableUrl:{server}",
        ];

        ApplicationInstanceContext.Initialize(ApplicationInstanceOptionsBuilder.BuildFromCommandLineArgs(_args));
        LogManager.Configure(ApplicationContext.AppData.LogFolder, new LogOptions());

        await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        await Server.DisposeAsync();
        LogManager.Release();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    public static T Get<T>() where T : notnull => ServiceContainer.Get<T>();

    public static AppState State => Get<IAppStateProvider>().CurrentState;

    /// <summary>Signs in (choosing the firm when the user has several), and waits for the session's uploads.</summary>
    public async Task SignInAsync(string email = Email, string password = Password, long? firmId = null)
    {
        await SignOutAsync();
        var login = Get<ILoginService>();
        var signedIn = await login.LogIn(new LoginArgs(email, password, 3600, null!));
        Assert.True(firmId is null ? signedIn : await login.ContinueLoginWithFirmId(firmId.Value));
        await Until(() => LoginScope.TryGet<IClientNotificationQueue>(out _));
    }

    /// <summary>Signs out if signed in, and waits until the session's scope is closed.</summary>
    public static async Task SignOutAsync()
    {
        if (State.AuthInfo.State == AuthState.LoggedIn)
        {
            await Get<ILoginService>().LogOut();
        }

        await Until(() => !LoginScope.TryGet<IUploadHistoryService>(out _));
    }

    /// <summary>Quits the application gracefully and starts it again on the same profile.</summary>
    public async Task RestartAsync()
    {
        await Get<IGracefulShutdown>().ShutdownAsync();
        ServiceContainer.Reset();
        await StartAsync();
    }

    /// <summary>A file in the test folder with the given content.</summary>
    public string File(string name, string content)
    {
        var path = Path.Combine(Folder, "files", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Starts an upload into the account's "Shared with client" folder, as the upload page does.</summary>
    public static async Task<UploadJob> StartUploadAsync(IUploadSource source, int totalUploadsCount = 1) =>
        await Get<StartUploadUseCase>().Run(new UploadJobArgs
        {
            AccountId = AccountId,
            AccountName = "Alder Holdings LLC",
            Directory = new Core.Domain.Entities.Directory { Id = FolderId, AccountId = AccountId, ParentId = 7001, Name = "Shared with client" },
            Source = source,
            FinalName = Path.GetFileName(source.OriginalPath),
            PathIds = [7001, FolderId],
            TotalUploadsCount = totalUploadsCount
        });

    public static Task UntilCompleted(UploadJob job, int seconds = 15) => Until(() => !job.IsIncomplete, seconds);

    /// <summary>The stand-in's document with this id, and the bytes of its blob.</summary>
    public (StandInServer.Doc Doc, string Content) ServerDocument(long id)
    {
        var doc = Server.State.Docs.Single(d => d.Id == id);
        return (doc, System.Text.Encoding.UTF8.GetString(Server.State.Blobs[doc.BlobId].Data!));
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            await Task.Delay(50);
        }
    }

    private async Task StartAsync()
    {
        ServiceContainer.AddConfig(new ConfigurationDependencyConfig(_args));
        ServiceContainer.AddConfig(new ApplicationDependencyConfig());
        ServiceContainer.AddConfig(new UploadsDependencyConfig());
        ServiceContainer.AddConfig(new TestHeadConfig(this));
        foreach (var descriptor in new StandInOverrides(this).Replacements)
        {
            ServiceContainer.Replace(descriptor);
        }

        ServiceContainer.Build();

        var initializer = Get<IApplicationInitializer>();
        await initializer.Start(CancellationToken.None);
        Assert.Null(initializer.State.Error);
        Assert.True(initializer.IsInitialized);
    }

    /// <summary>What the Windows head registers for the printer, and the presentation's result presenter.</summary>
    private sealed class TestHeadConfig(UploadsFixture fixture) : IDependencyConfig
    {
        public IServiceCollection Dependencies { get; } = new ServiceCollection()
            .AddSingleton<IPrintingService>(fixture.Printing)
            .AddSingleton<IPrinterStatusProvider, UnsupportedPrinterStatusProvider>()
            .AddSingleton<IClientNotificationResultPresenter>(fixture.Presenter);
    }

    /// <summary>
    /// The program's override mechanism (IDependencyOverrides): the release feed and the remote configuration are read
    /// from the stand-in, analytics events are dropped, requests pass the recorder and the queue runs on the fake clock.
    /// </summary>
    private sealed class StandInOverrides(UploadsFixture fixture) : IDependencyOverrides
    {
        public IReadOnlyList<ServiceDescriptor> Replacements { get; } =
        [
            ServiceDescriptor.Singleton<IUpdateConfigProvider>(new StandInUpdateConfigProvider(fixture.Server.BaseUri)),
            ServiceDescriptor.Singleton(new AppRemoteConfigLocation(new Uri(fixture.Server.BaseUri, "desktop/AppRemoteConfig_V1.json"), TimeSpan.FromDays(1))),
            ServiceDescriptor.Singleton<IAnalyticsService>(
                new AnalyticsService(new AnalyticsParametersBuilder("5.0.0", "Linux", "LanneTec", false), new DroppingAnalyticsQueue())),
            ServiceDescriptor.Singleton<IApiHttpClient>(fixture.Requests),
            ServiceDescriptor.Scoped(provider => ActivatorUtilities.CreateInstance<ClientNotificationQueue>(provider, (TimeProvider)fixture.QueueClock)),
        ];
    }

    private sealed class StandInUpdateConfigProvider(Uri server) : IUpdateConfigProvider
    {
        public UpdateConfig GetConfig() => UpdateConfig.FromBaseUrl(new Uri(server, "desktop/win/").ToString(), "WinReleaseInfo_V1.json");
    }

    private sealed class DroppingAnalyticsQueue : IAnalyticsEventQueue
    {
        public Task EnqueueAndFlushIfFullAsync(AnalyticsData data) => Task.CompletedTask;

        public Task SendImmediatelyAsync(AnalyticsBatch batch, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task FinalizeAsync() => Task.CompletedTask;
    }
}

/// <summary>The program's pooled client, recording each request's method, path and status; the next request to a path
/// can be answered with a server error instead of reaching the stand-in.</summary>
public sealed class RecordingHttpClient : IApiHttpClient
{
    private readonly PooledApiHttpClient _client = new();
    private readonly List<(string Method, string Path, HttpStatusCode Status)> _requests = [];
    private string? _failNextPathEnding;

    public IReadOnlyList<(string Method, string Path, HttpStatusCode Status)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public int Count(string pathEnding, HttpStatusCode status) =>
        Requests.Count(r => r.Path.EndsWith(pathEnding, StringComparison.Ordinal) && r.Status == status);

    public void FailNext(string pathEnding) => _failNextPathEnding = pathEnding;

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        HttpResponseMessage response;
        if (_failNextPathEnding is { } failing && path.EndsWith(failing, StringComparison.Ordinal))
        {
            _failNextPathEnding = null;
            response = new HttpResponseMessage(HttpStatusCode.InternalServerError)
            {
                RequestMessage = request,
                Content = new StringContent("{\"errors\":{\"general\":{\"reason\":\"internal_error\",\"message\":\"Something went wrong\"}}}",
                    System.Text.Encoding.UTF8, "application/json")
            };
        }
        else
        {
            response = await _client.SendAsync(request, cancellationToken);
        }

        lock (_requests) _requests.Add((request.Method.Method, path, response.StatusCode));
        return response;
    }
}

/// <summary>Stands in for the Windows printing service (007): the tests raise its job events.</summary>
public sealed class TestPrintingService : IPrintingService
{
    public event EventHandler<PrintEventArgs>? OnPrintStarted;
    public event EventHandler<PrintCompletedEventArgs>? OnPrintCompleted;
    public event EventHandler<PrintErrorEventArgs>? OnPrintError;

    public bool IsStarted { get; private set; }

    public void Start() => IsStarted = true;

    public void Stop() => IsStarted = false;

    public void CancelActiveJob(string jobKey) =>
        OnPrintError?.Invoke(this, new PrintErrorEventArgs(jobKey, new PrintJobAbortedException("The print job was cancelled.")));

    public bool IsJobKnown(string jobKey) => true;

    public void Print(string jobKey, string documentName) => OnPrintStarted?.Invoke(this, new PrintEventArgs(jobKey, documentName));

    public void Complete(string jobKey, string pdfPath) => OnPrintCompleted?.Invoke(this, new PrintCompletedEventArgs(jobKey, pdfPath));
}

public sealed class CountingPresenter : IClientNotificationResultPresenter
{
    public int Sent;
    public int Failed;

    public void ShowSent() => Interlocked.Increment(ref Sent);

    public void ShowFailed() => Interlocked.Increment(ref Failed);
}

[CollectionDefinition(Name)]
public sealed class UploadsCollection : ICollectionFixture<UploadsFixture>
{
    // The service container and the application context are process-wide: the tests run one after the other.
    public const string Name = "Uploads";
}
