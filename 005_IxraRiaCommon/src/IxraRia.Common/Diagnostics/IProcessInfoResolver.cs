/*
 * Looks up a process name from its numeric process id.
 */
namespace IxraRia.Common.Diagnostics;

public interface IProcessInfoResolver
{
    string GetProcessName(int processId);
}
