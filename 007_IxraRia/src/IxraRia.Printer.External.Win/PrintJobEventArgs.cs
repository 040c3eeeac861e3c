/*
 * Event payload that hands one PrintJob to the JobStarted, JobCompleted and JobAborted
 * subscribers.
 */
using System;

namespace IxraRia.Printer.External.Win
{
    public class PrintJobEventArgs : EventArgs
    {
        public PrintJobEventArgs(PrintJob printJob)
            => PrintJob = printJob;

        public PrintJob PrintJob { get; }
    }
}
