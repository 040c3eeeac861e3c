/*
 * Offers two asynchronous session calls, one to check pause status and one to resume.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface ISessionPauseResumeClient
{
    Task CheckSessionPauseStatus();
    Task ResumeSession();
}
