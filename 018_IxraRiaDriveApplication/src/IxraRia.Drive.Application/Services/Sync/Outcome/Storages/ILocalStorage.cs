/*
 * Looks up local directory and document nodes by local id, returning null when absent.
 */
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

public interface ILocalStorage
{
    IDirectoryNode? FindDirectory(Guid localId);
    IDocumentNode? FindDocument(Guid localId);
}
