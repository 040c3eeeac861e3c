using System.IO;

using DokanNet;

using IxraRia.Drive.Application.FileSystem.FileTree;

using FileAccess = DokanNet.FileAccess;

namespace IxraRia.Drive.Win.Application.FileSystem.Handles;

/// <summary>
/// Public interface of the HandleManager.
/// Defines contracts for handle creation, lifecycle tracking, cleanup and version pinning.
/// </summary>
public interface IHandleManager
{
	/// <summary>
	/// Number of FSNodes that currently have open handles.
	/// </summary>
	int TrackedNodeCount { get; }

	/// <summary>
	/// Total number of open handles across all FSNodes.
	/// </summary>
	int TotalHandleCount { get; }

	/// <summary>
	/// Creates a new handle for an FSNode.
	/// </summary>
	/// <param name="node">FSNode</param>
	/// <param name="access">Requested access rights</param>
	/// <param name="share">Requested share mode</param>
	/// <returns>The new FileHandle</returns>
	FileHandle CreateHandle(IFileNode node, FileAccess access, FileShare share);

	/// <summary>
	/// Removes a handle of an FSNode.
	/// </summary>
	/// <param name="node">FSNode</param>
	/// <param name="handle">Handle to remove</param>
	/// <returns>True if removed</returns>
	bool RemoveHandle(IFileNode node, FileHandle handle);

	/// <summary>
	/// Checks if the FSNode has any open write handles.
	/// </summary>
	/// <param name="node">FSNode</param>
	/// <returns>True if any handle has write access</returns>
	bool HasWriteHandles(IFileNode node);

	/// <summary>
	/// Gets the number of open handles for an FSNode.
	/// </summary>
	/// <param name="node">FSNode</param>
	/// <returns>Number of open handles</returns>
	int GetHandleCount(IFileNode node);

	/// <summary>
	/// Pins the node's open handles to the given version.
	/// </summary>
	void RepinNode(IFileNode node, string versionId);

	/// <summary>
	/// Points the handle's read snapshot at the node's current version.
	/// </summary>
	void PinCurrentVersion(IFileNode node, FileHandle handle);

	/// <summary>
	/// Points the handle's read snapshot, and the handle itself, at an explicit revision.
	/// </summary>
	void PinVersion(IFileNode node, FileHandle handle, string versionId);

	/// <summary>
	/// Points the handle at a revision together with its staged diff.
	/// </summary>
	void PinDiffVersion(IFileNode node, FileHandle handle, string versionId);

	/// <summary>
	/// Determines whether the handle's content can still be read.
	/// </summary>
	bool HasReadableVersion(FileHandle handle);

	/// <summary>
	/// Closes every open handle during client shutdown.
	/// </summary>
	void CleanupAllHandles();

	/// <summary>
	/// Determines whether the given Dokan callback targets the last open handle
	/// of its file object.
	/// </summary>
	bool IsLastHandle(IDokanFileInfo info);
}
