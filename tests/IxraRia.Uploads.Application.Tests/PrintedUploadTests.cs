using IxraRia.Application.ApplicationState;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Printer.External.Shared;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;
using IxraRia.Uploads.Application.Services;
using static IxraRia.Uploads.Application.Tests.UploadsFixture;

namespace IxraRia.Uploads.Application.Tests;

[Collection(UploadsCollection.Name)]
public class PrintedUploadTests(UploadsFixture fixture) : IAsyncLifetime
{
    public Task InitializeAsync() => fixture.SignInAsync();

    public Task DisposeAsync() => SignOutAsync();

    [Fact]
    public async Task A_print_left_unfinished_at_sign_out_is_uploaded_as_its_pdf_after_the_next_sign_in()
    {
        Assert.True(fixture.Printing.IsStarted);
        var received = new List<PrintedDocument>();
        Get<IPrintingClientService>().PrintedDocumentReceived += (_, document) => received.Add(document);

        fixture.Printing.Print("41_job.xps", "Quarterly report.pdf");
        var document = Assert.Single(received);
        // The upload page starts it where the user chose; it waits for the print job's PDF.
        var job = await StartUploadAsync(document);
        Assert.Equal("Quarterly report.pdf", job.FinalName);
        await Until(() => job.Status == UploadJobStatus.UploadingBlob);

        await SignOutAsync();
        Assert.True(job.IsIncomplete);
        Assert.False(fixture.Printing.IsStarted);

        await fixture.SignInAsync();
        var restarted = Get<IUploadHistoryService>().GetJob(job.Id);
        await Until(() => restarted.Status == UploadJobStatus.UploadingBlob);
        // A job the history already follows is not handed to the upload page again.
        fixture.Printing.Print("41_job.xps", "Quarterly report.pdf");
        Assert.Single(received);

        fixture.Printing.Complete("41_job.xps", fixture.File("Quarterly report.pdf", "%PDF-1.7 quarterly"));
        await UntilCompleted(restarted);

        Assert.Equal(UploadJobStatus.Finished, restarted.Status);
        var (doc, content) = fixture.ServerDocument(restarted.UploadedDocument!.Id);
        Assert.Equal(("Quarterly report.pdf", AccountId, FolderId, "%PDF-1.7 quarterly"), (doc.Name, doc.ClientId, doc.DocDirId, content));
        Assert.False(File.Exists(((PrintedDocument)restarted.Source).TempPath), "the uploaded PDF is cleaned up");
    }

    [Fact]
    public async Task An_upload_left_unfinished_by_a_quit_restarts_when_the_session_is_restored_at_start()
    {
        var document = new PrintedDocument("43_job.xps", "Payslip");
        document.Initialize(fixture.Printing);
        var job = await StartUploadAsync(document);

        await fixture.RestartAsync();

        Assert.Equal(AuthState.LoggedIn, State.AuthInfo.State);
        var restarted = Get<IUploadHistoryService>().GetJob(job.Id);
        await Until(() => restarted.Status == UploadJobStatus.UploadingBlob && fixture.Printing.IsStarted);
        fixture.Printing.Complete("43_job.xps", fixture.File("Payslip.pdf", "%PDF-1.7 payslip"));
        await UntilCompleted(restarted);
        Assert.Equal("%PDF-1.7 payslip", fixture.ServerDocument(restarted.UploadedDocument!.Id).Content);
    }

    [Fact]
    public async Task A_cancelled_print_fails_its_upload_with_the_abort_code()
    {
        var document = new PrintedDocument("42_job.xps", "Draft");
        document.Initialize(fixture.Printing);
        var job = await StartUploadAsync(document);

        document.Cancel();
        await UntilCompleted(job);

        Assert.Equal((UploadJobStatus.Unsuccessful, UploadErrorCodes.PrintJobAborted, false), (job.Status, job.ErrorInfo, job.IsValidationError));
    }

    [Fact]
    public async Task The_printer_card_reads_the_pipeline_from_the_status_provider()
    {
        // The unsupported platform's provider reports no component: nothing to warn about.
        Assert.True((await Get<IPrinterHealthStatusService>().GetPrinterHealthStatusAsync()).IsHealthy);
        Assert.False(PrinterHealthStatus.Unknown.IsHealthy);

        var status = PrinterHealthStatus.From(new PrinterStatus(new Dictionary<string, PrinterComponentInfo>
        {
            ["Printer"] = PrinterComponentInfo.Normal,
            ["Port"] = PrinterComponentInfo.Misconfigured("Unexpected printer port"),
            ["LegacyPrinter"] = PrinterComponentInfo.Warning("LanneTec Printer (old)"),
        }));

        Assert.Equal((true, true, false), (status.IsMisconfigured, status.HasWarnings, status.IsHealthy));
        Assert.Equal(["LanneTec Printer (old)"], status.Warnings);
    }
}
