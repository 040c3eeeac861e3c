/*
 * Picks the window content corner radius from theme resources for Windows or macOS when an
 * instance is constructed; on other platforms it stays null.
 */
using Avalonia;
using static IxraRia.Configuration.ApplicationInfo;
using IxraRia.Presentation.ResourceHelpers;

namespace IxraRia.Presentation.PlatformSpecific;

public class PlatformSpecificConstants
{
    public PlatformSpecificConstants()
    {
        if (StaticAppInfo.IsWindowsApp)
            BaseWindowContentCornerRadius =
                new CornerRadius(StaticResourcesCollection.WindowsBaseContentCornerRadius);
        else if (StaticAppInfo.IsMacApp)
            BaseWindowContentCornerRadius =
                new CornerRadius(StaticResourcesCollection.MacBaseContentCornerRadius);
    }

    /// <summary>
    /// Static, so each construction overwrites the shared value; it is null until an instance is
    /// created.
    /// </summary>
    public static CornerRadius? BaseWindowContentCornerRadius { get; private set; }
}
