/*
 * Holds the current file tree, if one exists; TryGetCurrent returns false when none is available.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Drive.Application.Interfaces;

public interface IFileTreeAccessor
{
    bool TryGetCurrent([NotNullWhen(returnValue: true)] out IFileTree? fileTree);
}
