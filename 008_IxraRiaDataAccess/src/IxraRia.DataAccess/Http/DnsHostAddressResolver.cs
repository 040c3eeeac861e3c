/*
 * Turns a host string into IP addresses and skips DNS when the string is already an address.
 */
using System.Collections.Generic;
using System.Net;

namespace IxraRia.DataAccess.Http;

// Takes the system resolver's order untouched; HappyEyeballsConnector interleaves by family.
internal sealed class DnsHostAddressResolver : IHostAddressResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        // An IP literal comes back as a one-element list without any lookup. Names go to the
        // system resolver, which also receives the cancellation token.
        if (IPAddress.TryParse(host, out var literal))
        {
            return [literal];
        }

        return await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
    }
}
