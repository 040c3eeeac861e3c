/*
 * Extension helpers on file entities that pick a localized entity name and test permissions
 * against the entity's policy.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Extensions;

public static class FileEntitiesExtensions
{
    public static string GetEntityName(this IFile file) => file is IDocument ? Localization.Entities_Document : Localization.Entities_Directory;

    /// <summary>
    /// Returns false when Policy is null.
    /// </summary>
    public static bool IsAllowed(this IHasFilePolicy file, FilePermissions permissions) => file.Policy is not null && file.Policy.IsAllowed(permissions);

    /// <summary>
    /// Also returns false when Policy is null, so IsAllowed and IsNotPermitted are both false for a
    /// file without a policy. Callers treat a missing policy as "not blocked".
    /// </summary>
    public static bool IsNotPermitted(this IHasFilePolicy file, FilePermissions permissions) => file.Policy is not null && file.Policy.IsAllowed(permissions) == false;
}
