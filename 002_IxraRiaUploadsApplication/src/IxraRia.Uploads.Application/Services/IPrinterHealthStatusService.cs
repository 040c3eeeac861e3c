using IxraRia.Core.Domain.Entities;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Task-returning, so callers can await the status without blocking.
/// </summary>
public interface IPrinterHealthStatusService
{
    /// <summary>
    /// Returns the current system/user printer setup state (see 
    /// <see cref="PrinterHealthStatus"/>). Non-blocking.
    /// </summary>
    Task<PrinterHealthStatus> GetPrinterHealthStatusAsync();
}
