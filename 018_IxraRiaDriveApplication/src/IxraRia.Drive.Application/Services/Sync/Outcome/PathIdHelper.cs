/*
 * Walks up from the given directory through its cloud parents in the file tree and collects cloud
 * ids, nearest first. A directory without a cloud id adds nothing, but the walk still goes on to
 * its parent.
 */
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

public static class PathIdHelper
{
	public static List<long> GetPathIds(IFileTree fileTree, DirectoryNode parent)
	{
		List<long> pathIds = [];
		DirectoryNode? current = parent;
		while (current is not null)
		{
			if (current.CloudId is not null)
			{
				pathIds.Add((long)current.CloudId);
			}

			if (current.CloudParentId is null)
			{
				break;
			}

			// Stops when the parent id is not in the tree and returns the ids gathered so far.
			if (!fileTree.TryGetDirectory((long)current.CloudParentId, out DirectoryNode? parentNode))
			{
				break;
			}

			current = parentNode;
		}

		return pathIds;
	}
}
