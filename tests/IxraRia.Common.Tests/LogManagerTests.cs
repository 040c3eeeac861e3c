using IxraRia.Common.Logging;
using IxraRia.Common.Logging.Diagnostics;

// LogManager is process-wide: configuring and releasing it here must not run beside the tests that get loggers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraRia.Common.Tests;

public class LogManagerTests
{
    [Fact]
    public void Configured_logging_writes_the_main_and_the_error_log_and_keeps_errors_for_diagnostics()
    {
        using var folder = new TempFolder();
        try
        {
            LogManager.Configure(folder.Path, new LogOptions
            {
                EnableSentryLogging = true,
                EnableRetentionPolicy = true,
                EnableDiagnosticLogging = true,
                RemoteConfigCachePath = folder.File("remote-config.data"),
            });

            var logger = LogManager.GetCustomLogger("LogManagerTests");
            var account = "acme";
            logger.Info("Signed in", account);
            logger.Error(new InvalidOperationException("boom"), "Upload failed");
            logger.Info("Request {\"password\":\"Harbor\\\"2024!\"}");
        }
        finally
        {
            LogManager.Release();
        }

        var logs = Directory.GetFiles(folder.Path, "*.log");
        var main = File.ReadAllText(Assert.Single(logs, f => !f.EndsWith("_Errors.log") && !f.Contains("_Api_")));
        var errors = File.ReadAllText(Assert.Single(logs, f => f.EndsWith("_Errors.log")));

        Assert.Contains("Signed in [account: \"acme\"]", main);
        Assert.Contains("Upload failed - boom", errors);
        Assert.DoesNotContain("Signed in", errors);
        Assert.Contains("Request {\"password\": \"******\"}", main);
        Assert.DoesNotContain("2024!", main);
        Assert.Contains(DiagnosticLoggingStore.Instance.GetAll(), e => e.Message == "boom" && e.CategoryName == "LogManagerTests");
    }

    [Fact]
    public void A_file_system_root_is_refused_as_the_log_folder()
    {
        Assert.Throws<ArgumentException>(() => LogManager.Configure(Path.GetPathRoot(Path.GetTempPath())!));
    }
}
