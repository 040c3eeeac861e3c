using IxraRia.Application.Exceptions;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using static IxraRia.Application.ApplicationContext;

namespace IxraRia.Application.Authorization;

/// <summary>
/// Revokes the tokens of ended sessions on the backend. A token is stored first, so it survives a
/// restart, and removed once the backend has revoked it or no longer knows it; a token the backend
/// could not be asked about stays for the next run.
/// </summary>
internal sealed class AuthTokenRevocationQueue : IAuthTokenRevocationQueue
{
    private readonly IAuthTokenRevocationStorage _storage;
    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _itemsLock = new();
    private readonly SemaphoreSlim _processing = new(1, 1);
    private readonly List<PendingTokenRevocation> _items;

    public AuthTokenRevocationQueue(IAuthTokenRevocationStorage storage, IDataAccessWrapper dataAccessWrapper)
    {
        _storage = storage;
        _dataAccessWrapper = dataAccessWrapper;
        _items = storage.Load().ToList();
    }

    public void Enqueue(CurrentSession session)
    {
        var item = PendingTokenRevocation.FromSession(session);
        if (item is null)
        {
            _logger.Info("The ended session holds no tokens; nothing to revoke.");
            return;
        }

        lock (_itemsLock)
        {
            if (_items.Any(x => x.AuthTokenId == item.AuthTokenId))
            {
                return;
            }

            _items.Add(item);
            _storage.Save(_items.ToList());
        }

        _logger.Info("A session token is queued for revocation.", item.AuthTokenId);
    }

    public void ProcessInBackground()
    {
        _ = Task.Run(() => ProcessPendingAsync(CancellationToken.None)).ContinueWith(
            task => _logger.Error(task.Exception!, "Background token revocation failed."),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task ProcessPendingAsync(CancellationToken cancellationToken)
    {
        await _processing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PendingTokenRevocation[] pending;
            lock (_itemsLock)
            {
                pending = _items.ToArray();
            }

            foreach (var item in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await TryRevokeAsync(item).ConfigureAwait(false))
                {
                    continue;
                }

                lock (_itemsLock)
                {
                    _items.Remove(item);
                    _storage.Save(_items.ToList());
                }
            }
        }
        finally
        {
            _processing.Release();
        }
    }

    /// <returns><see langword="true"/> when the token needs no further revocation.</returns>
    private async Task<bool> TryRevokeAsync(PendingTokenRevocation item)
    {
        try
        {
            await _dataAccessWrapper.GetLoginClient().DeleteAuthToken(item.ToArgs()).ConfigureAwait(false);
            _logger.Info("A queued session token was revoked.", item.AuthTokenId);
            return true;
        }
        catch (AuthorizationException ex)
        {
            // The backend refused the token itself: it is gone or no longer usable, so nothing is left to revoke.
            _logger.Info("A queued session token is no longer valid on the backend.", item.AuthTokenId, ex.AuthErrorCode);
            return true;
        }
        catch (Exception ex) when (ex is RequestCancelledException or ServerOfflineException or HttpRequestException or TaskCanceledException)
        {
            _logger.Warn(ex, "A queued session token could not be revoked yet; it stays queued.", item.AuthTokenId);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "A queued session token could not be revoked; it stays queued.", item.AuthTokenId);
            return false;
        }
    }
}
