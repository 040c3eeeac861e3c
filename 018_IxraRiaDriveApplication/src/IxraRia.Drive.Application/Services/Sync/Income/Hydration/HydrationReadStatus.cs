namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Attempt-local result of requesting one eager ranged read through the shared
/// hydration coordinator. This deliberately separates range I/O from the
/// foreground content-sync response state.
/// </summary>
public enum HydrationReadStatus
{
    /// <summary>
    /// Served is zero, so default(HydrationReadStatus) reads as a served read. No explicit values
    /// pin this order.
    /// </summary>
    Served,
    Hydrated,
    NotNeeded,
    Offline,
    Suspended,
    Gone,
    Timeout,
    Error,
}
