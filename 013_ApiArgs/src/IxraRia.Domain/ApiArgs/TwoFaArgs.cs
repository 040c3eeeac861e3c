namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents type of two-factor authentication code.
/// </summary>
public enum TwoFaCodeType
{
    /// <summary>
    /// Code received by authentication app.
    /// </summary>
    App,

    /// <summary>
    /// Code received by SMS.
    /// </summary>
    Sms,

    /// <summary>
    /// Code received by email.
    /// </summary>
    Email,
}

/// <summary>
/// Represents information about two-factor authentication code.
/// </summary>
public class TwoFaCode
{
    /// <summary>
    /// Code is a string, so leading zeros are kept. Both properties are settable, so one instance
    /// can be reused for a new code.
    /// </summary>
    public TwoFaCode(string code, TwoFaCodeType codeType)
    {
        Code = code;
        CodeType = codeType;
    }

    /// <summary>
    /// Gets the code.
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// Gets the two-factor authentication code type.
    /// </summary>
    public TwoFaCodeType CodeType { get; set; }
}
