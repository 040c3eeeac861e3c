/*
 * Holds the two upload-history folders: LegacyFolder and FirmUserRootFolder, both required at
 * initialization. CreateDefault fills them from the application context's app-data folder and
 * firm-user storage root.
 */
namespace IxraRia.Uploads.Application.Services.Migration;

public sealed record UploadHistoryRoots
{
    public required string LegacyFolder { get; init; }
    public required string FirmUserRootFolder { get; init; }

    public static UploadHistoryRoots CreateDefault()
    {
        return new UploadHistoryRoots
        {
            LegacyFolder = IxraRia.Application.ApplicationContext.AppData.AppFolder,
            FirmUserRootFolder = IxraRia.Application.ApplicationContext.FirmUserStorage.RootFolder
        };
    }
}
