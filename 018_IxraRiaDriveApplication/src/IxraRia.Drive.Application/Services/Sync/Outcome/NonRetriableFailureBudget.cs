namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// The retry budget for failures that no retry can ever fix: after this many of them a change
/// counts as spent.
/// </summary>
internal static class NonRetriableFailureBudget
{
    public const int Max = 3;

    public static bool IsSpent(LocalChange change)
    {
        // With Max at 3, failure counts 0 to 2 leave budget, and the third failure spends it.
        return change.NonRetriableFailures >= Max;
    }
}
