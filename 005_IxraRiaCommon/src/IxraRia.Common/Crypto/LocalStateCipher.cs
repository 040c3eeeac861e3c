namespace IxraRia.Common.Crypto;

/// <summary>
/// The cipher of the state files the application keeps for itself on the machine (the Sentry throttle counts,
/// the cached remote configuration): a file that does not decrypt was not written by this application.
/// </summary>
internal static class LocalStateCipher
{
    private const string Password = "IxraRia.LocalState";

    public static AesTextCipher Instance { get; } = new(Password);
}
