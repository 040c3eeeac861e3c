using IxraRia.Application;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Drive.Application;

/// <summary>
/// Where the drive keeps one firm user's state: the tree, its journal, the pending changes, the versions and the trash.
/// </summary>
public sealed class DriveApplicationSettings
{
    private const string DriveFolderName = "drive";

    private DriveApplicationSettings(string driveFolder)
    {
        DriveFolder = driveFolder;
        TreeFilePath = driveFolder.Combine("tree.dat");
        TreeJournalFilePath = driveFolder.Combine("tree.journal");
        TreeRebuildSnapshotFilePath = driveFolder.Combine("tree-identities.json");
        CommitsFolder = driveFolder.Combine("commits");
        VersionsFolder = driveFolder.Combine("versions");
        TrashFilePath = driveFolder.Combine("trash.json");
    }

    /// <summary>The folder all of it lives in.</summary>
    public string DriveFolder { get; }

    public string TreeFilePath { get; }

    public string TreeJournalFilePath { get; }

    public string TreeRebuildSnapshotFilePath { get; }

    public string CommitsFolder { get; }

    public string VersionsFolder { get; }

    public string TrashFilePath { get; }

    /// <summary>The settings of the signed-in user, under the application's firm-user storage.</summary>
    public static DriveApplicationSettings ForProfile(IUserInfo userInfo) =>
        ForFirmUser(ApplicationContext.FirmUserStorage.RootFolder, userInfo.Firm, userInfo.UserId!.Value.ToString());

    /// <summary>The settings of a firm user under the given firm-user storage root.</summary>
    public static DriveApplicationSettings ForFirmUser(string rootFolder, string firm, string userId)
    {
        var profileFolder = ApplicationContext.FirmUserStorage.ProfileFolder(
            rootFolder, ApplicationContext.FirmUserStorage.ProfileKey(firm, userId));

        return new DriveApplicationSettings(profileFolder.Combine(DriveFolderName));
    }

    public DriveApplicationSettings EnsureFoldersExist()
    {
        Directory.CreateDirectory(DriveFolder);
        Directory.CreateDirectory(CommitsFolder);
        Directory.CreateDirectory(VersionsFolder);
        return this;
    }
}
