namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents login request args.
/// </summary>
public sealed class LoginArgs
{
    /// <summary>
    /// Initializes a new instance uf the <see cref="LoginArgs"/> class.
    /// </summary>
    /// <param name="mail">The email.</param>
    /// <param name="password">The password.</param>
    /// <param name="sessionDuration">The session duration.</param>
    /// <param name="twoFaCode">The two-factor authentication code.</param>
    public LoginArgs(string mail, string password, int sessionDuration, TwoFaCode twoFaCode, bool keepSignedIn = false)
    {
        // Email and password path: UseGoogleAuth stays false and FirmId stays null until the
        // setter or SetFirmId assigns one.
        Mail = mail;
        Password = password;
        SessionDuration = sessionDuration;
        TwoFaCode = twoFaCode;
        KeepSignedIn = keepSignedIn;
    }

    /// <summary>
    /// Initializes a new instance uf the <see cref="LoginArgs"/> class.
    /// </summary>
    /// <param name="useGoogleAuth">A value indicating whether Google auth should be applied.</param>
    /// <param name="firmId">The firm identifier.</param>
    /// <param name="twoFaCode">The two-factor authentication code.</param>
    public LoginArgs(bool useGoogleAuth, long? firmId, TwoFaCode twoFaCode, bool keepSignedIn = false)
    {
        // Google path: Mail and Password stay null and SessionDuration is 0 until
        // SetSessionDuration is called. GoogleIdToken is only set through SetGoogleIdToken.
        UseGoogleAuth = useGoogleAuth;
        FirmId = firmId;
        TwoFaCode = twoFaCode;
        KeepSignedIn = keepSignedIn;
    }

    /// <summary>
    /// Gets the email.
    /// </summary>
    public string? Mail { get; private set; }

    /// <summary>
    /// Gets the password.
    /// </summary>
    public string? Password { get; private set; }

    /// <summary>
    /// Gets the session duration.
    /// </summary>
    public int SessionDuration { get; private set; }

    /// <summary>
    /// Gets the two-factor authentication code.
    /// </summary>
    public TwoFaCode TwoFaCode { get; private set; }

    /// <summary>
    /// Gets a value indicating whether Google auth should be applied.
    /// </summary>
    public bool UseGoogleAuth { get; private set; }

    /// <summary>
    /// Gets or sets the firm identifier.
    /// </summary>
    public long? FirmId { get; set; }

    /// <summary>
    /// Gets the Google ID-token.
    /// </summary>
    public string? GoogleIdToken { get; private set; }

    /// <summary>
    /// Gets the device unique identifier.
    /// </summary>
    public string? Fingerprint { get; private set; }

    /// <summary>
    /// Gets a value indicating whether should keep signed in.
    /// </summary>
    public bool KeepSignedIn { get; private set; }

    /// <summary>
    /// Sets the device fingerprint.
    /// </summary>
    /// <param name="fingerprint">The device ID.</param>
    public void SetFingerprint(string fingerprint)
    {
        // Neither constructor takes a fingerprint, so Fingerprint stays null until this is called.
        Fingerprint = fingerprint;
    }

    /// <summary>
    /// Sets the session duration.
    /// </summary>
    /// <param name="sessionDuration">The session duration.</param>
    public void SetSessionDuration(int sessionDuration)
    {
        SessionDuration = sessionDuration;
    }

    /// <summary>
    /// Sets the Google ID-token.
    /// </summary>
    /// <param name="idToken">The id token.</param>
    public void SetGoogleIdToken(string idToken)
    {
        GoogleIdToken = idToken;
    }

    /// <summary>
    /// Sets the 2FA code and type.
    /// </summary>
    /// <param name="twoFaCode">The 2FA code.</param>
    public void SetCode(TwoFaCode twoFaCode)
    {
        // Replaces the reference; the previous TwoFaCode object is left unchanged.
        TwoFaCode = twoFaCode;
    }

    /// <summary>
    /// Sets the firm ID.
    /// </summary>
    /// <param name="firmId">The firm ID.</param>
    public void SetFirmId(long firmId)
    {
        // Unlike the public FirmId setter, this cannot set FirmId back to null.
        FirmId = firmId;
    }
}
