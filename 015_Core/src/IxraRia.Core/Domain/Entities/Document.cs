/*
 * Document entity combining file identity (id, parent, account, name) with approval, signing,
 * payment, bill and upload state. Only a few members carry explicit JSON names. The derived
 * signature flags are computed from SignatureRequest and excluded from Newtonsoft serialization,
 * so they are never written out or read back.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Entities;

[Localizable(false)]
public class Document : IHasId, IDocument, IFile, IHasFilePolicy, IDocumentESign, IApproveDocument
{
    [JsonProperty("id")]
    public required long Id { get; set; }

    [JsonProperty("parentId")]
    public required long? ParentId { get; set; }

    [JsonProperty("accountId")]
    public required long AccountId { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    public string? Notes { get; set; }
    public string? BlobSignedId { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("policy")]
    public FilePolicy Policy { get; set; }

    public bool SeenByReceiver { get; set; }
    public bool IsSealed { get; set; }
    public bool IsApproved { get; set; }
    public bool IsDisapproved { get; set; }
    public bool IsPendingApproval { get; set; }
    public bool IsNeedApproval { get; set; }
    public bool IsBlobESigned { get; set; }
    public string[]? DisapproveReason { get; set; }
    public bool IsPendingPayment { get; set; }
    public bool IsViewedByCurrentActor { get; set; }
    public bool IsLocked { get; set; }
    public string? NotificationState { get; set; }
    public DateTime? VoidedAt { get; set; }
    public DateTime? PendingPaymentSince { get; set; }
    /// <summary>
    /// Null and an empty list are distinct states: BillComparer.AreEqual treats two nulls as equal
    /// but a null and an empty list as different.
    /// </summary>
    public List<Bill>? Bills { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public bool HasSignatureRequest => SignatureRequest != null;

    /// <summary>
    /// True only when a request exists and has moved past Created; a null request or one still in
    /// Created yields false.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HasInitiatedSignatureRequest => SignatureRequest is { SignatureStatus: not SignatureStatus.Created };

    /// <summary>
    /// The null-conditional comparison makes a missing request read as not signed.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsSigned => SignatureRequest?.SignatureStatus == SignatureStatus.Signed;
    public SignatureRequest? SignatureRequest { get; set; }
    public DatevDocument? DatevDocument { get; set; }
    public TaxReturn? TaxReturn { get; set; }

    public string? Checksum { get; set; }

    public DateTime? BlobChangedAt { get; set; }
    public string? DownloadPath { get; set; }

    public override string ToString() => $"Id: {this.Id}, ParentId: {this.ParentId}, AccountId:{this.AccountId} Name: {this.Name}";
}
