using System.Net;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.Services;
using IxraRia.Uploads.Application.UseCases;
using static IxraRia.Uploads.Application.Tests.UploadsFixture;

namespace IxraRia.Uploads.Application.Tests;

[Collection(UploadsCollection.Name)]
public class UploadTests(UploadsFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => fixture.SignInAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task Two_local_files_become_documents_with_their_bytes_in_the_account_folder()
    {
        var jobs = new[]
        {
            await StartUploadAsync(new LocalDocument(fixture.File("Invoice March.txt", "invoice: 120.00")), totalUploadsCount: 2),
            await StartUploadAsync(new LocalDocument(fixture.File("Receipt.csv", "item,amount\npaper,4.50\n")), totalUploadsCount: 2),
        };
        foreach (var job in jobs) await UntilCompleted(job);

        Assert.All(jobs, job => Assert.Equal(UploadJobStatus.Finished, job.Status));
        var (invoice, invoiceContent) = fixture.ServerDocument(jobs[0].UploadedDocument!.Id);
        var (receipt, receiptContent) = fixture.ServerDocument(jobs[1].UploadedDocument!.Id);
        Assert.Equal(("Invoice March.txt", AccountId, FolderId, "invoice: 120.00"), (invoice.Name, invoice.ClientId, invoice.DocDirId, invoiceContent));
        Assert.Equal(("Receipt.csv", AccountId, FolderId, "item,amount\npaper,4.50\n"), (receipt.Name, receipt.ClientId, receipt.DocDirId, receiptContent));
    }

    [Fact]
    public async Task A_file_the_validation_refuses_fails_with_its_code_and_is_not_sent()
    {
        var blocked = await StartUploadAsync(new LocalDocument(fixture.File("setup.exe", "MZ")));
        var empty = await StartUploadAsync(new LocalDocument(fixture.File("empty.txt", "")));
        var missing = new LocalDocument(Path.Combine(fixture.Folder, "gone.txt"));
        var gone = await StartUploadAsync(missing);
        await UntilCompleted(blocked);
        await UntilCompleted(empty);
        await UntilCompleted(gone);

        Assert.Equal((UploadJobStatus.Unsuccessful, UploadErrorCodes.UnsupportedFormat, true), (blocked.Status, blocked.ErrorInfo, blocked.IsValidationError));
        Assert.Equal((UploadErrorCodes.EmptyFile, true), (empty.ErrorInfo, empty.IsValidationError));
        // A file that is gone is a failure, not a refusal the user could act on.
        Assert.Equal((UploadErrorCodes.FileNotFound, false), (gone.ErrorInfo, gone.IsValidationError));
        Assert.DoesNotContain(fixture.Server.State.Docs, d => d.Name is "setup.exe" or "empty.txt" or "gone.txt");
    }

    [Fact]
    public async Task A_failed_upload_retried_succeeds()
    {
        fixture.Requests.FailNext("/documents/batch_create");
        var job = await StartUploadAsync(new LocalDocument(fixture.File("Statement.txt", "statement")));
        await UntilCompleted(job);
        Assert.Equal((UploadJobStatus.Unsuccessful, UploadErrorCodes.ServerError), (job.Status, job.ErrorInfo));

        // As the failed row does: the job leaves the history and is retried.
        Get<IUploadHistoryService>().RemoveJob(job.Id);
        Get<RetryUploadUseCase>().Run(job);
        await UntilCompleted(job);

        Assert.Equal(UploadJobStatus.Finished, job.Status);
        Assert.Same(job, Get<IUploadHistoryService>().GetJob(job.Id));
        Assert.Equal("statement", fixture.ServerDocument(job.UploadedDocument!.Id).Content);
        Assert.Single(fixture.Server.State.Docs, d => d.Name == "Statement.txt");
    }

    [Fact]
    public async Task The_history_lists_finished_and_failed_uploads_after_a_restart()
    {
        var finished = await StartUploadAsync(new LocalDocument(fixture.File("Kept.txt", "kept")));
        var failed = await StartUploadAsync(new LocalDocument(fixture.File("virus.bat", "echo")));
        await UntilCompleted(finished);
        await UntilCompleted(failed);
        var historyFile = UploadsHistoryStorageFactory.HistoryFilePath(Get<IUserInfo>());

        await fixture.RestartAsync();
        await fixture.SignInAsync();

        var history = Get<IUploadHistoryService>().GetUploadHistory();
        var finishedAgain = Assert.Single(history, job => job.Id == finished.Id);
        var failedAgain = Assert.Single(history, job => job.Id == failed.Id);
        Assert.Equal((UploadJobStatus.Finished, finished.UploadedDocument!.Id, "Kept.txt"),
            (finishedAgain.Status, finishedAgain.UploadedDocument!.Id, finishedAgain.FinalName));
        Assert.Equal((UploadJobStatus.Unsuccessful, UploadErrorCodes.UnsupportedFormat), (failedAgain.Status, failedAgain.ErrorInfo));
        Assert.IsType<LocalDocument>(finishedAgain.Source);

        // In the profile's folder, as the storage writes it: the snapshot and its journal read back the same jobs.
        Assert.Equal(Path.Combine(fixture.Folder, "profile"), Path.GetFullPath(Path.Combine(historyFile, "..", "..", "..", "..")));
        Assert.EndsWith(Path.Combine("uploads", "history.data"), historyFile);
        var stored = new UploadHistoryStorage(historyFile, new UploadHistoryJournal(historyFile)).Load();
        Assert.Contains(stored, job => job.Id == finished.Id && job.Status == UploadJobStatus.Finished);
        Assert.Contains(stored, job => job.Id == failed.Id && job.Status == UploadJobStatus.Unsuccessful);
    }
}
