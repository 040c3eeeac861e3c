/*
 * Static yes-or-no rules deciding which web actions are offered for a document, based on its
 * folder's client access and its policy flags. A missing document or directory generally disables
 * an action. A document with no policy generally allows it. IsSendNotificationAllowed allows a
 * null directory, and IsOpenInWebAllowed has no conditions at all.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.ValueObjects;
using System.Linq;

namespace IxraRia.Core.Domain.Specifications.WebActions;

public class DocumentActionsPermissions
{
    /// <summary>
    /// Listing both forms lets callers pass the extension with or without a dot, matched
    /// case-insensitively, so "PDF" and ".Pdf" both pass.
    /// </summary>
    private static readonly string[] AllowedRequestSignatureTypes = { "pdf", ".pdf" };

    public static bool IsRequestSignatureAllowed(Directory directory, Document? document, string docExtension)
    {
        if (directory == null || document == null)
        {
            return false;
        }

        if (!AllowedRequestSignatureTypes.Contains(docExtension, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only Read access qualifies, so ReadWrite and NoAccess folders both reject the request.
        if (directory.DirectoryClientAccess != FolderClientAccess.Read)
        {
            return false;
        }

        if (document.Policy != null && !document.Policy.Permissions.HasFlag(FilePermissions.CanCreateSignatureRequest))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A null policy allows linking; otherwise CanUpdate must be granted. Same rule as
    /// IsManageAccessAllowed.
    /// </summary>
    public static bool IsLinkJobsAllowed(Document? document)
    {
        if (document == null)
        {
            return false;
        }

        if (document.Policy != null && !document.Policy.Permissions.HasFlag(FilePermissions.CanUpdate))
        {
            return false;
        }

        return true;
    }

    public static bool IsManageAccessAllowed(Document? document)
    {
        if (document == null)
        {
            return false;
        }

        if (document.Policy != null && !document.Policy.Permissions.HasFlag(FilePermissions.CanUpdate))
        {
            return false;
        }

        return true;
    }

    public static bool IsOpenInWebAllowed() => true;

    public static bool IsRequestApprovalAllowed(Directory? directory)
    {
        if (directory == null)
        {
            return false;
        }

        if (directory.DirectoryClientAccess != FolderClientAccess.Read)
        {
            return false;
        }

        return true;
    }

    public static bool IsLinkToInvoiceAllowed(Directory directory)
    {
        if (directory == null)
        {
            return false;
        }

        if (directory.DirectoryClientAccess != FolderClientAccess.Read)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A null directory is allowed, and only NoAccess folders block notifications.
    /// </summary>
    public static bool IsSendNotificationAllowed(Directory? directory, Document? document)
    {
        if (document == null)
        {
            return false;
        }

        if (directory?.DirectoryClientAccess == FolderClientAccess.NoAccess)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Like FileDeletePermissionSpecification on CanDestroy, except that a null document is refused
    /// here.
    /// </summary>
    public static bool IsDeleteAllowed(Document? document)
    {
        if (document == null)
        {
            return false;
        }

        if (document.Policy != null && !document.Policy.Permissions.HasFlag(FilePermissions.CanDestroy))
        {
            return false;
        }

        return true;
    }
}
