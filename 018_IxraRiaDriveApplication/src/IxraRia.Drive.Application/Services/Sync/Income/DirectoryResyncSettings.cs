namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// With a 60 minute window and a 2 minute period, a directory enumerated once is checked by up to
/// 30 passes.
/// </summary>
public sealed class DirectoryResyncSettings
{
    // How long after enumerating a directory it can still be found behind its
    // account's cursor, and so still be healed.
    public TimeSpan HealingWindow { get; init; } = TimeSpan.FromMinutes(60);

    // Each healing pass walks the directories enumerated within the window,
    // once per period, whether or not anything changed.
    public TimeSpan HealingPassPeriod { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Also the queue's duplicate window for enumerated refreshes. At 20 refreshes per minute,
    /// background refreshes average one every 3 seconds.
    /// </summary>
    public TimeSpan MinimumRefreshInterval { get; init; } = TimeSpan.FromSeconds(5);

    // Refreshes are drained from the queue under a steady-state budget.
    public int BackgroundRefreshesPerMinute { get; init; } = 20;

    // How long knowledge of who knocked a directory out of sync is worth keeping.
    public TimeSpan AttributionLifetime { get; init; } = TimeSpan.FromMinutes(10);
}
