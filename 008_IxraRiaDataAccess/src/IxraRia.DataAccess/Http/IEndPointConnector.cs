/*
 * Abstracts asynchronously opening a Socket connected to a given IP endpoint.
 */
using System.Net;
using System.Net.Sockets;

namespace IxraRia.DataAccess.Http;

internal interface IEndPointConnector
{
	Task<Socket> ConnectAsync(IPEndPoint endPoint, CancellationToken cancellationToken);
}
