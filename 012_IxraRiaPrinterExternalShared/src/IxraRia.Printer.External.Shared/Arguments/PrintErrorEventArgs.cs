/*
 * Immutable event data pairing a print job's key with the exception it raised; both values are
 * fixed at construction.
 */
using System;

namespace IxraRia.Printer.External.Shared.Arguments
{
    public class PrintErrorEventArgs : EventArgs
    {
        public PrintErrorEventArgs(string jobKey, Exception exception)
        {
            JobKey = jobKey;
            Exception = exception;
        }

        public string JobKey { get; }
        public Exception Exception { get; }
    }
}
