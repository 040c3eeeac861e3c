namespace IxraRia.Application.Interfaces;

/// <summary>
/// High-level document context actions executed from UI (tray/shell).
/// </summary>
public interface IDocumentActionsService
{
    /// <summary>
    /// Executes "create tax return" flow for an existing root document and returns created tax return id.
    /// </summary>
    Task<long> CreateTaxReturn(long accountId, long documentId);
}
