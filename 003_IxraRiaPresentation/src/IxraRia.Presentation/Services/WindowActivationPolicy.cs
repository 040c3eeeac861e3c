using IxraRia.Configuration.Testing;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Decides whether the presentation layer is allowed to force foreground activation.
///
/// In testing mode it is not. Outside testing mode this returns <c>true</c>.
/// </summary>
public class WindowActivationPolicy(ApplicationTestingOptions? testingOptions) : IWindowActivationPolicy
{
    /// <summary>
    /// Null options mean testing mode is off, so foreground activation is allowed.
    /// </summary>
    private readonly bool _isTestingMode = testingOptions?.EnableTestingMode == true;

    public bool AllowForegroundActivation => !_isTestingMode;
}
