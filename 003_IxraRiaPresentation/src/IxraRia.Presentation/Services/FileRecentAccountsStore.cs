using System.Text.Json;
using IxraRia.Common.Logging;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Keeps the accounts the user last uploaded to in a JSON file, the latest first. A file that cannot be read is
/// treated as no recent accounts.
/// </summary>
internal sealed class FileRecentAccountsStore(string filePath) : IRecentAccountsStore
{
    private const int MaxRecentAccounts = 5;

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _lock = new();

    public IReadOnlyList<RecentAccount> GetRecentAccounts()
    {
        lock (_lock)
        {
            return Read();
        }
    }

    public void Add(RecentAccount account)
    {
        lock (_lock)
        {
            var accounts = Read().Where(recent => recent.Id != account.Id).Prepend(account).Take(MaxRecentAccounts).ToList();
            try
            {
                File.WriteAllText(filePath, JsonSerializer.Serialize(accounts));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warn(ex, "Failed to save the recent accounts", filePath);
            }
        }
    }

    private List<RecentAccount> Read()
    {
        if (!File.Exists(filePath))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<RecentAccount>>(File.ReadAllText(filePath)) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Warn(ex, "Failed to read the recent accounts", filePath);
            return [];
        }
    }
}
