using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;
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
using IxraRia.TestSupport;

namespace IxraRia.Uploads.Application.Tests;

/// <summary>
/// The stand-in server and the services built as the program builds them (<see cref="StandInAppFixture"/>): the
/// configuration, application and uploads dependency configs. A small head config stands in for the Windows head: the
/// printing service whose events the tests raise, the unsupported printer status provider, and a result presenter that
/// counts. Requests pass through a recorder that can answer a server error instead; the client notification queue runs
/// on a fake clock.
/// </summary>
public sealed class UploadsFixture() : StandInAppFixture("uploads")
{
    public const long AccountId = 5001;
    public const long FolderId = 7002;

    public RecordingHttpClient Requests { get; } = new();

    public TestPrintingService Printing { get; } = new();

    public CountingPresenter Presenter { get; } = new();

    public FakeTimeProvider QueueClock { get; } = new(DateTimeOffset.UtcNow);

    protected override IEnumerable<IDependencyConfig> Configs => [new UploadsDependencyConfig(), new TestHeadConfig(this)];

    /// <summary>The stand-in's feeds and analytics; requests pass the recorder and the queue runs on the fake clock.</summary>
    protected override IEnumerable<ServiceDescriptor> Replacements =>
    [
        .. base.Replacements,
        ServiceDescriptor.Singleton<IApiHttpClient>(Requests),
        ServiceDescriptor.Scoped(provider => ActivatorUtilities.CreateInstance<ClientNotificationQueue>(provider, (TimeProvider)QueueClock)),
    ];

    /// <summary>Signs in (choosing the firm when the user has several), and waits for the session's uploads.</summary>
    public async Task SignInAsync(string email = Email, string password = Password, long? firmId = null)
    {
        await SignOutAsync();
        var login = Get<ILoginService>();
        var signedIn = await login.LogIn(new LoginArgs(email, password, 3600, null!));
        Assert.True(firmId is null ? signedIn : await login.ContinueLoginWithFirmId(firmId.Value));
        await Until(() => LoginScope.TryGet<IClientNotificationQueue>(out _));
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

    /// <summary>What the Windows head registers for the printer, and the presentation's result presenter.</summary>
    private sealed class TestHeadConfig(UploadsFixture fixture) : IDependencyConfig
    {
        public IServiceCollection Dependencies { get; } = new ServiceCollection()
            .AddSingleton<IPrintingService>(fixture.Printing)
            .AddSingleton<IPrinterStatusProvider, UnsupportedPrinterStatusProvider>()
            .AddSingleton<IClientNotificationResultPresenter>(fixture.Presenter);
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
