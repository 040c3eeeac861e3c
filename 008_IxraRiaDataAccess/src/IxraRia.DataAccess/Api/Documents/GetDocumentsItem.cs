/*
 * Describes one entry of a v1 document list, as held in GetDocumentsResponse.Documents, together
 * with an optional embedded client record in ClientDto. Almost every field is nullable or typed
 * object, so entries that omit keys or send null still deserialize. Only Id, Name and DocDirId are
 * marked required. Unlike the other document DTOs, the key client_id stays ClientId here, while
 * the embedded "client" object is exposed as Account.
 */
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Documents;

public class GetDocumentsItem
{
    [JsonProperty("id")]
    public required long Id { get; init; }
    [JsonProperty("name")]
    public required string Name { get; init; }
    [JsonProperty("notes")]
    public string? Notes { get; init; }
    [JsonProperty("doc_dir_id")]
    public required long DocDirId { get; init; }
    [JsonProperty("creator_type")]
    public string? CreatorType { get; init; }
    /// <summary>
    /// Nullable value types (long?, bool?, DateTime?) keep a missing or null key as null instead of
    /// 0, false or DateTime.MinValue. Callers must therefore check HasValue before reading them.
    /// </summary>
    [JsonProperty("creator_id")]
    public long? CreatorId { get; init; }
    [JsonProperty("client_id")]
    public long ClientId { get; init; }
    [JsonProperty("seen_by_receiver")]
    public bool? SeenByReceiver { get; init; }
    [JsonProperty("need_approval")]
    public bool? NeedApproval { get; init; }
    [JsonProperty("created_at")]
    public DateTime? CreatedAt { get; init; }
    [JsonProperty("updated_at")]
    public DateTime? UpdatedAt { get; init; }
    [JsonProperty("last_document_action_id")]
    public long? LastDocumentActionId { get; init; }
    [JsonProperty("approval_state")]
    public string? ApprovalState { get; init; }
    /// <summary>
    /// The elements of disapproval_feedback are untyped objects, so each one holds whatever JSON
    /// token arrives.
    /// </summary>
    [JsonProperty("disapproval_feedback")]
    public List<object>? DisapprovalFeedback { get; init; }
    [JsonProperty("need_notify_on_client_viewed")]
    public bool? NeedNotifyOnClientViewed { get; init; }
    [JsonProperty("converting_to_png_for_signature")]
    public bool? ConvertingToPngForSignature { get; init; }
    /// <summary>
    /// restore_path, deleted_at, disapprove_reason and void_reason are typed object here, while
    /// DocumentDtoV1 types them as string or DateTime. This lets a value of any JSON shape be
    /// accepted, and a consumer must inspect its runtime type.
    /// </summary>
    [JsonProperty("restore_path")]
    public object? RestorePath { get; init; }
    [JsonProperty("deleted_at")]
    public object? DeletedAt { get; init; }
    [JsonProperty("uploaded_at")]
    public DateTime? UploadedAt { get; init; }
    [JsonProperty("notification_state")]
    public string? NotificationState { get; init; }
    [JsonProperty("is_approved")]
    public bool? IsApproved { get; init; }
    [JsonProperty("is_disapproved")]
    public bool? IsDisapproved { get; init; }
    [JsonProperty("is_sealed")]
    public bool? IsSealed { get; init; }
    [JsonProperty("is_pending_approval")]
    public bool? IsPendingApproval { get; init; }
    [JsonProperty("has_approval")]
    public bool? HasApproval { get; init; }
    [JsonProperty("disapprove_reason")]
    public object? DisapproveReason { get; init; }
    [JsonProperty("created_by_client")]
    public bool? CreatedByClient { get; init; }
    [JsonProperty("is_need_approval")]
    public bool? IsNeedApproval { get; init; }
    [JsonProperty("void_reason")]
    public object? VoidReason { get; init; }
    [JsonProperty("download_path")]
    public string? DownloadPath { get; init; }
    [JsonProperty("blob_signed_id")]
    public string? BlobSignedId { get; init; }
    /// <summary>
    /// The JSON key "client" maps to Account. It is null when the list entry has no embedded
    /// client.
    /// </summary>
    [JsonProperty("client")]
    public ClientDto? Account { get; init; }

    /// <summary>
    /// Snapshot of the document's client. Id, AccountType, FullName, Code and AccountName are
    /// marked required. The name parts, company name, deleted_at, archived_at and
    /// current_sign_in_at are untyped objects.
    /// </summary>
    public class ClientDto
    {
        [JsonProperty("id")]
        public required long Id { get; init; }
        [JsonProperty("account_type")]
        public required string AccountType { get; init; }
        [JsonProperty("first_name")]
        public object? FirstName { get; init; }
        [JsonProperty("last_name")]
        public object? LastName { get; init; }
        [JsonProperty("middle_name")]
        public object? MiddleName { get; init; }
        [JsonProperty("full_name")]
        public required string FullName { get; init; }
        [JsonProperty("code")]
        public required string Code { get; init; }
        [JsonProperty("deleted_at")]
        public object? DeletedAt { get; init; }
        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; init; }
        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; init; }
        /// <summary>
        /// tax_years is a JSON array of whole numbers. It is null when the key is absent.
        /// </summary>
        [JsonProperty("tax_years")]
        public List<int>? TaxYears { get; init; }
        [JsonProperty("account_name")]
        public required string AccountName { get; init; }
        [JsonProperty("firm_id")]
        public long? FirmId { get; init; }
        [JsonProperty("state")]
        public string? State { get; init; }
        [JsonProperty("status")]
        public string? Status { get; init; }
        [JsonProperty("current_sign_in_at")]
        public object? CurrentSignInAt { get; init; }
        [JsonProperty("archived_at")]
        public object? ArchivedAt { get; init; }
        [JsonProperty("can_receive_email")]
        public bool? CanReceiveEmail { get; init; }
        [JsonProperty("archived")]
        public bool? Archived { get; init; }
        [JsonProperty("tree_nodes_updated_at")]
        public DateTime? TreeNodesUpdatedAt { get; init; }
        [JsonProperty("company_name")]
        public object? CompanyName { get; init; }
    }
}
