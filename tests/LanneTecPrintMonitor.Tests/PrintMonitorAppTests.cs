using IxraRia.Printer.External.PrintMonitor.Win;
using IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

namespace LanneTecPrintMonitor.Tests;

/// <summary>The monitor watching the job folder and starting the application when a job arrives.</summary>
public sealed class PrintMonitorAppTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixraria-tests", Guid.NewGuid().ToString("N"));
    private readonly string _jobFolder;
    private readonly string _appPath;
    private readonly Starter _starter = new();
    private readonly Probe _probe = new();

    public PrintMonitorAppTests()
    {
        _jobFolder = Path.Combine(_root, "print", "Output");
        _appPath = Path.Combine(_root, "LanneTec.exe");
        Directory.CreateDirectory(_root);
        File.WriteAllText(_appPath, string.Empty);
    }

    [Fact]
    public async Task A_job_arriving_starts_the_application_with_the_arguments_after_the_separator()
    {
        Directory.CreateDirectory(_jobFolder);
        using var monitor = new PrintJobMonitor(_jobFolder);
        using var app = new PrintMonitorApp(monitor, Launcher("--Minimized=true"));

        File.WriteAllText(Path.Combine(_jobFolder, "job_3.started.json"), "{}");

        var (path, arguments) = await _starter.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(_appPath, path);
        Assert.Equal(["--Minimized=true"], arguments);
    }

    [Fact]
    public async Task A_job_folder_created_after_the_start_is_watched_once_it_exists()
    {
        using var monitor = new PrintJobMonitor(_jobFolder, TimeSpan.FromMilliseconds(100));
        using var app = new PrintMonitorApp(monitor, Launcher());
        Assert.False(monitor.IsWatching);

        Directory.CreateDirectory(_jobFolder);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!monitor.IsWatching && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        File.WriteAllText(Path.Combine(_jobFolder, "job_4.completed.json"), "{}");

        await _starter.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_job_arriving_while_the_application_runs_starts_nothing()
    {
        _probe.IsRunning = true;
        Directory.CreateDirectory(_jobFolder);
        using var monitor = new PrintJobMonitor(_jobFolder);
        using var app = new PrintMonitorApp(monitor, Launcher());

        File.WriteAllText(Path.Combine(_jobFolder, "job_5.started.json"), "{}");

        await _probe.Asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(300);
        Assert.False(_starter.Started.Task.IsCompleted);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private AppLauncher Launcher(params string[] arguments) =>
        new(_appPath, arguments, _probe, _starter, TimeSpan.Zero);

    private sealed class Probe : ISessionProcessProbe
    {
        public bool IsRunning { get; set; }

        public TaskCompletionSource<string> Asked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsRunningInCurrentSession(string processName)
        {
            Asked.TrySetResult(processName);
            return IsRunning;
        }
    }

    private sealed class Starter : IAppProcessStarter
    {
        public TaskCompletionSource<(string Path, IReadOnlyList<string> Arguments)> Started { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool Start(string appPath, IReadOnlyList<string> arguments)
        {
            Started.TrySetResult((appPath, arguments));
            return true;
        }
    }
}
