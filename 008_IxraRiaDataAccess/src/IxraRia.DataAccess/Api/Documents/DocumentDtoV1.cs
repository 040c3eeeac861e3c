/*
 * Maps the single document object returned by the v1 document endpoints.
 * GetDocumentRequest.Response holds one under its "document" key, and UpdateDocumentRequest.Run
 * casts its parsed reply to this type. Only Id and Name are marked required. Many value-type
 * properties are non-nullable, so a key that is absent leaves the default value (0, false or
 * DateTime.MinValue). An explicit JSON null for those properties makes Newtonsoft deserialization
 * throw.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Documents;

public class DocumentDtoV1
{
    [JsonProperty("id")]
    public required long Id { get; init; }

    [JsonProperty("name")]
    public required string Name { get; init; }
    [JsonProperty("notes")]
    public string Notes { get; init; }
    [JsonProperty("doc_dir_id")]
    public long DocDirId { get; init; }
    [JsonProperty("creator_type")]
    public string CreatorType { get; init; }
    [JsonProperty("creator_id")]
    public long CreatorId { get; init; }
    /// <summary>
    /// The JSON key client_id is exposed as AccountId, the same mapping DocumentV3 uses.
    /// </summary>
    [JsonProperty("client_id")]
    public long AccountId { get; init; }
    [JsonProperty("seen_by_receiver")]
    public bool SeenByReceiver { get; init; }
    [JsonProperty("need_approval")]
    public bool NeedApproval { get; init; }
    /// <summary>
    /// created_at, updated_at and uploaded_at are non-nullable DateTime. deleted_at,
    /// pending_payment_since and voided_at are DateTime? and may be null.
    /// </summary>
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; init; }
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt { get; init; }
    [JsonProperty("last_document_action_id")]
    public long LastDocumentActionId { get; init; }
    [JsonProperty("approval_state")]
    public string ApprovalState { get; init; }
    [JsonProperty("need_notify_on_client_viewed")]
    public bool NeedNotifyOnClientViewed { get; init; }
    [JsonProperty("converting_to_png_for_signature")]
    public bool ConvertingToPngForSignature { get; init; }
    [JsonProperty("restore_path")]
    public string? RestorePath { get; init; }
    [JsonProperty("deleted_at")]
    public DateTime? DeletedAt { get; init; }
    [JsonProperty("uploaded_at")]
    public DateTime UploadedAt { get; init; }
    [JsonProperty("notification_state")]
    public string NotificationState { get; init; }
    [JsonProperty("is_approved")]
    public bool IsApproved { get; init; }
    [JsonProperty("is_disapproved")]
    public bool IsDisapproved { get; init; }
    [JsonProperty("is_sealed")]
    public bool IsSealed { get; init; }
    [JsonProperty("is_pending_approval")]
    public bool IsPendingApproval { get; init; }
    [JsonProperty("has_approval")]
    public bool HasApproval { get; init; }
    [JsonProperty("disapprove_reason")]
    public string? DisapproveReason { get; init; }
    [JsonProperty("created_by_client")]
    public bool CreatedByClient { get; init; }
    [JsonProperty("is_need_approval")]
    public bool IsNeedApproval { get; init; }
    [JsonProperty("void_reason")]
    public string? VoidReason { get; init; }
    /// <summary>
    /// This reads the JSON key is_signed. DocumentV3 reads its e-sign flag from is_esigned instead.
    /// </summary>
    [JsonProperty("is_signed")]
    public bool IsEsigned { get; init; }
    [JsonProperty("is_locked")]
    public bool IsLocked { get; init; }
    [JsonProperty("is_pending_payment")]
    public bool IsPendingPayment { get; init; }
    [JsonProperty("download_path")]
    public string DownloadPath { get; init; }
    [JsonProperty("pending_payment_since")]
    public DateTime? PendingPaymentSince { get; init; }
    [JsonProperty("is_blocked_to_move")]
    public bool IsBlockedToMove { get; init; }
    [JsonProperty("blob_signed_id")]
    public string? BlobSignedId { get; init; }
    /// <summary>
    /// DisapprovedAt is typed object, so it keeps whatever token the JSON holds without forcing a
    /// DateTime. A consumer must check its runtime type.
    /// </summary>
    [JsonProperty("disapproved_at")]
    public object? DisapprovedAt { get; init; }
    [JsonProperty("voided_at")]
    public DateTime? VoidedAt { get; init; }
}
