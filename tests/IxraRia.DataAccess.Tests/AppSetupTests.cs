namespace IxraRia.DataAccess.Tests;

/// <summary>What the app reads without a session: the regions of the login page, the release feed, the remote config.</summary>
[Collection(StandInCollection.Name)]
public class AppSetupTests(StandInFixture fixture)
{
    [Fact]
    public async Task Reads_the_countries_the_current_one_and_its_cluster()
    {
        var countries = DataAccess.CreateCountryClient();

        var all = await countries.GetCountries();
        var current = await countries.GetCurrentCountryCode();
        var cluster = await countries.GetClusterHost(current);

        Assert.Equal("US", all[0].IsoCode);
        Assert.Equal("US", current);
        Assert.Equal(fixture.Server.BaseUri.GetLeftPart(UriPartial.Authority), cluster);
    }

    [Fact]
    public async Task Reads_the_release_feed_downloads_the_installer_and_the_remote_config()
    {
        var setup = Path.Combine(fixture.Folder, "setup.exe");

        var release = await DataAccess.GetUpdateClient().GetReleaseInfo();
        await DataAccess.GetUpdateClient().DownloadSetupFile(release.InstallerX64Path, setup);
        var config = await DataAccess.CreateAppRemoteConfigClient(new Uri(fixture.Server.BaseUri, "desktop/AppRemoteConfig_V1.json"),
            fixture.Connection.UserAgent).DownloadAsync(CancellationToken.None);

        Assert.Equal("5.1.0", release.Version);
        Assert.StartsWith("IxraRia 5.1.0 installer", File.ReadAllText(setup));
        Assert.Contains("same_error_max_per_hour", config);
    }
}
