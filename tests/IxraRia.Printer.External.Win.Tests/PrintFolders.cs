using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using IxraRia.Printer.External.Shared.Interfaces;

namespace IxraRia.Printer.External.Win.Tests;

/// <summary>
/// A job folder and a PDF folder of their own for one test, the print job files dropped into the job folder the
/// way the port monitor writes them, and the printing service built by <see cref="WinPrinterServices.AddWinPrinter"/>.
/// </summary>
internal sealed class PrintFolders : IDisposable
{
    private readonly List<ServiceProvider> _providers = [];

    public PrintFolders()
    {
        Root = Path.Combine(Path.GetTempPath(), "ixraria-tests", Guid.NewGuid().ToString("N"));
        JobFolder = Path.Combine(Root, "Output");
        PdfFolder = Path.Combine(Root, "PDF");
        Directory.CreateDirectory(JobFolder);
    }

    public string Root { get; }
    public string JobFolder { get; }
    public string PdfFolder { get; }

    /// <summary>The service as the application registers it; <paramref name="converter"/> replaces the converter exe.</summary>
    public IPrintingService CreateService(IXpsToPdfConverter? converter = null, bool printAsImages = false)
    {
        var services = new ServiceCollection();
        services.AddWinPrinter();
        services.AddSingleton(new PrintingConfiguration(JobFolder, PdfFolder));
        services.AddSingleton<IPrintPreferencesProvider>(new Preferences(printAsImages));
        if (converter != null)
            services.AddSingleton(converter);

        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        _providers.Add(provider);
        return provider.GetRequiredService<IPrintingService>();
    }

    public void DropStarted(string name, long jobId, string documentName) =>
        WriteJobFile($"{name}.started.json", jobId, documentName, name);

    public void DropCompleted(string name, long jobId, string documentName, byte[] xps)
    {
        File.WriteAllBytes(Path.Combine(JobFolder, $"{name}.xps"), xps);
        WriteJobFile($"{name}.completed.json", jobId, documentName, name);
    }

    public void DropAborted(string name, long jobId, string documentName, string reason) =>
        WriteJobFile($"{name}.aborted.json", jobId, documentName, name, reason);

    public string[] JobFiles(string name) => Directory.GetFiles(JobFolder, $"{name}.*.json");

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    private void WriteJobFile(string fileName, long jobId, string documentName, string name, string? reason = null)
    {
        var info = new PrintJobInfo { JobId = jobId, DocumentName = documentName, XpsName = $"{name}.xps", Reason = reason };
        File.WriteAllText(Path.Combine(JobFolder, fileName), JsonConvert.SerializeObject(info));
    }

    private sealed class Preferences(bool printAsImages) : IPrintPreferencesProvider
    {
        public bool PrintDocumentsAsImages => printAsImages;
    }
}

/// <summary>Stands in for the converter exe: answers with the given outcomes in turn and writes a PDF for a success.</summary>
internal sealed class ScriptedConverter(params XpsToPdfConversionOutcome[] outcomes) : IXpsToPdfConverter
{
    private int _calls;

    public List<(bool Rasterize, TimeSpan Timeout)> Calls { get; } = [];

    public XpsToPdfConversionOutcome Convert(string sourcePath, string targetPath, bool rasterizeAsImages, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        lock (Calls)
            Calls.Add((rasterizeAsImages, timeout));
        var outcome = outcomes[Math.Min(Interlocked.Increment(ref _calls) - 1, outcomes.Length - 1)];
        File.WriteAllText(targetPath, outcome == XpsToPdfConversionOutcome.Converted ? "%PDF-1.4" : "%PDF-partial");
        return outcome;
    }
}

/// <summary>The events a printing service raised, in order.</summary>
internal sealed class PrintEvents
{
    private readonly TaskCompletionSource<EventArgs> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PrintEvents(IPrintingService service)
    {
        service.OnPrintStarted += (_, e) => Add(e);
        service.OnPrintCompleted += (_, e) => { Add(e); _ended.TrySetResult(e); };
        service.OnPrintError += (_, e) => { Add(e); _ended.TrySetResult(e); };
    }

    public List<EventArgs> All { get; } = [];

    /// <summary>The completed or error event that ended the job.</summary>
    public async Task<EventArgs> Ended() => await _ended.Task.WaitAsync(TimeSpan.FromSeconds(30));

    private void Add(EventArgs e)
    {
        lock (All)
            All.Add(e);
    }
}
