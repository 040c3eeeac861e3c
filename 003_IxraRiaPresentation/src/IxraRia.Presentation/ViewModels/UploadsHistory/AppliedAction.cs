/*
 * Immutable entry giving one applied action's kind, display text and status.
 */
namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public class AppliedAction {
    public AppliedAction(AppliedActionType type, string statusText, AppliedActionStatus status) {
        Type = type;
        StatusText = statusText;
        Status = status;
    }

    public AppliedActionType Type { get; }
    public string StatusText { get; }
    public AppliedActionStatus Status { get; }
    /// <summary>
    /// Ordering is by the displayed text, so the list is alphabetical by what the user reads.
    /// </summary>
    public string SortKey => StatusText;
}
