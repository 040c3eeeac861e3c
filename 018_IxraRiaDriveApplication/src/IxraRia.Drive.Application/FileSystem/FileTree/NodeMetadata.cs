/*
 * Holds a node's name, creation, access and write times, and size.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

public record NodeMetadata(
    string Name, 
    DateTime CreationTime,
    DateTime LastAccessTime,
    DateTime LastWriteTime,
    long Size);
