/*
 * Describes one cache file; CachePath joins the folder with firm, user and cache name, so F, 42
 * and Directory give F-42-Directory.cache.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Caches;

public record CacheConfig(string AppDataFolder, string FirmName, long UserId, string CacheName, int CurrentVersion, TimeSpan SaveDelay)
{
    public const string CacheFileExtension = ".cache";

    public string CachePath { get; } = AppDataFolder.Combine($"{FirmName}-{UserId}-{CacheName}{CacheFileExtension}");
}
