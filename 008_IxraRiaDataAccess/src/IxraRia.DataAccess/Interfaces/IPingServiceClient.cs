/*
 * Exposes one asynchronous Ping call with no arguments and no result.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface IPingServiceClient
{
    Task Ping();
}
