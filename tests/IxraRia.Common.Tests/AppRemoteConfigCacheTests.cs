using IxraRia.Common.Logging;
using IxraRia.Common.RemoteConfig;

namespace IxraRia.Common.Tests;

public class AppRemoteConfigCacheTests
{
    [Fact]
    public void The_cached_configuration_is_read_back_with_its_download_time()
    {
        using var folder = new TempFolder();
        var cache = new AppRemoteConfigCache(folder.File("remote-config.data"));
        var downloadedAt = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.FromHours(2));

        cache.Write("""{"sentry":{"same_error_max_per_hour":3,"same_error_max_per_day":50,"max_errors_per_day":500}}""", downloadedAt);
        var cached = cache.ReadOrNull();

        Assert.NotNull(cached);
        Assert.Equal(new SentryLimits(3, 50, 500), cached.Config.SentryLimits);
        Assert.Equal(downloadedAt, cached.DownloadedAt);
    }

    [Fact]
    public void A_cache_file_not_written_by_the_app_is_ignored()
    {
        using var folder = new TempFolder();
        var path = folder.File("remote-config.data");
        File.WriteAllText(path, """{"sentry":{}}""");

        Assert.Null(new AppRemoteConfigCache(path).ReadOrNull());
    }

    [Fact]
    public void Limits_that_contradict_each_other_fall_back_to_the_built_in_ones()
    {
        var config = AppRemoteConfig.Parse("""{"sentry":{"same_error_max_per_hour":500,"same_error_max_per_day":5}}""");

        Assert.Equal(SentryLimits.Default, config.SentryLimits);
    }
}
