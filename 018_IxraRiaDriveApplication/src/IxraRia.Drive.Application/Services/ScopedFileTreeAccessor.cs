/*
 * Supplies the file tree held by the current login scope and returns false when there is none.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Services;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services;

public sealed class ScopedFileTreeAccessor : IFileTreeAccessor
{
    public bool TryGetCurrent([NotNullWhen(true)] out IFileTree? fileTree)
        => LoginScope.TryGet(out fileTree);
}
