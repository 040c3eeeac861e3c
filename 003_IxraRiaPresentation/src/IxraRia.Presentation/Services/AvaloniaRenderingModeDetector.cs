using System;
using System.Reflection;

using IxraRia.Common.Logging;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Reads the rendering mode Avalonia chose on its own, once its renderer
/// exists.
///
/// The Avalonia types it needs are resolved by name, so a removed member
/// is reported by Detect() and yields null instead of a crash.
/// </summary>
public static class AvaloniaRenderingModeDetector
{
    // Both types live in a library instead of in the application, so
    // resolving them by assembly-qualified name is the only way to read
    // what needs them.
    private const string LocatorTypeName = "Avalonia.AvaloniaLocator, Avalonia.Base";
    /// <summary>
    /// Type.GetType returns null, not an exception, when the name no longer resolves. That null
    /// drives the warning path below.
    /// </summary>
    private const string PlatformGraphicsTypeName = "Avalonia.Platform.IPlatformGraphics, Avalonia.Base";

    private static readonly ILogger _logger = LogManager.GetLogger();

    public static RenderingMode? Detect()
    {
        Type? locatorType = Type.GetType(LocatorTypeName);
        Type? platformGraphicsType = Type.GetType(PlatformGraphicsTypeName);

        PropertyInfo? currentProperty = locatorType?.GetProperty(
            "Current",
            BindingFlags.Public | BindingFlags.Static);

        // Restricted to the overload that takes a single Type, which is the argument passed below.
        MethodInfo? getService = locatorType?.GetMethod(
            "GetService",
            BindingFlags.Public | BindingFlags.Instance,
            types: new[] { typeof(Type) });

        // Any one missing piece is enough to give up. The types found are logged so the missing
        // one shows as null.
        if (platformGraphicsType == null || currentProperty == null || getService == null)
        {
            // Reported once, by name, instead of surfacing later with no
            // other trace.
            _logger.Warn(
                "Avalonia no longer exposes its rendering mode",
                locatorType, platformGraphicsType);

            return null;
        }

        try
        {
            // A precondition: call once Avalonia has started. A null locator or an unregistered
            // service leaves the name null, which reads as Software.
            object? locator = currentProperty.GetValue(null);

            object? graphics = locator == null
                ? null
                : getService.Invoke(locator, new object[] { platformGraphicsType });

            // Name has no namespace, so the mapping matches the class name alone.
            string? graphicsName = graphics?.GetType().Name;

            RenderingMode? mode = FromPlatformGraphics(graphicsName);

            if (mode == null)
            {
                _logger.Warn(
                    "Avalonia renders with a GPU backend this app does not know",
                    graphicsName);
            }

            return mode;
        }
        catch (Exception e)
        {
            // Failures inside the reflected call arrive wrapped in TargetInvocationException. They
            // are caught here and yield null like any other failure.
            _logger.Warn(e, "Failed to read Avalonia's rendering mode");

            return null;
        }
    }

    /// <summary>
    /// Reads the graphics backend's class name into a mode.
    ///
    /// A null name is the backend that renders on the CPU, which is what
    /// Avalonia installs when none of its GPU backends could start. Any
    /// other name this does not know is reported null rather than guessed at.
    /// </summary>
    public static RenderingMode? FromPlatformGraphics(string? platformGraphicsTypeName) =>
        platformGraphicsTypeName switch
        {
            null => RenderingMode.Software,

            "D3D11AngleWin32PlatformGraphics" or "D3D9AngleWin32PlatformGraphics"
                => RenderingMode.AngleEgl,

            "WglPlatformOpenGlInterface" => RenderingMode.Wgl,
            "VulkanPlatformGraphics" => RenderingMode.Vulkan,
            "MetalPlatformGraphics" => RenderingMode.Metal,
            "AvaloniaNativeGlPlatformGraphics" => RenderingMode.OpenGl,

            _ => null,
        };
}
