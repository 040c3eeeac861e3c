/*
 * Launches a process with arguments, priority, timeout and cancellation, and returns whether it
 * succeeded.
 */
using System.Diagnostics;

namespace IxraRia.Printer.External.Win.Services;

public interface ICommandLineService
{
    bool Run(
        string processPath,
        ICollection<string> argumentList,
        ProcessPriorityClass priorityClass,
        TimeSpan executionTimeout,
        CancellationToken cancellationToken);
}
