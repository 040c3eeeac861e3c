/*
 * Declares a check for whether the client application is running and an asynchronous call to
 * ensure that it is.
 */
namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

public interface IAppLauncher
{
    bool IsApplicationRunning();
    Task EnsureAppRunningAsync();
}
