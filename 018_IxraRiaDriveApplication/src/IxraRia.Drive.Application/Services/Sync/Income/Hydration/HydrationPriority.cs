namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Attempt-local hydration priority supplied by the document-opening caller.
/// Higher values are admitted ahead of lower distinct services.
/// </summary>
public enum HydrationPriority
{
    /// <summary>
    /// Requested is 0 and Sequential is 2. With higher values admitted first, Sequential ranks
    /// above Requested.
    /// </summary>
    Requested,
    HeadTail,
    Sequential,
}
