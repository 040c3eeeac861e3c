namespace IxraRia.DataAccess.Caches;

/// <summary>
/// The local caches of one signed-in user of a firm, kept in the application folder.
/// </summary>
public static class DataCacheFactory
{
    public static IAccountCache CreateAccountCache(string appFolder, string firmName, long userId) =>
        new AccountCache(appFolder, firmName, userId);

    public static IDirectoryCache CreateDirectoryCache(string appFolder, string firmName, long userId) =>
        new DirectoryCache(appFolder, firmName, userId);

    public static IDocumentCache CreateDocumentCache(string appFolder, string firmName, long userId) =>
        new DocumentCache(appFolder, firmName, userId);
}
