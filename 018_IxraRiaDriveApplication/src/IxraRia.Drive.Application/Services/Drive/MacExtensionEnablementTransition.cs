namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Direction of an executable-local Mac enablement state change.
/// </summary>
public enum MacExtensionEnablementTransition
{
    /// <summary>
    /// None is zero, so a default value means no enablement transition.
    /// </summary>
    None,
    BecameDisabled,
    BecameEnabled
}
