using System.Security.Cryptography;
using IxraRia.Common.Crypto;

namespace IxraRia.Common.Tests;

public class UserBoundTextFileEncryptorTests
{
    /// <summary>What another account's binding leaves in a file: bytes sealed under a key this account does not have.</summary>
    private sealed class AnotherAccountBinding : IAccountBinding
    {
        private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

        public byte[] Bind(byte[] bytes)
        {
            var bound = new byte[12 + 16 + bytes.Length];
            RandomNumberGenerator.Fill(bound.AsSpan(0, 12));
            using var aes = new AesGcm(_key, 16);
            aes.Encrypt(bound.AsSpan(0, 12), bytes, bound.AsSpan(28), bound.AsSpan(12, 16));
            return bound;
        }

        public byte[] Unbind(byte[] boundBytes) => throw new NotSupportedException();
    }

    [Fact]
    public void The_account_reads_back_what_it_wrote()
    {
        using var folder = new TempFolder();
        var path = folder.File("sessions.udata");

        UserBoundTextFileEncryptor.Default.EncryptToFile(path, "{\"session\":42}", "pwd");

        Assert.Equal("{\"session\":42}", UserBoundTextFileEncryptor.Default.DecryptFromFile(path, "pwd"));
        Assert.Equal(1, File.ReadAllBytes(path)[4]); // framed as bound to the account, not under the password alone
    }

    [Fact]
    public void A_file_bound_to_another_account_is_refused()
    {
        using var folder = new TempFolder();
        var path = folder.File("sessions.udata");
        new UserBoundTextFileEncryptor(new AnotherAccountBinding()).EncryptToFile(path, "{\"session\":42}", "pwd");

        Assert.ThrowsAny<CryptographicException>(() => UserBoundTextFileEncryptor.Default.DecryptFromFile(path, "pwd"));
    }

    [Fact]
    public void A_file_not_written_as_account_bound_is_refused()
    {
        using var folder = new TempFolder();
        var path = folder.File("sessions.udata");
        TextFileEncryptor.EncryptToFile(path, "{\"session\":42}", "pwd");

        Assert.ThrowsAny<CryptographicException>(() => UserBoundTextFileEncryptor.Default.DecryptFromFile(path, "pwd"));
    }
}
