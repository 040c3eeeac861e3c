using System.Globalization;
using Avalonia.Data.Converters;
using IxraRia.Drive.Application.Services.Drive;
using IxraRia.Presentation.ResourceHelpers;

namespace IxraRia.Presentation.Converters;

/// <summary>
/// The icon template of the drive's state: synced, syncing, sync issues, or not connected.
/// </summary>
public class DriveStateToIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            DriveConnectedState { SyncState: DriveSyncState.SyncInProgress } => StaticResourcesCollection.DriveSyncInProgressIconTemplate,
            DriveConnectedState { SyncState: DriveSyncState.SyncIssues } => StaticResourcesCollection.DriveSyncIssuesIconTemplate,
            DriveConnectedState => StaticResourcesCollection.DriveSyncedIconTemplate,
            _ => StaticResourcesCollection.DriveDisconnectedIconTemplate,
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
