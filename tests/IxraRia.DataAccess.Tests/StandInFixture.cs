using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.TestSupport;

namespace IxraRia.DataAccess.Tests;

/// <summary>
/// The stand-in server (<see cref="StandInServerFixture"/>), and the DataAccess factory initialized against it as the
/// program initializes it (BackendClientFactory): one API connection for every client.
/// </summary>
public sealed class StandInFixture() : StandInServerFixture("dataaccess")
{
    public TestConnectionInfo Connection { get; } = new();

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        DataAccess.InitDataAccess(Connection, new NoReachabilityReports(), new PooledApiHttpClient(), Server.BaseUri, Server.BaseUri,
            new Uri(Server.BaseUri, "desktop/win/"), new Uri(Server.BaseUri, "desktop/win/WinReleaseInfo_V1.json"));
    }

    /// <summary>Signs in as the program's LoginService does: the login client's tokens become the session's.</summary>
    public async Task SignInAsync(string email = Email, string password = Password)
    {
        var result = await DataAccess.CreateLoginClient().LogIn(new LoginArgs(email, password, 3600, null!));
        Connection.SetLoginInfo(result.RefreshToken, result.AuthTokenId, result.AccessToken);
    }

    public IDirectoryCache NewDirectoryCache() => DataCacheFactory.CreateDirectoryCache(Folder, Guid.NewGuid().ToString("N"), 1);

    public IDocumentCache NewDocumentCache() => DataCacheFactory.CreateDocumentCache(Folder, Guid.NewGuid().ToString("N"), 1);

    public IAccountCache NewAccountCache() => DataCacheFactory.CreateAccountCache(Folder, Guid.NewGuid().ToString("N"), 1);

    private sealed class NoReachabilityReports : IServerReachabilityReporter
    {
        public void ReportResponseReceived() { }

        public void ReportNoResponse(Exception exception) { }
    }
}

/// <summary>A test double of the program's connection info: the session's tokens, kept in memory.</summary>
public sealed class TestConnectionInfo : IConnectionInfo
{
    private volatile AuthorizationInfo? _authorizationInfo;

    public string AppName => "IxraRia";
    public string AppVersionString => "5.1.0";
    public TimeSpan RequestTimeout => TimeSpan.FromSeconds(30);
    public TimeSpan UploadTimeout => TimeSpan.FromSeconds(60);
    public TimeSpan DownloadTimeout => TimeSpan.FromSeconds(60);
    public string RequestHeaderDelay => null!;
    public bool IsAuthorized { get; set; }
    public string UserAgent => AppName + " v. " + AppVersionString;

    public bool IsConnected() => true;

    public IAuthorizationInfo GetAuthorizationInfo() => _authorizationInfo!;

    public void SetLoginInfo(string refreshToken, string authTokenId, string accessToken) =>
        _authorizationInfo = new AuthorizationInfo(new AccessToken(accessToken), authTokenId, refreshToken, string.Empty);

    private sealed record AuthorizationInfo(AccessToken AccessToken, string AuthTokenId, string RefreshToken, string Domain) : IAuthorizationInfo;
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>
{
    // DataAccess is static: every test runs against the one stand-in, one after the other.
    public const string Name = "Stand-in server";
}
