namespace IxraRia.Application.Feedback;

public enum FeedbackType
{
    Feedback,
    BugReport,
    AutoReport
}
