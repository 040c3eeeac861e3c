namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Resolves the race between placeholder collection and a newly published local change.
/// </summary>
public sealed class ChangeClaims
{
    /// <summary>
    /// One lock guards both sets, so a claim and a withdrawal of the same ID cannot interleave;
    /// whichever takes the lock first wins.
    /// </summary>
    private readonly object _lock = new();
    private readonly HashSet<Guid> _claimedForPush = [];
    private readonly HashSet<Guid> _withdrawn = [];

    /// <summary>Claims a change for push unless a withdrawal has already succeeded.</summary>
    public bool TryClaimForPush(Guid changeId)
    {
        lock (_lock)
        {
            if (_withdrawn.Contains(changeId))
            {
                return false;
            }

            // Claims are not counted: claiming an already claimed ID changes nothing, and one
            // Forget or Retire releases it.
            _claimedForPush.Add(changeId);
            return true;
        }
    }

    /// <summary>Withdraws all changes unless any has already been claimed for push.</summary>
    public bool TryWithdraw(IReadOnlyCollection<Guid> changeIds)
    {
        lock (_lock)
        {
            // All or nothing: if any ID is claimed, none is withdrawn. An empty collection
            // withdraws nothing and still returns true.
            if (changeIds.Any(_claimedForPush.Contains))
            {
                return false;
            }

            _withdrawn.UnionWith(changeIds);
            return true;
        }
    }

    /// <summary>Reverses a local withdrawal mark when the target no longer needs it, e.g. after Undelete.</summary>
    public void CancelWithdrawal(IReadOnlyCollection<Guid> changeIds)
    {
        lock (_lock)
        {
            _withdrawn.ExceptWith(changeIds);
        }
    }

    /// <summary>
    /// Retires a change the sender resolved locally without a push.
    /// Unlike <see cref="Forget"/>, this marks the ID withdrawn, so it can no longer be claimed for push.
    /// </summary>
    public void Retire(Guid changeId)
    {
        lock (_lock)
        {
            _claimedForPush.Remove(changeId);
            _withdrawn.Add(changeId);
        }
    }

    /// <summary>Final cleanup after a completed change.</summary>
    public void Forget(Guid changeId)
    {
        lock (_lock)
        {
            // The withdrawn set is left as is, so a retired ID stays unclaimable after Forget.
            _claimedForPush.Remove(changeId);
        }
    }
}
