using System.Threading.Tasks;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Presentation-layer seam so the upload actions share one confirm behaviour.
/// </summary>
public interface IUploadConfirmationDialogService
{
    /// <summary>Asks the user to confirm removing every file off the tray.</summary>
    Task<bool> ConfirmRemoveAllAsync(int fileCount);

    /// <summary>
    /// Asks the user to confirm overwriting the tray with a dropped batch.
    /// </summary>
    Task<bool> ConfirmReplaceFoldersAsync(int fileCount, string targetFolderName);

    /// <summary>
    /// Asks the user to confirm discarding the tray to switch accounts.
    /// </summary>
    Task<bool> ConfirmChangeAccountAsync(int fileCount, string targetAccountName);
}
