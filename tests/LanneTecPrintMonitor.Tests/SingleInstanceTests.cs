using IxraRia.Common.Tools;
using IxraRia.Configuration.Instance;
using IxraRia.Printer.External.PrintMonitor.Win;

namespace LanneTecPrintMonitor.Tests;

public sealed class SingleInstanceTests : IDisposable
{
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "ixraria-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public void A_second_monitor_in_the_session_exits_without_watching()
    {
        Directory.CreateDirectory(_profile);
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptions.Default with { ProfilePath = _profile });
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var firstInstance = new Thread(() =>
        {
            using var mutex = new SingleInstanceMutex("BravaRelInstanceMutex");
            Assert.True(mutex.TryAcquire());
            held.Set();
            release.Wait();
        });
        firstInstance.Start();
        held.Wait();

        try
        {
            Assert.Equal((int)PrintMonitorExitCodes.AnotherInstanceAlreadyRunning, Program.Main([]));
        }
        finally
        {
            release.Set();
            firstInstance.Join();
        }
    }

    public void Dispose()
    {
        ApplicationInstanceContext.Initialize(ApplicationInstanceOptions.Default);
        try { Directory.Delete(_profile, recursive: true); } catch (IOException) { }
    }
}
