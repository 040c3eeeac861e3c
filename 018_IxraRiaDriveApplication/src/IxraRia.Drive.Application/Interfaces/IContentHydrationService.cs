using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Income;
using IxraRia.Drive.Application.Services.Sync.Income.Hydration;

namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Brings a cloud document's content to this machine: a read waits for the ranges it asks for, the rest is filled
/// in the background, and the finished download becomes the document's current version.
/// </summary>
public interface IContentHydrationService
{
    /// <summary>Reads a range of a document whose content is not local, waiting for that range only.</summary>
    Task<HydrationReadResult> ReadRangeAsync(IDocumentNode document, long offset, byte[] buffer);

    /// <summary>Brings the whole content of the document, waiting until it is the current version.</summary>
    Task<SyncContentResult> EnsureContentAsync(IDocumentNode document, CancellationToken cancellationToken = default);

    /// <summary>Names the version an edit of the document can be staged against while its content downloads.</summary>
    Task<HydrationBaseResult> AttachToBaseAsync(IDocumentNode document, CancellationToken cancellationToken = default);
}
