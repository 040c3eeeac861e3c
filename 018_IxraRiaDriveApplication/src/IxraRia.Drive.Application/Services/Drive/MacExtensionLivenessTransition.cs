namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Direction of an executable-private Mac extension liveness change.
/// </summary>
public enum MacExtensionLivenessTransition
{
    /// <summary>
    /// None is the zero member. An unset liveness transition therefore reads as no change.
    /// </summary>
    None,
    BecameSilent,
    BecameAlive
}
