using System.Security.Cryptography;
using Newtonsoft.Json;
using IxraRia.Common.Crypto;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Authorization;

/// <summary>
/// Keeps the pending revocations in an account-bound file, as the sessions file is kept.
/// </summary>
internal sealed class AuthTokenRevocationStorage(string filePath) : IAuthTokenRevocationStorage
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public IReadOnlyList<PendingTokenRevocation> Load()
    {
        if (!File.Exists(filePath))
        {
            return [];
        }

        try
        {
            var json = UserBoundTextFileEncryptor.Default.DecryptFromFile(filePath, ApplicationContext.SettingsFilePwd);
            return JsonConvert.DeserializeObject<List<PendingTokenRevocation>>(json) ?? [];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            _logger.Warn(ex, "The pending token revocations could not be read; they are dropped.");
            return [];
        }
    }

    public void Save(IReadOnlyList<PendingTokenRevocation> items)
    {
        if (items.Count == 0)
        {
            Delete();
            return;
        }

        UserBoundTextFileEncryptor.Default.EncryptToFile(filePath, JsonConvert.SerializeObject(items), ApplicationContext.SettingsFilePwd);
    }

    public void Delete()
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
