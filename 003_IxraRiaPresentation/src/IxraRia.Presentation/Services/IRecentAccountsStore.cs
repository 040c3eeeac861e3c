using System.Collections.Generic;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Keeps the recently-used accounts so a "Recent" group can be rendered
/// while the account tree is still loading.
/// </summary>
public interface IRecentAccountsStore
{
    /// <summary>
    /// A read-only list, so callers cannot add through it; use Add.
    /// </summary>
    IReadOnlyList<RecentAccount> GetRecentAccounts();

    void Add(RecentAccount account);
}
