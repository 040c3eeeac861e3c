using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Answers "which nodes hold this cloud id" without walking the tree. The stored id on each node
/// stays the source of truth: lookups verify it and log any node that changed id outside the
/// tree, because such a change cannot be indexed.
/// </summary>
internal sealed class CloudIdIndex {

	private static readonly ILogger _logger = LogManager.GetLogger();

	// A list, not a single node: several node objects can hold the same cloud id at once.
	private readonly Dictionary<long, List<IFileNode>> _nodesByCloudId = new Dictionary<long, List<IFileNode>>();

	public IReadOnlyList<IFileNode> FindAll(long cloudId) {
		if (!_nodesByCloudId.TryGetValue(cloudId, out var candidates))
			return Array.Empty<IFileNode>();

		// Holders whose id no longer matches are left out of the result but kept in the index.
		var matching = candidates.FindAll(holder => holder.CloudId == cloudId);
		if (matching.Count != candidates.Count) {
			var stalePaths = candidates
				.Where(holder => holder.CloudId != cloudId)
				.Select(holder => holder.Path)
				.ToList();
			_logger.Error("Cloud id index holds nodes whose id changed outside the tree", cloudId, stalePaths);
		}

		return matching;
	}

	public void Add(IFileNode node) {
		if (node.CloudId is not { } cloudId)
			return;

		if (!_nodesByCloudId.TryGetValue(cloudId, out var holders)) {
			holders = new List<IFileNode>(1);
			_nodesByCloudId[cloudId] = holders;
		}
		// Compares by reference, so adding the same object twice stores it once.
		if (!holders.Exists(holder => ReferenceEquals(holder, node)))
			holders.Add(node);
	}

	/// <summary>
	/// Call this before a node's cloud id changes. It searches only the entry for the node's
	/// current id, so a node added under an older id stays there.
	/// </summary>
	public void Remove(IFileNode node) {
		if (node.CloudId is not { } cloudId || !_nodesByCloudId.TryGetValue(cloudId, out var holders))
			return;

		holders.RemoveAll(holder => ReferenceEquals(holder, node));

		// Drops empty entries so an unknown id gets the shared empty array.
		if (holders.Count == 0)
			_nodesByCloudId.Remove(cloudId);
	}

	public void Rebuild(IEnumerable<IFileNode> nodes) {
		Clear();

		foreach (var node in nodes)
			Add(node);
	}

	public void Clear() => _nodesByCloudId.Clear();
}
