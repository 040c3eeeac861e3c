/*
 * Abstracts resolving a host name to a read-only list of IP addresses.
 */
using System.Net;

namespace IxraRia.DataAccess.Http;

internal interface IHostAddressResolver
{
	Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken);
}
