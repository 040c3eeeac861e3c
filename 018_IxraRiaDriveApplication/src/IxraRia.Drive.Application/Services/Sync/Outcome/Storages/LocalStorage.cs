/*
 * Looks up local directory and document nodes by local id in the file tree. It turns the tree's
 * Try pattern into a null result when the id is not present.
 */
using System;
using IxraRia.Drive.Application.FileSystem.FileTree;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using Document = IxraRia.Core.Domain.Entities.Document;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Storages
{
    public class LocalStorage : ILocalStorage
    {
        /// <summary>
        /// The only source consulted; nothing is cached here.
        /// </summary>
        private readonly Interfaces.IFileTree _fileTree;

        public LocalStorage(Interfaces.IFileTree fileTree)
        {
            _fileTree = fileTree;
        }

        public IDirectoryNode FindDirectory(Guid localId)
        {
            return _fileTree.TryGetDirectory(localId, out var directory) ? directory : null;
        }

        public IDocumentNode FindDocument(Guid localId)
        {
            return _fileTree.TryGetDocument(localId, out var document) ? document : null;
        }
    }
}
