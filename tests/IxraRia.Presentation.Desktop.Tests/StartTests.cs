using IxraRia.Common.Logging;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.Desktop.Tests;

public sealed class StartTests
{
    [Fact]
    public void A_bad_option_exits_with_code_2_and_its_message()
    {
        string profile = DesktopProgram.NewTempDirectory();

        var (exitCode, standardError) = DesktopProgram.Run(DesktopProgram.AssemblyPath, profile, "/BaseApplicationUrl:not-a-url");
        Directory.Delete(profile, recursive: true);

        Assert.Equal(2, exitCode);
        Assert.Contains("Invalid '/BaseApplicationUrl' value 'not-a-url'. Expected an absolute URL.", standardError);
    }

    [Fact]
    public void A_changed_installed_file_exits_with_code_3_and_names_the_file()
    {
        string install = DesktopProgram.NewTempDirectory();
        int exitCode;
        string standardError;
        try
        {
            DesktopProgram.CopyDirectory(DesktopProgram.InstallDirectory, install);
            // the print monitor, which the build installs beside the program
            using (var file = new FileStream(Path.Combine(install, "LanneTecPrintMonitor.exe"), FileMode.Append))
                file.Write(new byte[16]);

            (exitCode, standardError) = DesktopProgram.Run(
                Path.Combine(install, Path.GetFileName(DesktopProgram.AssemblyPath)), Path.Combine(install, "profile"));
        }
        finally
        {
            Directory.Delete(install, recursive: true);
        }

        Assert.Equal(3, exitCode);
        Assert.Contains("Application integrity check failed", standardError);
        Assert.Contains("Modified: LanneTecPrintMonitor.exe.", standardError);
    }

    [Fact]
    public void A_second_instance_asks_the_first_to_show_its_window_and_does_not_start()
    {
        // A scope of its own, so a running application is neither disturbed nor seen.
        string scope = Guid.NewGuid().ToString("N");
        ILogger logger = LogManager.GetLogger();
        using var firstStarted = new ManualResetEventSlim();
        using var activationRequested = new ManualResetEventSlim();
        using var firstEnds = new ManualResetEventSlim();
        bool firstStarts = false;

        // The first instance keeps its thread while it runs: the mutex belongs to the thread that took it.
        var first = new Thread(() =>
        {
            using var guard = new AppActivationService(logger, scope);
            firstStarts = guard.TryAcquireInstanceOrNotifyExisting();
            using var stop = new CancellationTokenSource();
            Task activationLoop = guard.RunActivationLoopAsync(stop.Token, activationRequested.Set);
            firstStarted.Set();
            firstEnds.Wait();
            stop.Cancel();
            activationLoop.Wait();
        });
        first.Start();
        firstStarted.Wait();

        using var second = new AppActivationService(logger, scope);
        bool secondStarts = second.TryAcquireInstanceOrNotifyExisting();
        bool firstWasAsked = activationRequested.Wait(TimeSpan.FromSeconds(10));
        firstEnds.Set();
        first.Join();

        Assert.True(firstStarts);
        Assert.False(secondStarts);
        Assert.True(firstWasAsked);
    }
}
