using Newtonsoft.Json;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.Models;

namespace IxraRia.Uploads.Application.Services.ClientNotifications;

/// <summary>
/// Keeps a profile's queued client notifications in an encrypted file beside its upload history, so the
/// windows not yet announced survive a restart.
/// </summary>
public sealed class ClientNotificationQueueStorage : IClientNotificationQueueStorage
{
    /// <summary>The queue file name, in the folder of the profile's upload history.</summary>
    public const string QueueFileName = "client-notifications.data";

    private const string Password = "ClientNotificationQueue";

    private readonly string _filePath;
    private readonly AesTextCipher _cipher = new(Password);
    private readonly ILogger _logger = LogManager.GetLogger();

    public ClientNotificationQueueStorage(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
    }

    public IReadOnlyList<ClientNotificationBatch> Load()
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        try
        {
            var json = _cipher.Decrypt(AtomicFile.ReadAllBytesSharingReplace(_filePath));
            return JsonConvert.DeserializeObject<List<ClientNotificationBatch>>(json) ?? [];
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to read the client notification queue; starting with an empty one", _filePath);
            return [];
        }
    }

    public void Save(IReadOnlyList<ClientNotificationBatch> batches)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        AtomicFile.WriteAllBytes(_filePath, _cipher.Encrypt(JsonConvert.SerializeObject(batches)));
    }
}
