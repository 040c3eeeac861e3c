namespace IxraRia.Application.Authorization;

/// <summary>
/// file-based stored of <see cref="PendingTokenRevocation"/> list
/// Stored in FileSaveLocationOptions.LocalPath
/// </summary>
internal interface IAuthTokenRevocationStorage
{
    /// <summary>
    /// Load stored items or return empty list in case on error
    /// </summary>
    IReadOnlyList<PendingTokenRevocation> Load();
    /// <summary>
    /// Save passed items rewriting all previously saved by this args
    /// </summary>
    void Save(IReadOnlyList<PendingTokenRevocation> items);
    /// <summary>
    /// Delete the storage file if it exists.
    /// </summary>
    void Delete();
}
