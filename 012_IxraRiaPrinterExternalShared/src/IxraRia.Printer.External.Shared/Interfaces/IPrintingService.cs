using System;
using IxraRia.Printer.External.Shared.Arguments;

namespace IxraRia.Printer.External.Shared.Interfaces
{
    /// <summary>
    /// Core printing service interface that defines the contract for print operation processing.
    /// Platform-specific implementations handle the actual conversion and processing of print jobs.
    /// </summary>
    public interface IPrintingService
    {
        // Event for when printing starts
        event EventHandler<PrintEventArgs>? OnPrintStarted;

        // Event for when printing completes successfully
        event EventHandler<PrintCompletedEventArgs>? OnPrintCompleted;

        // Event for when printing encounters an error
        event EventHandler<PrintErrorEventArgs>? OnPrintError;

        // Start the printing service
        void Start();

        // Stop the printing service
        void Stop();

        // Cancel a specific print job by job key
        void CancelActiveJob(string jobKey);

        // Check if a job key is known/being processed
        bool IsJobKnown(string jobKey);
    }
}
