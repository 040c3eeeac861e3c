using System.Text.Json;
using IxraRia.Common.Logging;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Keeps the snooze of the update notification in a JSON file. A file that cannot be read is treated as no snooze.
/// </summary>
internal sealed class FileUpdateNotificationSnoozeDataStore(string filePath) : IUpdateNotificationSnoozeDataStore
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<UpdateNotificationData> Get()
    {
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            await using FileStream stream = File.OpenRead(filePath);
            var contract = await JsonSerializer.DeserializeAsync<UpdateNotificationSnoozeDataContract>(stream).ConfigureAwait(false);
            return contract?.ToDomain();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Warn(ex, "Failed to read the update notification snooze data", filePath);
            return null;
        }
    }

    public async Task Save(UpdateNotificationData data)
    {
        var contract = UpdateNotificationSnoozeDataContract.FromDomain(data);
        await using FileStream stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, contract).ConfigureAwait(false);
    }

    public Task Delete()
    {
        File.Delete(filePath);
        return Task.CompletedTask;
    }
}
