namespace IxraRia.Application.Services;

#pragma warning disable CA1707

/// <summary>
/// Returned through the out error of IEmailService methods.
/// </summary>
public enum SendEmailError
{
    NoEmailApp,
    // `FailedToOpenEmailApp` means that we caught an exception after invoking `Launcher.LaunchUriAsync(mailToUri)`
    FailedToOpenEmailApp,
    InvalidEmailAddress,
    EmptyEmailAddress,
    UnknownError,
}
