/*
 * Each Create call first deletes files in the app folder whose names start with
 * ".recent-accounts-", then returns a store at a path built from the user's firm and id. For
 * example, firm F and user 7 give "F-7-recent-accounts.data", a name the deletion pattern does not
 * match. An IO or access error is logged as a warning and skips the remaining deletions; other
 * exceptions propagate.
 */
using System;
using System.IO;
using IxraRia.Application;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Presentation.Services;

internal static class RecentAccountsStoreFactory
{
    private static readonly ILogger Logger = LogManager.GetLogger();

    public static FileRecentAccountsStore Create(IUserInfo userInfo)
    {
        DeleteLegacyStoreFiles();

        string path = ApplicationContext.AppData.AppFolder.Combine($"{userInfo.Firm}-{userInfo.UserId}-recent-accounts.data");

        return new FileRecentAccountsStore(path);
    }

    private static void DeleteLegacyStoreFiles()
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(ApplicationContext.AppData.AppFolder, ".recent-accounts-*"))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn(ex, "Failed to delete a legacy recent accounts file");
        }
    }
}
