/*
 * Encrypts text with a password through AesTextCipher, then passes the result through an account
 * binding and writes a frame. The frame is four header bytes, one byte naming the binding used,
 * and then the payload. Reading reverses these steps: check the header, undo whichever binding the
 * flag byte names, then decrypt with the password. If Bind throws a CryptographicException, the
 * file is framed as unbound and holds only the password-encrypted bytes. As a result, one reader
 * handles files written either way.
 */
using System.Security.Cryptography;
using IxraRia.Common.Logging;

namespace IxraRia.Common.Crypto;

public sealed class UserBoundTextFileEncryptor
{
    private const byte Unbound       = 0;
    private const byte BoundToAccount = 1;

    private static readonly byte[] Header = "TDUB"u8.ToArray();

    private readonly IAccountBinding _binding;
    // A process whose account binding throws should say so once, not once per file written.
    private bool _bindingUnavailableLogged;

    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// A shared instance backed by DpapiAccountBinding.
    /// </summary>
    public static UserBoundTextFileEncryptor Default { get; } =
        new(new DpapiAccountBinding());

    public UserBoundTextFileEncryptor(IAccountBinding binding) => _binding = binding;

    public void EncryptToFile(string filePath, string textContent, string password)
    {
        byte[] data = new AesTextCipher(password).Encrypt(textContent);
        System.IO.File.WriteAllBytes(filePath, Bind(data));
    }

    public string DecryptFromFile(string filePath, string password)
    {
        byte[] encrypted = Unbind(System.IO.File.ReadAllBytes(filePath));
        return new AesTextCipher(password).Decrypt(encrypted);
    }

    private static byte[] Frame(byte binding, byte[] payload)
    {
        // A 10-byte payload gives a 15-byte frame: 4 header bytes, 1 flag byte and 10 payload
        // bytes.
        byte[] framed = new byte[Header.Length + 1 + payload.Length];
        Header.CopyTo(framed, 0);
        framed[Header.Length] = binding;
        payload.CopyTo(framed, Header.Length + 1);
        return framed;
    }

    private byte[] Bind(byte[] encryptedBytes)
    {
        try
        {
            return Frame(BoundToAccount, _binding.Bind(encryptedBytes));
        }
        catch (CryptographicException ex)
        {
            if (!_bindingUnavailableLogged)
            {
                _bindingUnavailableLogged = true;
                _logger.Warn("The account binding is not available to this process; the file is written under its password alone.", ex.Message);
            }
            return Frame(Unbound, encryptedBytes);
        }
    }

    private byte[] Unbind(byte[] fileBytes)
    {
        // Files no longer than the header are rejected. A file of exactly header plus one byte
        // passes and yields an empty payload.
        if (fileBytes.Length <= Header.Length || !fileBytes.AsSpan(0, Header.Length).SequenceEqual(Header))
            throw new CryptographicException("The file was not written as an account-bound file.");

        byte[] payload = fileBytes[(Header.Length + 1)..];
        // Only flag values 0 and 1 are understood; any other value throws instead of being treated
        // as either.
        return fileBytes[Header.Length] switch
        {
            BoundToAccount => _binding.Unbind(payload),
            Unbound        => payload,
            var declared   => throw new CryptographicException($"The file declares a binding this build does not know: {declared}.")
        };
    }
}
