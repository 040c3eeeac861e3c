/*
 * Checks whether any process with the given name runs in the caller's session, and disposes every
 * Process object it obtains.
 */
using System.Diagnostics;

namespace IxraRia.Common.Diagnostics
{
    public static class SessionProcess
    {
        public static bool IsRunningInCurrentSession(string processName)
        {
            var currentSessionId = Process.GetCurrentProcess().SessionId;

            var processes = Process.GetProcessesByName(processName);

            try
            {
                return processes.Any(process =>
                {
                    try
                    {
                        // Reading SessionId can throw for a process that has exited or cannot be
                        // accessed; such a process counts as not matching.
                        return process.SessionId == currentSessionId;
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            finally
            {
                // Disposes all returned processes, including those Any never reached because it
                // stopped at the first match.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }
}
