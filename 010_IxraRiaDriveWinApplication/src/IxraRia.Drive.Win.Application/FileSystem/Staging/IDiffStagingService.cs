using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Win.Application.FileSystem.Handles;

namespace IxraRia.Drive.Win.Application.FileSystem.Staging;

/// <summary>
/// Decides, at open time, whether an open of a diff-enabled document gets a staged diff
/// stream.
/// </summary>
public interface IDiffStagingService
{
	/// <summary>
	/// Stages a diff stream for the open when it qualifies.
	/// </summary>
	bool TryStage(IDocumentNode document, FileHandle fileHandle);

	/// <summary>
	/// Prepares the document's staged diff for sealing. Returns false when this process
	/// holds no diff staging for the document.
	/// </summary>
	bool TryPrepareSeal(IDocumentNode document);
}
