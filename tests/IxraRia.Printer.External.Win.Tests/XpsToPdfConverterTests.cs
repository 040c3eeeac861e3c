using IxraRia.Configuration.Instance;
using IxraRia.Printer.External.Shared.Arguments;
using IxraRia.Printer.External.Shared.Exceptions;

namespace IxraRia.Printer.External.Win.Tests;

/// <summary>
/// The converter exe as the application runs it, <c>XpsToPdf/LanneTecXpsToPdf.exe</c> beside the assembly: missing,
/// or there but not runnable (as the Windows exe is here). Both fail the job through the service's failure path.
/// </summary>
public sealed class XpsToPdfConverterTests : IDisposable
{
    private static readonly string ConverterExePath =
        Path.Combine(Path.GetDirectoryName(typeof(PrintingService).Assembly.Location)!, "XpsToPdf", "LanneTecXpsToPdf.exe");

    private readonly PrintFolders _folders = new();

    public XpsToPdfConverterTests()
    {
        // The converter's report goes to the temp folder of the profile.
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptions.Default with { ProfilePath = _folders.Root });
    }

    [Theory]
    [InlineData(false, typeof(InvalidOperationException))]
    [InlineData(true, typeof(XpsToPdfConversionFailureException))]
    public async Task A_converter_that_is_missing_or_cannot_run_fails_the_job(bool converterPresent, Type failure)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConverterExePath)!);
        if (converterPresent)
            File.WriteAllText(ConverterExePath, "not an executable");
        else
            File.Delete(ConverterExePath);

        var service = _folders.CreateService();
        var events = new PrintEvents(service);
        service.Start();

        _folders.DropStarted("job_5", 5, "Contract");
        _folders.DropCompleted("job_5", 5, "Contract", [0x50, 0x4B, 0x03, 0x04]);

        var error = Assert.IsType<PrintErrorEventArgs>(await events.Ended());
        Assert.Equal("5_job_5.xps", error.JobKey);
        Assert.IsType(failure, error.Exception);
        Assert.False(Directory.Exists(Path.Combine(_folders.PdfFolder, "5_job_5.xps")));
    }

    public void Dispose()
    {
        File.Delete(ConverterExePath);
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptions.Default);
        _folders.Dispose();
    }
}
