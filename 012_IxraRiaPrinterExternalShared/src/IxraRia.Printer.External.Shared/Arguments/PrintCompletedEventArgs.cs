/*
 * Immutable event data for a finished print job, holding the job key, the output document path and
 * whether rasterization was used, all fixed by the constructor.
 */
using System;

namespace IxraRia.Printer.External.Shared.Arguments
{
    public class PrintCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// When usedRasterization is omitted, it defaults to false.
        /// </summary>
        public PrintCompletedEventArgs(string jobKey, string documentPath, bool usedRasterization = false)
        {
            JobKey = jobKey;
            DocumentPath = documentPath;
            UsedRasterization = usedRasterization;
        }

        public string JobKey { get; }
        public string DocumentPath { get; }
        public bool UsedRasterization { get; }
    }
}
