using IxraRia.Core.Domain.Entities;

namespace IxraRia.Drive.Application.Services.Validation.MoveRules;

public sealed partial class RestrictedDocumentStatesMoveDocumentRule
{
    /// <summary>
    /// A signature request was sent and its signers have not finished acting on it.
    /// </summary>
    private static bool IsWaitingSigningActions(Document document) =>
        document.SignatureRequest?.SignatureStatus is SignatureStatus.Requested or SignatureStatus.PartiallySigned;
}
