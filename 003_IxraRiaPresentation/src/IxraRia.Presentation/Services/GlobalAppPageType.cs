namespace IxraRia.Presentation.Services;

/// <summary>
/// Members take implicit values from zero, so StartUp is the default. Reordering entries renumbers
/// every later page type.
/// </summary>
public enum GlobalAppPageType
{
    /// <summary>
    /// App startup loading state.
    /// </summary>
    StartUp,
    
    /// <summary>
    /// Login page.
    /// </summary>
    Login,
    
    /// <summary>
    /// Two factor authentication page.
    /// </summary>
    TwoFa,
    
    /// <summary>
    /// Firm selection page.
    /// </summary>
    FirmSelection,
    
    /// <summary>
    /// Main page, after full login.
    /// </summary>
    Main,
    
    /// <summary>
    /// Update page.
    /// </summary>
    Update,

    /// <summary>
    /// Application is shutting down.
    /// </summary>
    ShuttingDown
}
