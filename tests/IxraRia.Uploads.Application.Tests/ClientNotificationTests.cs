using System.Net;
using IxraRia.Application.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using static IxraRia.Uploads.Application.Tests.UploadsFixture;

namespace IxraRia.Uploads.Application.Tests;

[Collection(UploadsCollection.Name)]
public class ClientNotificationTests(UploadsFixture fixture) : IAsyncLifetime
{
    private const string NotifyPath = "/documents/batch_notify_client";

    public Task InitializeAsync() => fixture.SignInAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task A_batch_reaches_the_server_once_and_is_retried_after_a_server_error()
    {
        var documentId = await UploadedDocumentAsync("Notice.txt");
        var (sent, failed, shown) = (Sent(), Count(HttpStatusCode.InternalServerError), fixture.Presenter.Sent);
        var queue = Get<IClientNotificationQueue>();

        fixture.Requests.FailNext(NotifyPath);
        queue.Enqueue(AccountId, documentId);
        Assert.True(queue.IsQueued(documentId));

        // The 30 s window, then the retry the server error asks for, pass on the queue's clock.
        await AdvanceUntil(() => Sent() > sent);
        fixture.QueueClock.Advance(TimeSpan.FromMinutes(10));
        await Task.Delay(300);

        Assert.Equal((sent + 1, failed + 1, shown + 1), (Sent(), Count(HttpStatusCode.InternalServerError), fixture.Presenter.Sent));
        Assert.False(queue.IsQueued(documentId));
        Assert.Equal("sent", fixture.Server.State.Docs.Single(d => d.Id == documentId).NotificationState);
        // The announced row reads its state back from the server.
        await Until(() => Get<IUploadHistoryService>().GetUploadHistory()
            .Any(job => job.UploadedDocument?.Id == documentId && job.UploadedDocument.NotificationState == "sent"));
    }

    [Fact]
    public async Task An_upload_is_announced_to_the_client_when_notify_clients_is_on()
    {
        var settings = Get<IUserSettingsService>();
        var preferences = settings.GetUserPreferences();
        preferences.InformClientsAboutUpload = true;
        settings.SetUserPreferences(preferences);

        var documentId = await UploadedDocumentAsync("Announced.txt");

        Assert.True(Get<IClientNotificationQueue>().IsQueued(documentId));
    }

    [Fact]
    public async Task Sign_out_sends_the_queued_batch_before_the_session_ends()
    {
        var documentId = await UploadedDocumentAsync("Letter.txt");
        var sent = Sent();

        Get<IClientNotificationQueue>().Enqueue(AccountId, documentId);
        await SignOutAsync();

        Assert.Equal(sent + 1, Sent());
        Assert.Equal("sent", fixture.Server.State.Docs.Single(d => d.Id == documentId).NotificationState);
    }

    [Fact]
    public async Task Shutdown_sends_the_queued_batch()
    {
        var documentId = await UploadedDocumentAsync("Minutes.txt");
        var sent = Sent();

        Get<IClientNotificationQueue>().Enqueue(AccountId, documentId);
        await fixture.RestartAsync();

        Assert.Equal(sent + 1, Sent());
        Assert.Equal("sent", fixture.Server.State.Docs.Single(d => d.Id == documentId).NotificationState);
    }

    private int Sent() => Count(HttpStatusCode.NoContent);

    private int Count(HttpStatusCode status) => fixture.Requests.Count(NotifyPath, status);

    private async Task<long> UploadedDocumentAsync(string name)
    {
        var job = await StartUploadAsync(new LocalDocument(fixture.File(name, name)));
        await UntilCompleted(job);
        Assert.Equal(UploadJobStatus.Finished, job.Status);
        return job.UploadedDocument!.Id;
    }

    private async Task AdvanceUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            fixture.QueueClock.Advance(TimeSpan.FromSeconds(30));
            await Task.Delay(100);
        }
    }
}
