namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents request information regarding a single account.
/// </summary>
public class GetSingleAccountArgs
{
    /// <summary>
    /// Initializes new instance of <see cref="GetSingleAccountArgs"/> class.
    /// </summary>
    /// <param name="accountId">The identifier of account.</param>
    /// <param name="ignoreCached">Value indicates whether ignore cached results.</param>
    /// <param name="updateCache">Value indicates whether update account's results in cache.</param>
    public GetSingleAccountArgs(long accountId, bool ignoreCached, bool updateCache = true)
    {
        // The two flags are independent: updateCache defaults to true even when ignoreCached is
        // true, so bypassing the cache does not by itself turn off updating it.
        AccountId = accountId;
        IgnoreCached = ignoreCached;
        UpdateCache = updateCache;
    }

    /// <summary>
    /// Gets a value indicating whether ignore cached results.
    /// </summary>
    public bool IgnoreCached { get; }

    /// <summary>
    /// Gets a value indicating the identifier of account.
    /// </summary>
    public long AccountId { get; }

    /// <summary>
    /// Gets a value indicating whether update account in cache.
    /// </summary>
    public bool UpdateCache { get; }
}
