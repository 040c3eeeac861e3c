/*
 * Pairs a directory's local tree node with its server entity, which is null when none was fetched,
 * such as for a directory that is new locally.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Drive.Application.FileSystem.FileTree;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.Services.Validation;

public record MetaDirectory(
    IDirectoryNode LocalDirectory,
    Directory? CloudDirectory);
