/*
 * Immutable event data pairing a print job's key with its document name; both values are set only
 * by the constructor.
 */
using System;

namespace IxraRia.Printer.External.Shared.Arguments
{
    public class PrintEventArgs : EventArgs
    {
        public PrintEventArgs(string jobKey, string documentName)
        {
            JobKey = jobKey;
            DocumentName = documentName;
        }

        public string JobKey { get; }
        public string DocumentName { get; }
    }
}
