using Newtonsoft.Json;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.DataAccess.Interfaces;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Caches;

/// <summary>
/// Caches file nodes per account in two indexes, by folder and by id, which are kept in step with
/// each other.
/// </summary>
public sealed class FileNodesCollection : IFileNodesCollection
{
    private static readonly ILogger _logger = LogManager.GetLogger();
    private readonly Dictionary<(long AccountId, long ParentId), Dictionary<long, IFile>> _fileNodes = new();
    private readonly Dictionary<(long AccountId, long Id), IFile> _filesById = new();
    /// <summary>
    /// Get answers only for folders in this set. That keeps a folder never listed (null, a cache
    /// miss) apart from one listed as empty.
    /// </summary>
    private readonly HashSet<(long AccountId, long ParentId)> _wholeListings = new();

    public FileNodesCollection()
    {
    }

    [JsonConstructor]
    public FileNodesCollection(IEnumerable<Directory> directories, IEnumerable<Document> documents,
        IEnumerable<FileNodesListing> listings)
    {
        // Folders and documents are stored separately; every node is added through
        // AddOrUpdate, which indexes it into its folder and into the lookup by id.
        IEnumerable<IFile> nodes = (directories ?? Array.Empty<Directory>()).OfType<IFile>()
            .Concat(documents ?? Array.Empty<Document>());

        foreach (var node in nodes)
        {
            AddOrUpdate(node);
        }

        // Restore which folders were listed whole.
        foreach (var listing in listings ?? Array.Empty<FileNodesListing>())
        {
            MarkListedWhole((listing.AccountId, listing.ParentId));
        }
    }

    public IEnumerable<Directory> Directories => GetTypedNodes<Directory>();
    public IEnumerable<Document> Documents => GetTypedNodes<Document>();

    public IEnumerable<FileNodesListing> Listings =>
        _wholeListings.Select(key => new FileNodesListing(key.AccountId, key.ParentId));

    public void AddOrUpdate(IFile node)
    {
        node.ThrowIfArgumentNull(nameof(node));
        Index(node);
    }

    public void Replace(long accountId, long? parentId, IEnumerable<IFile> nodes)
    {
        // Throws on duplicate ids in the listing.
        var newNodes = nodes.ToDictionary(node => node.Id);

        // Remove the nodes this folder held that are no longer in the new listing.
        var strays = GetFileNodes(accountId, parentId)?.Values
            .Where(node => !newNodes.ContainsKey(node.Id)).ToArray() ?? Array.Empty<IFile>();

        // Strays that are directories take their cached subtrees with them.
        Remove(strays);

        foreach (var node in newNodes.Values)
        {
            Index(node);
        }

        // A listing that holds a node of another folder is inconsistent, so the folder
        // stays a cache miss rather than being marked as listed whole.
        var key = GetKey(accountId, parentId);
        var misplaced = newNodes.Values.FirstOrDefault(node =>
            GetKey(node.AccountId, node.ParentId) != key);

        if (misplaced != null)
        {
            _logger.Error("A listing holds a node of another folder; the folder stays a cache miss.",
                key, (misplaced.Id, misplaced.AccountId, misplaced.ParentId));
            _wholeListings.Remove(key);
        }
        else
        {
            // The folder now holds exactly this listing, which can legitimately be empty.
            MarkListedWhole(key);
        }
    }

    /// <summary>
    /// The folder's dictionary is always present here, because MarkListedWhole creates it before
    /// adding the key.
    /// </summary>
    public IEnumerable<IFile> Get(long accountId, long? parentId) =>
        _wholeListings.Contains(GetKey(accountId, parentId))
            ? _fileNodes[GetKey(accountId, parentId)].Values
            : null;

    public IFile GetDirectory(long accountId, long id) =>
        _filesById.TryGetValue(GetKey(accountId, id), out var node) && node is Directory directory
            ? directory
            : null;

    public IFile GetDocument(long accountId, long id) =>
        _filesById.TryGetValue(GetKey(accountId, id), out var node) && node is Document document
            ? document
            : null;

    /// <summary>
    /// Returns null when the node is unknown or now lives under another parent.
    /// </summary>
    public IFile Get(long accountId, long? parentId, long id)
    {
        var file = _filesById.GetValueOrDefault(GetKey(accountId, id));

        if (file?.ParentId != parentId)
        {
            return null;
        }

        return file;
    }

