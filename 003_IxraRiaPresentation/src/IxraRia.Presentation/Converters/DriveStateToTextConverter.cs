using System.Globalization;
using Avalonia.Data.Converters;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// The drive's state as its headline: connected, sync issues, driver error, extension disabled, provider not found, disconnected.
/// </summary>
public class DriveStateToTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            DriveConnectedState { SyncState: DriveSyncState.SyncIssues } => Resources.DriveConnectionStateSyncIssues,
            DriveConnectedState => Resources.DriveConnectionStateConnected,
            DriveDriverErrorState => Resources.DriveConnectionStateDriverError,
            MacDriveErrorState { Error: MacDriveError.ExtensionNotApproved } => Resources.DriveConnectionStateExtensionDisabled,
            MacDriveErrorState { Error: MacDriveError.ProviderNotFound } => Resources.DriveConnectionStateProviderNotFound,
            _ => Resources.DriveConnectionStateDisconnected,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
