/*
 * Starts an executable, collects its stdout and stderr through asynchronous read events, and waits
 * for it with an optional timeout, while a cancellation token can kill it. A timeout kills the
 * process and throws TimeoutException. Cancellation ends in OperationCanceledException. Any other
 * failure is logged and returns false.
 */
using System.Diagnostics;
using System.Text;
using IxraRia.Common.Logging;

namespace IxraRia.Common.Tools;

/// <summary>
/// Provides methods to start processes on command line and wait for completion.
/// </summary>
public static class CommandLineUtils
{
    private static readonly ILogger Logger = LogManager.GetLogger();
    private static readonly TimeSpan KilledProcessExitTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Starts the process by quoted path with prepared arguments and waits until it exit.
    /// </summary>
    /// <param name="processPath">Path to the executable file.</param>
    /// <param name="argumentList">Process arguments. They are not expected to be quoted.</param>
    /// <param name="priorityClass">Process priority.</param>
    /// <param name="executionTimeout">Timeout for the process execution. Use <see cref="Timeout.InfiniteTimeSpan"/> instead of 0 to wait indefinitely.</param>
    /// <param name="cancellationToken">
    /// Cancellation token that can be used to kill the process if the execution is cancelled.
    /// </param>
    /// <returns><c>true</c> if the process exited with code 0; otherwise <c>false</c>.</returns>
    public static bool Run(
        string processPath,
        ICollection<string> argumentList,
        ProcessPriorityClass priorityClass,
        TimeSpan executionTimeout,
        CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // This text is only for logging. The process receives argumentList element by element
        // through ProcessStartInfo, which applies its own quoting.
        string commandLine = $"\"{processPath}\" {FormatLogArguments(argumentList)}";
        Logger.Debug($"Starting process '{commandLine}' ...");

        try
        {
            StringBuilder stdOutBuffer = new();
            StringBuilder stdErrorBuffer = new();

            // The working directory is the executable's folder. For a bare file name
            // GetDirectoryName returns an empty string, which leaves the current directory in
            // effect.
            ProcessStartInfo psi = new(processPath, argumentList)
            {
                WorkingDirectory = Path.GetDirectoryName(processPath) ?? string.Empty,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            Process? process = Process.Start(psi)
                ?? throw new Exception($"Failed to start process '{commandLine}'.");

            process.PriorityClass = priorityClass;
            // Each line arrives on a pool thread. The last event carries null Data, which
            // AppendLine turns into an empty line.
            process.OutputDataReceived += (_, e) => stdOutBuffer.AppendLine(e.Data);
            process.ErrorDataReceived += (_, e) => stdErrorBuffer.AppendLine(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Logger.Debug($"Process '{commandLine}' successfully started (Id: {process.Id}, Priority: {process.PriorityClass}).");

            using CancellationTokenRegistration registration = cancellationToken.Register(() =>
            {
                // If the token is already cancelled, Register runs this callback at once and kills
                // the process before any wait. Otherwise a kill here ends the wait below early.
                if (process.HasExited)
                {
                    // Ignore
                }
                else
                {
                    Logger.Warn($"Process '{commandLine}' cancellation requested. Process '{process.Id}' will be killed...");
                    process.Kill();
                }
            });

            if (executionTimeout != Timeout.InfiniteTimeSpan)
            {
                // A 1.5 s timeout becomes 1500 ms. A zero timeout returns at once and counts as
                // timed out unless the process has already exited.
                if (!process.WaitForExit((int)executionTimeout.TotalMilliseconds))
                {
                    Logger.Warn($"Process '{commandLine}' is not exited for '{executionTimeout}' and will be killed.");
                    KillAndWaitForExit(process, commandLine);
                    LogProcessOutput(processPath, stdOutBuffer, stdErrorBuffer);
                    throw new TimeoutException($"Process '{commandLine}' is not exited for '{executionTimeout}' and was killed.");
                }
            }
            else
            {
                // Wait till process is exited without timeout
                process.WaitForExit();
            }

            Logger.Info($"Process '{commandLine}' completed. Exit code: {process.ExitCode}. Elapsed: {stopwatch.Elapsed}.");
            LogProcessOutput(processPath, stdOutBuffer, stdErrorBuffer);
            // A cancelled token means the process was killed, so cancellation is reported by
            // exception rather than through the exit code.
            cancellationToken.ThrowIfCancellationRequested();

            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and timeout are rethrown so that the catch-all below does not turn them
            // into false.
            throw;
        }
        catch (TimeoutException)
        {
            throw;
        }
        catch (Exception e)
        {
            Logger.Error(e, $"Process run '{commandLine}' failed.");
            return false;
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    private static void KillAndWaitForExit(Process process, string commandLine)
    {
        process.Kill();

        if (!process.WaitForExit((int)KilledProcessExitTimeout.TotalMilliseconds))
        {
            Logger.Warn($"Process '{commandLine}' (Id: {process.Id}) did not exit within '{KilledProcessExitTimeout}' after being killed.");
        }
    }

    private static void LogProcessOutput(string processPath, StringBuilder stdOutBuffer, StringBuilder stdErrorBuffer)
    {
        // Output is always buffered but is formatted and written only at debug level. Stdout is
        // always written, and stderr only when it is non-empty.
        if (!Logger.IsDebugEnabled)
        {
            return;
        }

        Logger.Debug($"StdOut from '{processPath}':\r\n{AppendLinePrefix(stdOutBuffer.ToString(), "    ")}");
        if (stdErrorBuffer.Length > 0)
        {
            Logger.Debug($"StdErr from '{processPath}':\r\n{AppendLinePrefix(stdErrorBuffer.ToString(), "    ")}");
        }
    }

    private static string AppendLinePrefix(string text, string prefix)
    {
        StringBuilder summary = new();
        // Splits only on "\r\n" and prefixes every piece, so "a\r\nb" becomes "    a" and "    b",
        // each followed by Environment.NewLine.
        foreach (string line in text.Split(["\r\n"], StringSplitOptions.None))
        {
            summary.AppendLine(prefix + line);
        }

        return summary.ToString();
    }

    /// <summary>
    /// Wraps each argument in quotes and joins them, so -x and a b log as ["-x", "a b"].
    /// </summary>
    private static string FormatLogArguments(IEnumerable<string> argumentList) => $"[{string.Join(", ", argumentList.Select(x => $"\"{x}\""))}]";
}
