/*
 * Exposes typed theme values, such as icon templates, brushes, radii and sizes, looked up by key
 * in the running Avalonia application's resources each time a property is read. Every property
 * goes through one helper, which returns the type's default instead of throwing when no
 * application is running, the key is missing or the resource has another type. Reference-typed
 * properties can therefore return null despite their non-nullable declarations.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace IxraRia.Presentation.ResourceHelpers;

internal static class StaticResourcesCollection
{
    #region DataTemplates

    public static DataTemplate DriveDisconnectedIconTemplate =>
        GetResource<DataTemplate>("DriveDisconnectedIconTemplate");

    public static DataTemplate DriveSyncInProgressIconTemplate =>
        GetResource<DataTemplate>("DriveSyncInProgressIconTemplate");

    public static DataTemplate DriveSyncedIconTemplate => GetResource<DataTemplate>("DriveSyncedIconTemplate");

    public static DataTemplate DriveSyncIssuesIconTemplate =>
        GetResource<DataTemplate>("DriveSyncIssuesIconTemplate");

    public static DataTemplate CheckCircleIconTemplate => GetResource<DataTemplate>("CheckCircleIconTemplate");

    public static DataTemplate InfoCircleIconTemplate => GetResource<DataTemplate>("InfoCircleIconTemplate");

    public static DataTemplate AlertCircleIconTemplate => GetResource<DataTemplate>("AlertCircleIconTemplate");

    public static DataTemplate LoadingIconTemplate => GetResource<DataTemplate>("LoadingIconTemplate");

    #endregion

    #region Double

    /// <summary>
    /// A missing key yields 0, which looks the same as a real zero radius.
    /// </summary>
    public static double WindowsBaseContentCornerRadius =>
        GetResource<double>("WindowsBaseContentCornerRadiusValue");

    public static double MacBaseContentCornerRadius => GetResource<double>("MacBaseContentCornerRadiusValue");

    #endregion

    #region Brushes

    public static SolidColorBrush DialogDarkBackgroundBrush =>
        GetResource<SolidColorBrush>("DialogDarkBackgroundBrush");

    public static SolidColorBrush DropAreaBackgroundBrush => GetResource<SolidColorBrush>("DropAreaBackgroundBrush");

    public static SolidColorBrush NotificationErrorIconBorderBrush =>
        GetResource<SolidColorBrush>("NotificationErrorIconBorderBrush");

    public static SolidColorBrush NotificationSuccessIconBorderBrush =>
        GetResource<SolidColorBrush>("NotificationSuccessIconBorderBrush");

    public static SolidColorBrush NotificationInfoIconBorderBrush =>
        GetResource<SolidColorBrush>("NotificationInfoIconBorderBrush");

    public static SolidColorBrush TextTertiaryBrush => GetResource<SolidColorBrush>("TextTertiary");

    #endregion

    #region CornerRadiuses

    /// <summary>
    /// T? on an unconstrained struct is plain CornerRadius, so a missing key gives a zero radius
    /// wrapped as a non-null value, not null.
    /// </summary>
    public static CornerRadius? ApplicationCornerRadius =>
        GetResource<CornerRadius>("ApplicationCornerRadius");

    #endregion

    #region Sizes

    public static double InitialStateWidth => GetResource<double>("InitialStateWidth");

    public static double InitialStateHeight => GetResource<double>("InitialStateHeight");

    #endregion

    /// <summary>
    /// Nothing is cached; each property read repeats the resource search.
    /// </summary>
    private static T? GetResource<T>(string resourceKey)
    {
        if (Avalonia.Application.Current?.TryFindResource(resourceKey, out var resource) is true)
        {
            if (resource is T typedResource)
                return typedResource;
        }

        // For example, a missing "TextTertiary" key makes TextTertiaryBrush return null, and a
        // missing size key returns 0.0.
        return default;
    }
}
