/*
 * Failure categories for the Mac drive setup, with Unknown as the catch-all.
 */
namespace IxraRia.Drive.Application.Services.Drive;

public enum MacDriveError
{
    GrpcStartFailed,
    PortInUse,
    ExtensionNotApproved,
    ProviderNotFound,
    DomainRegistrationFailed,
    ConnectTimeout,
    Unknown
}
