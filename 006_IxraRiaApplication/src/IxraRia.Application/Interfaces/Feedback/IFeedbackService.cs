/*
 * Sends a user message of a given FeedbackType and returns whether the report was sent.
 */
using IxraRia.Application.Feedback;

namespace IxraRia.Application.Interfaces;

public interface IFeedbackService
{
    Task<bool> SendFeedback(string feedback, FeedbackType type);
}
