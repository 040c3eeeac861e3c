/*
 * Sends feedback built from SendFeedbackArgs and returns a bool result.
 */
using IxraRia.Domain.ApiArgs;

namespace IxraRia.DataAccess.Interfaces;

public interface IFeedbackClient
{
    Task<bool> SendFeedback(SendFeedbackArgs sendFeedbackArgs);
}
