/*
 * Serves directory records for an account by combining a remote API, reached through the inherited
 * ApiCallWrapper, with a local IDirectoryCache guarded by the inherited Locker. Reads first look
 * in the cache under a read lock, then look again under a write lock before calling the API, and
 * store what the API returns. Create, Move and Delete call the API and then change the cache; Move
 * and Delete hold the write lock for both steps. While disconnected, GetRoot and GetDirectories
 * (when not forced) answer only from the cache. Rename takes no lock itself and re-reads the
 * parent's listing through a forced GetDirectories call, wrapped in a Polly retry policy.
 */
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Exceptions;
using IxraRia.DataAccess.Api.Directories;
using IxraRia.DataAccess.Caches;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.DataAccess.Tools;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Clients
{
    internal class DirectoryClient : ClientBase, IDirectoryClient
    {
        /// <summary>
        /// Entries are grouped by account and parent id, with null as the parent key for the root
        /// level; every read and write here happens under Locker.
        /// </summary>
        private readonly IDirectoryCache _cache;
        private readonly ILogger _logger = LogManager.GetLogger();

        internal DirectoryClient(
            IConnectionInfo connectionState,
            IApiCallWrapper apiCallWrapper,
            IDirectoryCache cache)
            : base(connectionState, apiCallWrapper)
        {
            _cache = cache;
        }

        public async Task<Directory?> Create(long accountId, long parentId, string name, string? clientAccessRight = null)
        {
            // Offline, Create does nothing and returns null, leaving the cache untouched.
            if (!ConnectionState.IsConnected())
                return null;

            var createResponse = await ApiCallWrapper.ExecuteApiCall(api =>
                api.CreateDirectory(accountId, parentId, name, clientAccessRight));

            // A response with no created object throws instead of returning null, so nothing is
            // added to the cache.
            if (createResponse.AssociatedObject == null)
            {
                throw new Exception($"Unexpected empty 'AssociatedObject' field in response from " +
                                    $"CreateDirectory(accountId: {accountId}, parentId: {parentId}, name: '{name}', clientAccessRight: {clientAccessRight}).");
            }

            var directory = DirectoryConverters.ConvertCreatedDirectory(createResponse.AssociatedObject, accountId);

            // The write lock is taken only around the cache update, after the API call has
            // finished.
            using (await Locker.WriteLockAsync())
            {
                _cache.AddOrUpdate(directory);
            }

            return directory;
        }

        public async Task<Directory?> GetRoot(long accountId)
        {
            // Connectivity is read once, so both checks below use the same value even if the
            // connection changes meanwhile.
            var isConnected = ConnectionState.IsConnected();

            using (await Locker.ReadLockAsync())
            {
                // The root is taken as the first entry cached under parent key null for this
                // account.
                var cachedDirectory = GetCachedDirectories(accountId)?.FirstOrDefault();
                if (!isConnected || cachedDirectory is not null)
                    return cachedDirectory;
            }

            using (await Locker.WriteLockAsync())
            {
                // Checked again under the write lock: a caller that waited here behind another
                // fetch finds the root that caller already stored and skips a second API call.
                var cachedDirectory = GetCachedDirectories(accountId)?.FirstOrDefault();
                if (!isConnected || cachedDirectory is not null) 
                    return cachedDirectory;
                
                var response = await ApiCallWrapper.ExecuteApiCall(api => api.GetClientRootDirectory(accountId));
                var directories = DirectoryConverters.ConvertGetDirectoryResponse(response);
                // The whole response replaces the root-level bucket. The return value is then
                // narrowed to an entry with no parent and a matching account, so the result can be
                // null even though the cache was filled.
                _cache.ReplaceAllInDirectory(accountId, null, directories);
                return directories.FirstOrDefault(d => !d.ParentId.HasValue && d.AccountId == accountId);
            }
        }

        public async Task<List<Directory>> GetDirectories(
            long accountId,
            long parentId,
            bool forceUpdate = false,
            CancellationToken cancellationToken = default)
        {
            // With forceUpdate, both cache checks and the connection check are skipped, so the API
            // is always called.
            if (!forceUpdate)
            {
                using (await Locker.ReadLockAsync())
                {
                    var cachedDirectories = GetCachedDirectories(accountId, parentId);
                    // Offline with nothing cached for this parent, the cache's null result is what
                    // gets returned.
                    if (!ConnectionState.IsConnected() || cachedDirectories is not null)
                        return cachedDirectories;
                }
            }

            // The cancellation token reaches only the wait for the write lock and the API paging
            // calls.
            using (await Locker.WriteLockAsync(cancellationToken))
            {
                if (!forceUpdate)
                {
                    var cachedDirectories = GetCachedDirectories(accountId, parentId);
                    if (!ConnectionState.IsConnected() || cachedDirectories is not null)
                        return cachedDirectories;
                }

                return await RetrieveDirectoriesAsync(accountId, parentId, cancellationToken);
            }
        }

        public async Task<Directory?> Get(long accountId, long id, bool forceUpdate = false)
        {
            if (!forceUpdate)
            {
                using (await Locker.ReadLockAsync())
                {
                    // Unlike GetRoot and GetDirectories, Get does not check the connection, so a
                    // cache miss always leads to an API call.
                    var cached = _cache.GetById(accountId, id);
                    if (cached is not null)
                        return cached;
                }
            }

            using (await Locker.WriteLockAsync())
            {
                if (!forceUpdate)
                {
                    var cached = _cache.GetById(accountId, id);
                    if (cached is not null)
                        return cached;
                }

                var response = await ApiCallWrapper.ExecuteApiCall(api => api.GetDirectoriesByIds(accountId, new[] { id }));
                // An empty or missing result yields null and leaves the cache unchanged.
                if (response?.Directories is null || response.Directories.Count == 0)
                    return null;

                var directories = DirectoryConverters.ConvertGetDirectoryResponse(response);
                // Both id and account must match, so an entry for another account is never cached
                // or returned.
                var directory = directories.FirstOrDefault(d => d.Id == id && d.AccountId == accountId);
                if (directory is null)
                    return null;

                _cache.AddOrUpdate(directory);
                return directory;
            }
        }

        public async Task<MoveDirectoryResult> Move(long accountId, long id, long? newAccountId, long newParentId)
        {
            // The move, the cache removal and the re-fetch all run under one write lock, so
            // readers never see the cache between these steps.
            using (await Locker.WriteLockAsync())
            {
                var moveResponse = await ApiCallWrapper.ExecuteApiCall(api =>
                    api.MoveDirectory(accountId, id, newAccountId, newParentId));
                // The old entry is removed under the source account before the re-fetch, so the
                // directory does not stay cached in its old place.
                _cache.RemoveById(accountId, id);

                // Example: a move with newAccountId null re-reads from accountId; with
                // newAccountId 7 it re-reads from account 7.
                var accountToRefreshAfterMove = newAccountId ?? accountId;
                var directoriesResponse = await ApiCallWrapper.ExecuteApiCall(api =>
                    api.GetDirectoriesByIds(accountToRefreshAfterMove, new[] { id }));

                // If the re-fetch finds nothing, the result carries only document ids and status,
                // Directory stays unset, and the cache keeps the removal.
                if (directoriesResponse?.Directories is null || directoriesResponse.Directories.Count == 0)
                    return new MoveDirectoryResult(moveResponse.MovedDocumentIds, moveResponse.NotMovedDocumentIds) { Status = moveResponse.Status };

                var directories = DirectoryConverters.ConvertGetDirectoryResponse(directoriesResponse);
                var movedDirectory = directories.FirstOrDefault(d => d.Id == id && d.AccountId == accountToRefreshAfterMove);
                if (movedDirectory is not null)
                    _cache.AddOrUpdate(movedDirectory);
                return new MoveDirectoryResult(moveResponse.MovedDocumentIds, moveResponse.NotMovedDocumentIds)
                {
                    Status = moveResponse.Status,
                    Directory = movedDirectory
                };
            }
        }

        public async Task<Directory?> Rename(long accountId, long parentId, long id, string newName)
        {
            // No lock is held here; GetDirectories takes its own locks during the re-read below.
            try
            {
                await ApiCallWrapper.ExecuteApiCall(api => api.RenameDirectory(id, newName));
            }
            catch (ServerRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                throw new EntityWasDeletedException(
                    message: $"Directory was already deleted. AccountId: {accountId}, ParentId: {parentId}, Directory: {id}.");
            }

            var directory = await GetDirectoryFromApiWithRetry(accountId, parentId, id);

            // Null here means the renamed directory was still missing from its parent's listing
            // after the policy's retries.
            if (directory is null)
            {
                throw new Exception(
                    $"Cannot find renamed directory with id '{id}', account: {accountId}.");
            }

            return directory;
        }

        public async Task Delete(long accountId, long id)
        {
            using (await Locker.WriteLockAsync())
            {
                // The cache entry is removed only after the API call completes without throwing.
                await ApiCallWrapper.ExecuteApiCall(api => api.DeleteDirectory(accountId, id));
                _cache.RemoveById(accountId, id);
            }
        }

        /// <summary>
        /// Takes no lock itself; within this class it is called only while Locker is held. A null
        /// from the cache passes through as null, while a hit is copied into a new list.
        /// </summary>
        public List<Directory>? GetCachedDirectories(long accountId, long? parentId = null)
        {
            return _cache.GetAllInDirectory(accountId, parentId)?.ToList();
        }

        private async Task<Directory?> GetDirectoryFromApiWithRetry(long accountId, long parentDirectoryId, long directoryId)
        {
            // A new policy object is created for each call.
            var retryPolicy = RetryPolicyHelper.CreateDirectoryFetchRetryPolicy();

            return await retryPolicy.ExecuteAsync(async () =>
                await GetDirectoryFromApi(accountId, parentDirectoryId, directoryId));
        }

        private async Task<Directory?> GetDirectoryFromApi(long accountId, long parentId, long id)
        {
            // forceUpdate true bypasses the cached listing, so the new name comes from the server,
            // and this call also replaces the cached children of the parent.
            var directories = await GetDirectories(accountId, parentId, true);
            var directory = directories?.FirstOrDefault(x => x.Id == id);

            return directory;
        }

        private async Task<List<Directory>> RetrieveDirectoriesAsync(long accountId, long parentId, CancellationToken cancellationToken)
        {
            var directories = await GetDirectoriesFromApiAsync(accountId, parentId, cancellationToken);

            // The parent's whole bucket is replaced, so children that are no longer in the
            // server's listing drop out of the cache.
            _cache.ReplaceAllInDirectory(accountId, parentId, directories);

            return directories;
        }

        private async Task<List<Directory>> GetDirectoriesFromApiAsync(
            long accountId,
            long parentId,
            CancellationToken cancellationToken)
        {
            // Pages are numbered from 1 and requested 500 at a time.
            var pageNum = 1;
            // Keyed by Id, so a directory that appears on two pages is kept once. Example: page 1
            // gives ids 1 and 2, page 2 gives 2 and 3; the result holds 1, 2 and 3, with the copy
            // of 2 from page 2.
            var result = new Dictionary<long, Directory>();

            while (true)
            {
                var getDirectoriesResponse = await ApiCallWrapper.ExecuteApiCall(api =>
                    api.GetDirectories(accountId, parentId, pageSize: 500, pageNum: pageNum, cancellationToken));

                if (getDirectoriesResponse.Directories == null)
                {
                    throw new Exception($"Unexpected empty 'Directories' field in response from " +
                                        $"GetDirectories(accountId: {accountId}, parentId: {parentId}, pageSize: {500}, pageNum: {pageNum}).");
                }

                if (getDirectoriesResponse.MetaInfo == null)
                {
                    throw new Exception($"Unexpected empty 'MetaInfo' field in response from " +
                                        $"GetDirectories(accountId: {accountId}, parentId: {parentId}, pageSize: {500}, pageNum: {pageNum}).");
                }

                var directories = DirectoryConverters.ConvertGetDirectoryResponse(getDirectoriesResponse);

                foreach (var directory in directories)
                {
                    result[directory.Id] = directory;
                }

                // Example: TotalPages 3 requests pages 1, 2 and 3; TotalPages 0 or 1 stops after
                // page 1.
                if (pageNum >= getDirectoriesResponse.MetaInfo.TotalPages)
                    break;
                
                pageNum++;
            }

            return result.Values.ToList();
        }
    }
}
