/*
 * A contract with a settable integer priority and a read-only creation time.
 */
using System;

namespace IxraRia.Common.Threading
{
    public interface IPriorityTask
    {
        int Priority { get; set; }
        DateTime CreatedAt { get; }
    }
}
