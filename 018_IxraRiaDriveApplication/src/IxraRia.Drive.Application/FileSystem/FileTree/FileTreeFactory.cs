/*
 * Assembles a FileTree from encrypted storage at the settings' tree file path and a journal at the
 * journal file path, both sharing one JSON converter; only the storage gets the optional
 * scheme-mismatch observer.
 */
using IxraRia.Drive.Application.FileSystem.FileTree.Journal;
using Newtonsoft.Json;
using IxraRia.Common.Crypto;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Creates a fully initialised <see cref="FileTree"/> instance.
/// </summary>
public static class FileTreeFactory
{
    public static FileTree Create(DriveApplicationSettings driveApplicationSettings, JsonConverter jsonConverter, TimeProvider timeProvider, IDataSchemeMismatchObserver? schemeMismatchObserver = null)
    {
        // Only the settings are checked here, since both file paths come from them.
        ArgumentNullException.ThrowIfNull(driveApplicationSettings);

        EncryptedFileTreeStorage storage = new(driveApplicationSettings.TreeFilePath, jsonConverter, schemeMismatchObserver);
        FileTreeJournal journal = new(driveApplicationSettings.TreeJournalFilePath, 9, jsonConverter);
        return new FileTree(storage, journal, timeProvider);
    }
}
