namespace IxraRia.Domain.ApiArgs;

/// <summary>
/// Represents request information regarding accounts.
/// </summary>
public record GetAccountsArgs
{
    /// <summary>
    /// Initializes new instance of <see cref="GetAccountsArgs"/> class.
    /// </summary>
    /// <param name="updated">The date since the accounts were updated.</param>
    /// <param name="per">The amount of accounts per page.</param>
    /// <param name="page">The page number to fetch.</param>
    /// <param name="filterStr">The filter for search.</param>
    /// <param name="timeOut">The http request timeout.</param>
    /// <param name="ignoreCached">Value indicating whether response must ignore cached results.</param>
    public GetAccountsArgs(DateTime? updated, int? per, int? page, string? filterStr, TimeSpan? timeOut, bool ignoreCached = false)
    {
        // As a record, instances with equal values compare equal, and with-expressions copy all
        // six values.
        FilterStr = filterStr;
        TimeOut = timeOut;
        IgnoreCached = ignoreCached;
        Per = per;
        Page = page;
        Updated = updated;
    }

    /// <summary>
    /// Initializes new instance of <see cref="GetAccountsArgs"/> class
    /// and ignores all accounts changes retrieved previously.
    /// </summary>
    /// <param name="per">The amount of accounts per page.</param>
    /// <param name="page">The page number to fetch.</param>
    public GetAccountsArgs(int per, int page)
    {
        // Updated, TimeOut and FilterStr stay null and IgnoreCached stays false.
        Per = per;
        Page = page;
    }

    /// <summary>
    /// Private, so within this record it backs IgnoreCache, which builds a fresh instance on every
    /// read; changing one returned instance never changes the next.
    /// </summary>
    private GetAccountsArgs()
    {
    }

    /// <summary>
    /// Gets or sets the last loaded page number.
    /// </summary>
    public int? Page { get; set; }

    /// <summary>
    /// Gets or sets the date of last load.
    /// </summary>
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Gets or sets the request timeout.
    /// </summary>
    public TimeSpan? TimeOut { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the service should ignore cached server results..
    /// </summary>
    public bool IgnoreCached { get; set; }

    /// <summary>
    /// Gets or sets the amount of accounts on the page.
    /// </summary>
    public int? Per { get; set; }

    /// <summary>
    /// Gets or sets the account name/ID filter.
    /// </summary>
    public string? FilterStr { get; set; }

    /// <summary>
    /// Gets a 'ignore cache' arguments.
    /// </summary>
    public static GetAccountsArgs IgnoreCache => new() { IgnoreCached = true };
}
