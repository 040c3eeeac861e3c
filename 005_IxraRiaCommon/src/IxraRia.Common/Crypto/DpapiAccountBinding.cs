using System.Security.Cryptography;

namespace IxraRia.Common.Crypto;

/// <summary>
/// Binds bytes to the operating-system account that runs the process: only the same account opens them again.
/// </summary>
/// <remarks>
/// On Windows this is DPAPI under the current user. Where DPAPI does not exist, the bytes are sealed with AES-GCM
/// under a key kept in the account's own profile, readable by that account only; another account has another key
/// (or none), so its bytes do not open. Any failure is a <see cref="CryptographicException"/>, the way DPAPI reports
/// one, so <see cref="UserBoundTextFileEncryptor"/> treats both alike.
/// </remarks>
public sealed class DpapiAccountBinding : IAccountBinding
{
    private static readonly byte[] Entropy = "IxraRia.AccountBinding"u8.ToArray();

    private const string KeyFolderName = "IxraRia";
    private const string KeyFileName = "account-binding.key";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly object _keyLock = new();
    private byte[]? _accountKey;

    public byte[] Bind(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);

        var key = GetAccountKey();
        var bound = new byte[NonceSize + TagSize + bytes.Length];
        var nonce = bound.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, bytes, bound.AsSpan(NonceSize + TagSize), bound.AsSpan(NonceSize, TagSize), Entropy);
        return bound;
    }

    /// <exception cref="CryptographicException">The bytes were not bound to this account.</exception>
    public byte[] Unbind(byte[] boundBytes)
    {
        ArgumentNullException.ThrowIfNull(boundBytes);

        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(boundBytes, Entropy, DataProtectionScope.CurrentUser);

        if (boundBytes.Length < NonceSize + TagSize)
            throw new CryptographicException("The data was not bound to an account.");

        var key = GetAccountKey();
        var cipherText = boundBytes.AsSpan(NonceSize + TagSize);
        var bytes = new byte[cipherText.Length];

        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(boundBytes.AsSpan(0, NonceSize), cipherText, boundBytes.AsSpan(NonceSize, TagSize), bytes, Entropy);
        return bytes;
    }

    /// <summary>The key of the account (where DPAPI does not exist), created on first use in the account's profile with owner-only access.</summary>
    private byte[] GetAccountKey()
    {
        lock (_keyLock)
        {
            if (_accountKey != null)
                return _accountKey;

            var profileFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(profileFolder))
                throw new CryptographicException("The account has no profile folder to keep its key in.");

            var keyPath = Path.Combine(profileFolder, KeyFolderName, KeyFileName);
            try
            {
                _accountKey = ReadKey(keyPath) ?? CreateKey(keyPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new CryptographicException("The key of the account cannot be read or created.", ex);
            }

            return _accountKey;
        }
    }

    private static byte[]? ReadKey(string keyPath)
    {
        if (!File.Exists(keyPath))
            return null;

        var key = File.ReadAllBytes(keyPath);
        if (key.Length != KeySize)
            throw new CryptographicException("The key of the account is damaged.");

        return key;
    }

    private static byte[] CreateKey(string keyPath)
    {
        var folder = Path.GetDirectoryName(keyPath)!;
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var key = RandomNumberGenerator.GetBytes(KeySize);
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        };

        try
        {
            using var stream = new FileStream(keyPath, options);
            stream.Write(key);
            stream.Flush(flushToDisk: true);
            return key;
        }
        catch (IOException) when (File.Exists(keyPath))
        {
            // Another process of the account created it first.
            return ReadKey(keyPath)!;
        }
    }
}
