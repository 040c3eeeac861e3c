using IxraRia.Application;
using IxraRia.Common.Extensions;

namespace IxraRia.Drive.Application.FileSystem.Migration;

/// <summary>
/// Where a drive's on-disk state lives during migration: the legacy location that is read from,
/// and the location that state is copied to.
/// </summary>
public sealed record DriveStorageRoots
{
    /// <summary>The original location: <c>{appData}/fs</c>. Source only.</summary>
    public required string LegacyFsFolder { get; init; }

    /// <summary>The destination: <c>{appData}/fu</c>.</summary>
    public required string FirmUserRootFolder { get; init; }

    /// <summary>
    /// The default roots, both under the application's data folder.
    /// </summary>
    public static DriveStorageRoots CreateDefault() =>
        new()
        {
            LegacyFsFolder = ApplicationContext.AppData.AppFolder.Combine("fs"),
            FirmUserRootFolder = ApplicationContext.AppData.AppFolder.Combine("fu")
        };
}
