using System.Globalization;
using Avalonia.Data.Converters;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// The line under the drive's headline: what its sync state or error means to the user.
/// </summary>
public class DriveStateToDescriptionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            DriveConnectedState { SyncState: DriveSyncState.SyncInProgress } => Resources.DriveSyncStateDescriptionSyncInProgress,
            DriveConnectedState { SyncState: DriveSyncState.SyncIssues } => Resources.DriveSyncStateDescriptionSyncIssues,
            DriveConnectedState => Resources.DriveSyncStateDescriptionSynced,
            DriveDriverErrorState => Resources.DriveSyncStateDescriptionDriverError,
            MacDriveErrorState { Error: MacDriveError.ExtensionNotApproved } => Resources.DriveSyncStateDescriptionExtensionDisabled,
            MacDriveErrorState { Error: MacDriveError.ProviderNotFound } => Resources.DriveSyncStateDescriptionProviderNotFound,
            _ => Resources.DriveSyncStateDescriptionDisconnected,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
