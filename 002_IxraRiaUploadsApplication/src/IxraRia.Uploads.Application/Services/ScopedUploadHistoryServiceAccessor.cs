using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Services;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.Services;

public sealed class ScopedUploadHistoryServiceAccessor : IUploadHistoryServiceAccessor
{
    public bool TryGetCurrent([NotNullWhen(true)] out IUploadHistoryService? uploadHistoryService)
        => LoginScope.TryGet(out uploadHistoryService);
}
