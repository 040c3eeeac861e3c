/*
 * Failure categories for the drive driver, with Unknown as the catch-all.
 */
namespace IxraRia.Drive.Application.Services.Drive;

public enum DriveDriverError
{
    StartFailed,
    NotInstalled,
    VersionMismatch,
    Unknown
}
