/*
 * Exception that signals a second factor is needed, carrying the two-factor type, SMS availability
 * and an optional firm id and mail. Its message defaults to null.
 */
namespace IxraRia.Core.Domain.Exceptions;

public class TwoFaRequiredException : Exception
{
    public TwoFaRequiredException(TwoFaType authType, bool? isSms2FaEnabled = false, long? firmId = null, string? firmMail = null,  string? message = null)
        : base(message)
    {
        // A null isSms2FaEnabled is stored as false, so the property is never null.
        IsSms2FaEnabled = isSms2FaEnabled ?? false;
        AuthType = authType;
        FirmId = firmId;
        FirmMail = firmMail;
    }

    public bool IsSms2FaEnabled { get; private set; }
    public TwoFaType AuthType { get; private set; }
    public long? FirmId { get; private set; }
    /// <summary>
    /// Unlike the other properties, FirmMail can be set after construction.
    /// </summary>
    public string? FirmMail { get; set; }
}
