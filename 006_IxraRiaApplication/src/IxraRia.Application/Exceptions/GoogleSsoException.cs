namespace IxraRia.Application.Exceptions;

/// <summary>
/// The Google sign-in did not complete: the user refused access (<see cref="IsAccessDeniedError"/>) or it failed
/// otherwise.
/// </summary>
public class GoogleSsoException : Exception
{
    public GoogleSsoException(string message, bool isAccessDeniedError, Exception? innerException = null)
        : base(message, innerException)
    {
        IsAccessDeniedError = isAccessDeniedError;
    }

    public bool IsAccessDeniedError { get; }
}
