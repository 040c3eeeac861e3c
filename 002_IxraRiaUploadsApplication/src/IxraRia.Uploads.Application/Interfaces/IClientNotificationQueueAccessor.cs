/*
 * Try-style access to the current queue; a true result guarantees a non-null queue.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Uploads.Application.Interfaces;

public interface IClientNotificationQueueAccessor
{
    bool TryGetCurrent([NotNullWhen(true)] out IClientNotificationQueue? queue);
}
