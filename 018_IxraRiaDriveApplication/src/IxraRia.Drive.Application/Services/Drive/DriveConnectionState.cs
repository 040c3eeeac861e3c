/*
 * Whether the drive is connected; Connected is the default zero value.
 */
namespace IxraRia.Drive.Application.Services.Drive;

public enum DriveConnectionState
{
    Connected,
    Disconnected
}
