/*
 * Holds the connection state, the API call wrapper and a reader-writer lock for a client's
 * methods. Each client instance creates its own lock, so the lock only coordinates calls made on
 * that instance.
 */
using IxraRia.Common.Threading;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients;

internal abstract class ClientBase
{
    internal ClientBase(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper)
    {
        ConnectionState = connectionState;
        ApiCallWrapper = apiCallWrapper;
        Locker = new ReaderWriterLockAsync(int.MaxValue);
    }

    protected IConnectionInfo ConnectionState { get; }
    
    protected IApiCallWrapper ApiCallWrapper { get; }
    
    protected ReaderWriterLockAsync Locker { get; }
}
