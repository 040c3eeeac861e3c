namespace IxraRia.Presentation.Services;

/// <summary>
/// Account displayed on the recently selected accounts page.
/// </summary>
/// <param name="Id">Account identifier.</param>
/// <param name="Code">Account code.</param>
/// <param name="Name">Account name.</param>
public sealed record RecentAccount(long Id, string Code, string Name);