    public void Remove(params IFile[] nodes)
    {
        foreach (var node in nodes)
        {
            // Forget a directory subtree.
            if (node is Directory directory)
            {
                // The subtree is read before this folder's entry is removed below. After that
                // removal it could no longer be found.
                var subnodes = GetFileNodes(directory.AccountId, directory.Id);

                if (subnodes != null)
                {
                    Remove(subnodes.Values.ToArray());
                }
            }


            // Forget a node in directory.
            if (_fileNodes.TryGetValue(GetKey(node.AccountId, node.ParentId), out var currentNodes))
            {
                currentNodes.Remove(node.Id);
            }

            // Forget a cached (index) directory content. The folder is a listing key of
            // its own, so its own whole-directory state goes with it.
            var folderKey = GetKey(node.AccountId, node.Id);
            _fileNodes.Remove(folderKey);
            _wholeListings.Remove(folderKey);

            // Forget the nodes in lookup.
            _filesById.Remove(folderKey);
        }
    }

    public void Clear()
    {
        _fileNodes.Clear();
        _wholeListings.Clear();
        _filesById.Clear();
    }

    public bool RemoveAccount(long accountId)
    {
        var keys = _fileNodes.Keys.Where(key => key.AccountId == accountId).ToList();
        var listings = _filesById.Keys.Where(key => key.AccountId == accountId).ToList();

        foreach (var key in keys)
        {
            _fileNodes.Remove(key);
        }

        var listingsRemoved = _wholeListings.RemoveWhere(key => key.AccountId == accountId);

        foreach (var key in listings)
        {
            _filesById.Remove(key);
        }

        // True when anything for the account was dropped.
        return keys.Count > 0 || listingsRemoved > 0 || listings.Count > 0;
    }

    public void ResetDirectoryContent(long accountId, long? directoryId)
    {
        // Properly remove the information about the nodes in directory.
        // The nodes themselves stay in the lookup, they may be used elsewhere.
        var key = GetKey(accountId, directoryId);

        // Does nothing unless the id belongs to a cached Directory.
        if (_filesById.TryGetValue(key, out var node) && node is Directory directory)
        {
            var subnodes = GetFileNodes(directory.AccountId, directory.Id);

            if (subnodes != null)
            {
                Remove(subnodes.Values.ToArray());
            }

            _fileNodes.Remove(key);
            _wholeListings.Remove(key);
        }
    }

    private void Index(IFile node)
    {
        // A known node that now lives in a different folder is removed from its stale folder.
        var key = GetKey(node.AccountId, node.ParentId);

        // Without this step, a moved node would be listed under both its old and new folder.
        if (_filesById.TryGetValue((node.AccountId, node.Id), out var stale)
            && GetKey(stale.AccountId, stale.ParentId) != key
            && _fileNodes.TryGetValue(GetKey(stale.AccountId, stale.ParentId), out var staleFolder))
        {
            staleFolder.Remove(node.Id);
        }

        // Index it by its folder...
        if (!_fileNodes.TryGetValue(key, out var folderNodes))
        {
            folderNodes = new();
            _fileNodes[key] = folderNodes;
        }

        folderNodes[node.Id] = node;

        // ...and in flat lookup by id.
        _filesById[(node.AccountId, node.Id)] = node;
    }

    private void MarkListedWhole((long AccountId, long ParentId) key)
    {
        // Make sure empty directories exist
        if (!_fileNodes.ContainsKey(key))
        {
            // The folder gets an empty dictionary so that Get can return an empty listing for it.
            _fileNodes[key] = new();
        }

        _wholeListings.Add(key);
    }

    private Dictionary<long, IFile> GetFileNodes(long accountId, long? parentId = null)
    {
        var key = GetKey(accountId, parentId);

        return _fileNodes.GetValueOrDefault(key);
    }

    /// <summary>
    /// The root folder has a null parent, which is stored as 0.
    /// </summary>
    private (long AccountId, long ParentId) GetKey(long accountId, long? parentId = null) =>
        (accountId, parentId ?? 0);

    /// <summary>
    /// Read from the id lookup so that each node appears once.
    /// </summary>
    private IEnumerable<TNode> GetTypedNodes<TNode>() where TNode : IFile =>
        _filesById.Values.Where(n => n is TNode).OfType<TNode>();
}

public record FileNodesListing(long AccountId, long ParentId);
