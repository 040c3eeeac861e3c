/*
 * Starts the client executable with each argument added separately and reports whether a new
 * process was started.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace IxraRia.Printer.External.PrintMonitor.Win.ClientApp
{
    public sealed class AppProcessStarter : IAppProcessStarter
    {
        public bool Start(string appPath, IReadOnlyList<string> arguments)
        {
            var startInfo = new ProcessStartInfo(appPath);
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Disposing the Process object only releases its handle; the started application keeps
            // running.
            using var process = Process.Start(startInfo);

            return process != null;
        }
    }
}
