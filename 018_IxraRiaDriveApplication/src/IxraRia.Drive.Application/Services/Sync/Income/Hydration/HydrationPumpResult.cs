namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Result of one bounded sequential-materialization step. This is supporting
/// progress work, not part of document-open acceptance.
/// </summary>
public enum HydrationPumpResult
{
    /// <summary>A missing range was committed during this step.</summary>
    Fetched,

    /// <summary>Every covered range is present.</summary>
    Complete,

    /// <summary>No missing range was available to fetch now.</summary>
    Idle,

    /// <summary>The prepared range request failed.</summary>
    Failed,
}
