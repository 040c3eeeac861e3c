namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// The eager absent-base operation completed as one Domain decision. The
/// service performs only the matching durable I/O and identity mutations.
/// </summary>
public enum HydrationBaseStatus
{
    /// <summary>
    /// Attached is zero, so an unassigned status reads as Attached, not Unavailable.
    /// </summary>
    Attached,
    NotNeeded,
    Unavailable,
}
