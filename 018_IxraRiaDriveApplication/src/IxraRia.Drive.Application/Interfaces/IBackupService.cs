using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Version bookkeeping for a single document.
/// </summary>
public interface IBackupService
{
    string SaveBackup(DocumentNode document);
    bool TryDiscardTempContent(DocumentNode document);
}
