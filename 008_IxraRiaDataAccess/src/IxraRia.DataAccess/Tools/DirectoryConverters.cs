using IxraRia.Common.Extensions;
using IxraRia.Core.Domain;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.DataAccess.Api.Directories;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using DirectoryKind = IxraRia.Core.Domain.ValueObjects.DirectoryKind;

namespace IxraRia.DataAccess.Tools;

/// <summary>
/// The domain's directories from the directories API's answers.
/// </summary>
internal static class DirectoryConverters
{
    public static List<Directory> ConvertGetDirectoryResponse(GetDirectoriesResponse response)
    {
        return response.Directories?
                   .Select(directory => ConvertDirectory(directory, directory.AccountId))
                   .ToList()
               ?? [];
    }

    public static Directory ConvertCreatedDirectory(DirectoryDto directory, long accountId)
    {
        return ConvertDirectory(directory, accountId);
    }

    private static Directory ConvertDirectory(DirectoryDto directory, long accountId)
    {
        return new Directory
        {
            Id = directory.Id,
            ParentId = directory.ParentId,
            AccountId = accountId,
            Name = directory.Name.ReplaceForbiddenChars(),
            Kind = ConvertKind(directory.Kind),
            Policy = new FilePolicy { Permissions = ConvertPermissions(directory.Policy) },
            DirectoryClientAccess = ConvertClientAccess(directory),
            IsSealed = directory.IsSealed,
            DirectoriesCount = directory.DirectoriesCount,
            DocumentsCount = directory.DocumentsCount,
            PathIds = directory.PathIds ?? [],
            IsLinkedWithOrganizers = directory.LinkedWithOrganizers,
        };
    }

    private static DirectoryKind ConvertKind(string? kind) => kind switch
    {
        Constants.DirectoryKind.SilosRoot => DirectoryKind.AccountRoot,
        Constants.DirectoryKind.ClientDefault => DirectoryKind.ClientDefault,
        _ => DirectoryKind.Default,
    };

    private static FolderClientAccess? ConvertClientAccess(IClientAccessInfo clientAccess)
    {
        if (clientAccess.IsClientHasNoAccess) return FolderClientAccess.NoAccess;
        if (clientAccess.IsClientHasReadWriteAccess) return FolderClientAccess.ReadWrite;
        if (clientAccess.IsClientHasReadAccess) return FolderClientAccess.Read;

        return null;
    }

    private static FilePermissions ConvertPermissions(DirectoryDto.DirectoryPolicyDto? policy)
    {
        var permissions = FilePermissions.None;
        if (policy is null) return permissions;

        if (policy.CanCreate) permissions |= FilePermissions.CanCreate;
        if (policy.CanUpdate) permissions |= FilePermissions.CanUpdate;
        if (policy.CanDestroy) permissions |= FilePermissions.CanDestroy;
        if (policy.CanMove) permissions |= FilePermissions.CanMove;
        if (policy.CanCreateFileRequest) permissions |= FilePermissions.CanCreateFileRequest;
        if (policy.CanDuplicate) permissions |= FilePermissions.CanDuplicate;
        if (policy.CanEditUserAccess) permissions |= FilePermissions.CanEditUserAccess;

        return permissions;
    }
}
