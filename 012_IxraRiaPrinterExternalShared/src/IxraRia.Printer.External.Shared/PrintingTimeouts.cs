using System;

namespace IxraRia.Printer.External.Shared
{
    /// <summary>
    /// Centralized timeout values for printing operations to ensure consistency across the codebase.
    /// </summary>
    public static class PrintingTimeouts
    {
        /// <summary>
        /// Timeout for complete XPS to PDF conversion operation (if first attempt fails).
        /// </summary>
        public static readonly TimeSpan XpsToPdfConversion = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Timeout for an initial XPS to PDF conversion attempt, before fallback/retry logic occurs.
        /// </summary>
        public static readonly TimeSpan XpsToPdfFirstAttempt = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Timeout for complete printed document preparation.
        /// </summary>
        public static readonly TimeSpan PrintedDocumentPreparation = XpsToPdfConversion + TimeSpan.FromMinutes(10);
    }
}
