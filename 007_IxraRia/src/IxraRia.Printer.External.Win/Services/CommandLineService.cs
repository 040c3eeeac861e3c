/*
 * Implements ICommandLineService by passing every argument unchanged to CommandLineUtils.Run, so
 * callers such as XpsToPdfConverter can have the process launcher swapped behind the interface.
 */
using System.Diagnostics;
using IxraRia.Common.Tools;

namespace IxraRia.Printer.External.Win.Services;

internal class CommandLineService : ICommandLineService
{
    public bool Run(
        string processPath,
        ICollection<string> argumentList,
        ProcessPriorityClass priorityClass,
        TimeSpan executionTimeout,
        CancellationToken cancellationToken) => CommandLineUtils.Run(
        processPath,
        argumentList,
        priorityClass,
        executionTimeout,
        cancellationToken);
}
