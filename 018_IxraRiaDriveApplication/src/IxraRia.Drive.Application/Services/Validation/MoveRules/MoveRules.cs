/*
 * Defines the individual move rules for directories and documents, each returning Allow or a Deny
 * with a message. Rules that read server state allow the move outright when the source has no
 * server entity, so locally new items are judged only by local directory kinds. Directory rules
 * check permissions, source and target kinds, and organizer links; document rules check
 * permissions, target kinds and workflow states, which are stricter when the target belongs to
 * another account.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Validation.MoveRules;

// directory
public sealed class ValidatePermissionsMoveDirectoryRule : IMoveDirectoryRule
{
    /// <summary>
    /// Moving needs CanDestroy on the source and CanUpdate on the target, each only where a policy
    /// is present, since a null policy places no restriction. A source without a server entity
    /// returns before the target is checked at all.
    /// </summary>
    public ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory)
    {
        if (directory.CloudDirectory is null)
        {
            return ValidateResult.Allow();
        }

        if (directory.CloudDirectory.Policy is not null
            && !directory.CloudDirectory.Policy.Permissions.HasFlag(FilePermissions.CanDestroy))
        {
            return ValidateResult.Deny("Directory policy permissions forbid to move directory.");
        }

        // The target may lack a server entity, for example a new local directory; the
        // null-conditional then yields null and this check is skipped.
        if (targetDirectory.CloudDirectory?.Policy is not null
            && !targetDirectory.CloudDirectory.Policy.Permissions.HasFlag(FilePermissions.CanUpdate))
        {
            return ValidateResult.Deny("Target directory policy permissions forbid to update directory.");
        }

        return ValidateResult.Allow();   
    }
}

/// <summary>
/// Forbids moving the three special directory kinds by looking only at the local node; every other
/// kind reaches the discard arm and is allowed.
/// </summary>
public sealed class RestrictedSourceDirectoriesMoveDirectoryRule : IMoveDirectoryRule
{
    public ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory)
        => directory.LocalDirectory.Kind switch
        {
            DirectoryKind.Root => ValidateResult.Deny("Cannot move Root directory."),
            DirectoryKind.AccountRoot => ValidateResult.Deny("Cannot move documents_root directory."),
            DirectoryKind.ClientDefault => ValidateResult.Deny("Cannot move move client_default directory."),
            _ => ValidateResult.Allow()
        };
}

/// <summary>
/// Only Root and AccountRoot are refused as destinations; unlike the source rule, a ClientDefault
/// directory is an accepted target.
/// </summary>
public sealed class RestrictedTargetDirectoriesMoveDirectoryRule : IMoveDirectoryRule
{
    public ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory)
        => targetDirectory.LocalDirectory.Kind switch
        {
            DirectoryKind.Root => ValidateResult.Deny("Cannot move directory to root directory."),
            DirectoryKind.AccountRoot => ValidateResult.Deny("Cannot move directory to documents_root directory."),
            _ => ValidateResult.Allow()
        };
}

/// <summary>
/// Denies moving a directory that the server marks as linked with organizers.
/// </summary>
public sealed class RestrictedDirectoryStatesMoveDirectoryRule : IMoveDirectoryRule
{
    public ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory)
    {
        if (directory.CloudDirectory is null)
        {
            return ValidateResult.Allow();
        }

        // The flag is nullable on the entity and null means it was not loaded; this is thrown
        // rather than returned as a denial, so it escapes the rule set's loop and the caller sees
        // an exception.
        if (directory.CloudDirectory.IsLinkedWithOrganizers is null)
        {
            throw new InvalidOperationException("Directory entity should contain linked_with_organizers field (forgot to include?).");
        }

        // The 'is true' pattern is needed because the value is a bool?; after the null check it
        // can only be true or false.
        if (directory.CloudDirectory.IsLinkedWithOrganizers
            is true)
        {
            return ValidateResult.Deny("Cannot move directory linked with organizers.");
        }

        return ValidateResult.Allow();
    }
}

// document
public sealed class ValidatePermissionsMoveDocumentRule : IMoveDocumentRule
{
    public ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory)
    {
        // Unlike the directory permission rule, the target directory's permissions are not
        // examined; only CanDestroy on the document's own policy matters.
        if (document.CloudDocument is null)
        {
            return ValidateResult.Allow();
        }

        if (document.CloudDocument.Policy is not null
            && !document.CloudDocument.Policy.Permissions.HasFlag(FilePermissions.CanDestroy))
        {
            return ValidateResult.Deny("Document policy permissions forbid to move document.");
        }

        return ValidateResult.Allow();
    }
}

/// <summary>
/// Refuses the same two target kinds as the directory target rule, judged from the local node so it
/// also applies to documents without a server entity.
/// </summary>
public sealed class RestrictedTargetDirectoriesMoveDocumentRule : IMoveDocumentRule
{
    public ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory)
        => targetDirectory.LocalDirectory.Kind switch
        {
            DirectoryKind.Root => ValidateResult.Deny("Cannot move document to root directory."),
            DirectoryKind.AccountRoot => ValidateResult.Deny("Cannot move document to documents_root directory."),
            _ => ValidateResult.Allow()
        };
}

public sealed partial class RestrictedDocumentStatesMoveDocumentRule : IMoveDocumentRule
{
    /// <summary>
    /// Chooses the state checks by comparing the local account ids of the document and the target
    /// directory; equal ids take the lighter same-account path, any difference the stricter
    /// cross-account one.
    /// </summary>
    public ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory)
    {
        if (document.LocalDocument.AccountId == targetDirectory.LocalDirectory.AccountId)
        {
            return ValidateMoveInTheSameAccount(document, targetDirectory);
        }

        return ValidateMoveBetweenAccounts(document, targetDirectory);
    }

    /// <summary>
    /// Within one account, documents pending approval, pending payment or waiting on signing
    /// actions are kept out only of directories whose client access is Read or ReadWrite.
    /// </summary>
    private ValidateResult ValidateMoveInTheSameAccount(MetaDocument document, MetaDirectory targetDirectory)
    {
        if (document.CloudDocument is null)
        {
            return ValidateResult.Allow();
        }

        // Prefers the server's access value when the target exists on the server, and falls back
        // to the local node's value for a target without a server entity.
        var directoryClientAccess = targetDirectory.CloudDirectory is null
            ? targetDirectory.LocalDirectory.DirectoryClientAccess
            : targetDirectory.CloudDirectory.DirectoryClientAccess;
        
        // A missing access value is an invariant violation and throws instead of denying.
        if (directoryClientAccess is null)
        {
            throw new InvalidOperationException("DirectoryClientAccess property expected to be filled for Directory.");
        }

        // Any access value other than Read or ReadWrite allows the move before document states are
        // looked at; for example, a pending-approval document moved into such a directory returns
        // Allow here.
        if (directoryClientAccess
            is not (FolderClientAccess.Read or
            FolderClientAccess.ReadWrite))
        {
            return ValidateResult.Allow();
        }

        // The three state checks run in this order, so a document both pending approval and
        // pending payment is reported as pending approval.
        if (document.CloudDocument.IsPendingApproval)
        {
            return ValidateResult.Deny(
                $"Document is in pending_approval state cannot be moved to directory with '{directoryClientAccess}' access.");
        }

        if (document.CloudDocument.IsPendingPayment)
        {
            return ValidateResult.Deny(
                $"Document is in pending_payment state cannot be moved to directory with '{directoryClientAccess}' access.");
        }

        if (IsWaitingSigningActions(document.CloudDocument))
        {
            return ValidateResult.Deny(
                $"Document is in signature waiting state cannot be moved to directory with '{directoryClientAccess}' access.");
        }

        return ValidateResult.Allow();
    }

    /// <summary>
    /// Across accounts the target's client access plays no role; the document is denied for any of
    /// the three pending states and also for approved, disapproved, signed, a failed KBA signature
    /// request or a successful last upload.
    /// </summary>
    private ValidateResult ValidateMoveBetweenAccounts(MetaDocument document, MetaDirectory targetDirectory)
    {
        if (document.CloudDocument is null)
        {
            return ValidateResult.Allow();
        }

        if (document.CloudDocument.IsPendingApproval)
        {
            return ValidateResult.Deny("Document is in pending_approval state cannot be moved to directory between accounts.");
        }

        if (document.CloudDocument.IsPendingPayment)
        {
            return ValidateResult.Deny("Document is in pending_payment state cannot be moved to directory between accounts.");
        }

        if (IsWaitingSigningActions(document.CloudDocument))
        {
            return ValidateResult.Deny("Document is in signature waiting state cannot be moved to directory between accounts.");
        }

        // These finished-workflow states only block cross-account moves; within one account they
        // do not deny.
        if (document.CloudDocument.IsApproved)
        {
            return ValidateResult.Deny("Document in is_approved state cannot be moved between accounts.");
        }

        if (document.CloudDocument.IsDisapproved)
        {
            return ValidateResult.Deny("Document in is_disapproved state cannot be moved between accounts.");
        }

        if (document.CloudDocument.IsSigned)
        {
            return ValidateResult.Deny("Document in is_signed state cannot be moved between accounts.");
        }

        // SignatureRequest and DatevDocument may be null; the null-conditional then makes the
        // comparison false, so documents without them pass these two checks.
        if (document.CloudDocument.SignatureRequest?.SignatureStatus == SignatureStatus.KbaFailed)
        {
            return ValidateResult.Deny("Document in signature_status = 'kba_failed' cannot be moved between accounts.");
        }

        if (document.CloudDocument.DatevDocument?.LastUploadStatus == DatevDocumentUploadStatus.Success)
        {
            return ValidateResult.Deny("Document with datev_document.last_upload_status = 'success' cannot be moved between accounts.");
        }

        return ValidateResult.Allow();
    }
}
