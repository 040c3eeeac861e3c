/*
 * Takes an application path and an argument list, and returns a bool result for the start attempt.
 */
namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp;

public interface IAppProcessStarter
{
    bool Start(string appPath, IReadOnlyList<string> arguments);
}
