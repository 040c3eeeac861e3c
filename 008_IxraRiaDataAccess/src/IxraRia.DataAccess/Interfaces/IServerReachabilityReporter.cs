/*
 * Receives reachability reports: either a response arrived, or none did, with the exception passed
 * along.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface IServerReachabilityReporter
{
    void ReportResponseReceived();
    void ReportNoResponse(Exception exception);
}
