using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Services;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.Services.ClientNotifications;

public sealed class ScopedClientNotificationQueueAccessor : IClientNotificationQueueAccessor
{
    public bool TryGetCurrent([NotNullWhen(true)] out IClientNotificationQueue? queue)
        => LoginScope.TryGet(out queue);
}
