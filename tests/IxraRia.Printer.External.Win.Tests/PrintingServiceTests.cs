using IxraRia.Printer.External.Shared;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Exceptions;

namespace IxraRia.Printer.External.Win.Tests;

public sealed class PrintingServiceTests : IDisposable
{
    private static readonly byte[] Xps = [0x50, 0x4B, 0x03, 0x04, 0x14, 0x00];

    private readonly PrintFolders _folders = new();

    [Fact]
    public async Task A_dropped_job_is_announced_then_converted_and_its_pdf_handed_on()
    {
        var converter = new ScriptedConverter(XpsToPdfConversionOutcome.Converted);
        var service = _folders.CreateService(converter);
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_7", 7, "Invoice 2024.pdf");
        // The port monitor writes the completed file only after the job has spooled; the two
        // watchers raise their events on their own threads.
        await WaitUntil(() => events.All.Count == 1);
        _folders.DropCompleted("job_7", 7, "Invoice 2024.pdf", Xps);

        var completed = Assert.IsType<PrintCompletedEventArgs>(await events.Ended());
        var started = Assert.IsType<PrintEventArgs>(events.All[0]);
        Assert.Equal(("7_job_7.xps", "Invoice 2024.pdf"), (started.JobKey, started.DocumentName));
        Assert.Equal("7_job_7.xps", completed.JobKey);
        Assert.Equal(Path.Combine(_folders.PdfFolder, "7_job_7.xps", "Invoice 2024.pdf"), completed.DocumentPath);
        Assert.True(File.Exists(completed.DocumentPath));
        Assert.False(completed.UsedRasterization);
        Assert.Equal((false, PrintingTimeouts.XpsToPdfFirstAttempt), Assert.Single(converter.Calls));

        // The job's markers go once it is handed on; its XPS is kept for support.
        await WaitUntil(() => _folders.JobFiles("job_7").Length == 0);
        Assert.True(File.Exists(Path.Combine(_folders.JobFolder, "job_7.xps")));
    }

    [Fact]
    public async Task An_aborted_job_is_announced_then_failed_with_its_reason_without_converting()
    {
        var converter = new ScriptedConverter(XpsToPdfConversionOutcome.Converted);
        var service = _folders.CreateService(converter);
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_8", 8, "Letter");
        _folders.DropAborted("job_8", 8, "Letter", "cancelled");

        var error = Assert.IsType<PrintErrorEventArgs>(await events.Ended());
        Assert.Equal("8_job_8.xps", error.JobKey);
        var aborted = Assert.IsType<PrintJobAbortedException>(error.Exception);
        Assert.Contains("was cancelled before its document was complete", aborted.Message);
        Assert.IsType<PrintEventArgs>(events.All[0]);
        Assert.Equal(2, events.All.Count);
        Assert.Empty(converter.Calls);
        Assert.Empty(_folders.JobFiles("job_8"));
    }

    [Fact]
    public async Task A_failed_conversion_fails_the_job_and_leaves_no_pdf_behind()
    {
        var service = _folders.CreateService(new ScriptedConverter(XpsToPdfConversionOutcome.Failed));
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_9", 9, "Report");
        _folders.DropCompleted("job_9", 9, "Report", Xps);

        var error = Assert.IsType<PrintErrorEventArgs>(await events.Ended());
        Assert.IsType<XpsToPdfConversionFailureException>(error.Exception);
        Assert.False(Directory.Exists(Path.Combine(_folders.PdfFolder, "9_job_9.xps")));
        await WaitUntil(() => _folders.JobFiles("job_9").Length == 0);
    }

    [Fact]
    public async Task A_vector_conversion_that_times_out_is_retried_rasterized_within_the_budget()
    {
        var converter = new ScriptedConverter(XpsToPdfConversionOutcome.TimedOut, XpsToPdfConversionOutcome.Converted);
        var service = _folders.CreateService(converter);
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_10", 10, "Scan");
        _folders.DropCompleted("job_10", 10, "Scan", Xps);

        var completed = Assert.IsType<PrintCompletedEventArgs>(await events.Ended());
        Assert.True(completed.UsedRasterization);
        Assert.Equal(2, converter.Calls.Count);
        Assert.False(converter.Calls[0].Rasterize);
        Assert.True(converter.Calls[1].Rasterize);
        Assert.Equal(PrintingTimeouts.XpsToPdfFirstAttempt, converter.Calls[0].Timeout);
        Assert.InRange(converter.Calls[1].Timeout, PrintingTimeouts.XpsToPdfConversion - TimeSpan.FromMinutes(1), PrintingTimeouts.XpsToPdfConversion);
        Assert.Equal("%PDF-1.4", File.ReadAllText(completed.DocumentPath));
    }

    [Fact]
    public async Task A_job_cancelled_while_printing_is_deleted_without_converting_or_completing()
    {
        var converter = new ScriptedConverter(XpsToPdfConversionOutcome.Converted);
        var service = _folders.CreateService(converter);
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_11", 11, "Draft");
        await WaitUntil(() => events.All.Count == 1);
        service.CancelActiveJob("11_job_11.xps");
        _folders.DropCompleted("job_11", 11, "Draft", Xps);

        await WaitUntil(() => _folders.JobFiles("job_11").Length == 0);
        Assert.Empty(converter.Calls);
        Assert.Single(events.All);
        Assert.False(service.IsJobKnown("11_job_11.xps"));
    }

    public void Dispose() => _folders.Dispose();

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            await Task.Delay(100);
        }
    }
}
