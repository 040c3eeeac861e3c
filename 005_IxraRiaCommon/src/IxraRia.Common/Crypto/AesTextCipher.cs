using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace IxraRia.Common.Crypto;

/// <summary>
/// Encrypts text under a password with AES-GCM, so that a wrong password or a changed byte is refused with a
/// <see cref="CryptographicException"/> rather than read as other text.
/// </summary>
/// <remarks>
/// Layout: a format byte, the 12-byte nonce, the 16-byte tag, then the cipher text. The key is derived from the
/// password once per process.
/// </remarks>
public sealed class AesTextCipher
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int KeyDerivationIterations = 100_000;

    private static readonly byte[] KeySalt = "IxraRia.AesTextCipher.v1"u8.ToArray();
    private static readonly ConcurrentDictionary<string, byte[]> DerivedKeys = new(StringComparer.Ordinal);

    private readonly byte[] _key;

    public AesTextCipher(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        _key = DerivedKeys.GetOrAdd(password, static pwd =>
            Rfc2898DeriveBytes.Pbkdf2(pwd, KeySalt, KeyDerivationIterations, HashAlgorithmName.SHA256, KeySize));
    }

    public byte[] Encrypt(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var plain = Encoding.UTF8.GetBytes(text);
        var result = new byte[1 + NonceSize + TagSize + plain.Length];
        result[0] = FormatVersion;

        var nonce = result.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize));
        return result;
    }

    /// <exception cref="CryptographicException">The data was not encrypted under this password, or was changed.</exception>
    public string Decrypt(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length < 1 + NonceSize + TagSize || data[0] != FormatVersion)
            throw new CryptographicException("The data is not in the format of this cipher.");

        var cipherText = data.AsSpan(1 + NonceSize + TagSize);
        var plain = new byte[cipherText.Length];

        using var aes = new AesGcm(_key, TagSize);
        aes.Decrypt(data.AsSpan(1, NonceSize), cipherText, data.AsSpan(1 + NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
