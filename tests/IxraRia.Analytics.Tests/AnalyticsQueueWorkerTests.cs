using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using IxraRia.Common.Logging;

namespace IxraRia.Analytics.Tests;

public sealed class AnalyticsQueueWorkerTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<HttpStatusCode> _answers = new();
    private readonly BlockingCollection<string> _bodies = new();
    private readonly Uri _endpoint;

    public AnalyticsQueueWorkerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _endpoint = new Uri($"http://127.0.0.1:{port}/collect/");
        _listener.Prefixes.Add(_endpoint.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using (var reader = new StreamReader(context.Request.InputStream))
                _bodies.Add(await reader.ReadToEndAsync());
            context.Response.StatusCode = (int)(_answers.TryDequeue(out var answer) ? answer : HttpStatusCode.NoContent);
            context.Response.Close();
        }
    }

    private (AnalyticsService Service, AnalyticsQueueWorker Worker) Create(int maxBatchSize)
    {
        var worker = new AnalyticsQueueWorker(
            new AnalyticsClientOptions { Endpoint = _endpoint, MaxBatchSize = maxBatchSize, RequestTimeout = TimeSpan.FromSeconds(5) },
            "IxraRia-tests",
            new AnalyticsServicePolicy { SendInterval = TimeSpan.FromHours(1), RetryDelays = [TimeSpan.FromMilliseconds(50)] },
            LogManager.GetCustomLogger("Analytics"));
        var service = new AnalyticsService(new AnalyticsParametersBuilder("4.12.0", "Windows", "LanneTec", false), worker);
        return (service, worker);
    }

    private string NextBody() =>
        _bodies.TryTake(out var body, TimeSpan.FromSeconds(10)) ? body : throw new TimeoutException("No request reached the endpoint.");

    [Fact]
    public async Task A_full_batch_is_sent_again_after_a_server_error()
    {
        var (service, worker) = Create(maxBatchSize: 2);
        _answers.Enqueue(HttpStatusCode.ServiceUnavailable);

        service.SetUserIdentity(new AnalyticsUserIdentity(11, 22, 33));
        service.LogGoToUpload("home");
        service.LogUploadAction(UploadActionType.UploadPrinter, 1, ".pdf", isSuccess: true);

        var first = NextBody();
        var retried = NextBody();
        Assert.Equal(first, retried);
        Assert.Contains("\"go_to_upload\"", retried);
        Assert.Contains("\"upload_printer\"", retried);
        Assert.Contains("\"firm_id\":22", retried);

        await worker.FinalizeAsync();
    }

    [Fact]
    public async Task A_rejected_batch_is_dropped_and_finalizing_sends_what_waits()
    {
        var (service, worker) = Create(maxBatchSize: 1);
        _answers.Enqueue(HttpStatusCode.BadRequest);

        service.LogHelpAction();
        Assert.Contains("\"help\"", NextBody());

        var (second, secondWorker) = Create(maxBatchSize: 10);
        second.LogReportProblemSent(isSuccess: true);
        await secondWorker.FinalizeAsync();

        Assert.Contains("\"report_problem_sent\"", NextBody());
        Assert.Empty(_bodies);
        await worker.FinalizeAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
