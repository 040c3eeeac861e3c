namespace IxraRia.Common.Crypto;

/// <summary>
/// Keeps a text file encrypted under a password (see <see cref="AesTextCipher"/>).
/// </summary>
public static class TextFileEncryptor
{
    public static void EncryptToFile(string filePath, string textContent, string password)
    {
        File.WriteAllBytes(filePath, new AesTextCipher(password).Encrypt(textContent));
    }

    /// <exception cref="System.Security.Cryptography.CryptographicException">The file was not written under this password, or was changed.</exception>
    public static string DecryptFromFile(string filePath, string password)
    {
        return new AesTextCipher(password).Decrypt(File.ReadAllBytes(filePath));
    }
}
