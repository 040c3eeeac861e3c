/*
 * Describes one document in the v3 listing carried by GetDocumentsResponseV3.Documents. Beside the
 * flat fields, it nests inner DTOs for the document's permission flags (policy), its creator, its
 * signature request, its DATEV upload status, its bills and its tax return. At the top level only
 * Id, AccountId and Name are marked required. Every nested object is nullable and stays null when
 * its key is missing or null. Compared with DocumentDtoV1, disapprove_reason here is a string
 * array, and the e-sign flag comes from is_esigned.
 */
using Newtonsoft.Json;
namespace IxraRia.DataAccess.Api.Documents
{
    public class DocumentV3
    {
		[JsonProperty("policy")]
		public DocumentPolicyDto? Policy { get; init; }
		[JsonProperty("id")]
		public required long Id { get; init; }
		[JsonProperty("client_id")]
		public required long AccountId{ get; init; }
		[JsonProperty("name")]
		public required string Name { get; init; }
		[JsonProperty("created_at")]
		public DateTime CreatedAt { get; init; }
		[JsonProperty("updated_at")]
		public DateTime UpdatedAt { get; init; }
		[JsonProperty("uploaded_at")]
		public DateTime UploadedAt { get; init; }
		[JsonProperty("notes")]
		public string? Notes { get; init; }
		[JsonProperty("is_blocked_to_move")]
		public bool IsBlockedToMove { get; init; }
		[JsonProperty("is_locked")]
		public bool IsLocked { get; init; }
		[JsonProperty("doc_dir_id")]
		public long DocDirId { get; init; }
		/// <summary>
		/// file_size must fit in an int (at most 2,147,483,647). A larger number fails conversion
		/// during deserialization.
		/// </summary>
		[JsonProperty("file_size")]
		public int FileSize { get; init; }
		[JsonProperty("creator")]
		public DocumentCreatorDto? Creator { get; init; }
		[JsonProperty("blob_signed_id")]
		public string? BlobSignedId { get; init; }
		[JsonProperty("checksum")]
		public string? Checksum { get; init; }
		/// <summary>
		/// blob_changed_at must arrive as a whole number. It is kept as a long and is not converted
		/// to a date.
		/// </summary>
		[JsonProperty("blob_changed_at")]
		public long BlobChangedAt { get; init; }
		[JsonProperty("download_path")]
		public string DownloadPath { get; init; }
		[JsonProperty("is_esigned")]
		public bool IsBlobESigned { get; init; }
		[JsonProperty("seen_by_receiver")]
		public bool SeenByReceiver { get; init; }
		[JsonProperty("is_sealed")]
		public bool IsSealed { get; init; }
		[JsonProperty("is_approved")]
		public bool IsApproved { get; init; }
		[JsonProperty("is_disapproved")]
		public bool IsDisapproved { get; init; }
		[JsonProperty("is_need_approval")]
		public bool IsNeedApproval { get; init; }
		[JsonProperty("is_pending_payment")]
		public bool IsPendingPayment { get; init; }
		[JsonProperty("is_pending_approval")]
		public bool IsPendingApproval { get; init; }
		/// <summary>
		/// This is an array of strings, unlike DocumentDtoV1, where disapprove_reason is a single
		/// string.
		/// </summary>
		[JsonProperty("disapprove_reason")]
		public string[]? DisapproveReason { get; init; }
		[JsonProperty("is_viewed_by_current_actor")]
		public bool IsViewedByCurrentActor { get; init; }
		[JsonProperty("signature_request")]
		public SignatureRequestDto? SignatureRequest { get; init; }
		[JsonProperty("datev_document")]
        public DatevDocumentDto? DatevDocument { get; init; }
		[JsonProperty("notification_state")]
		public string NotificationState { get; init; }
		[JsonProperty("voided_at")]
		public DateTime? VoidedAt { get; init; }
		[JsonProperty("pending_payment_since")]
		public DateTime? PendingPaymentSince { get; init; }
		[JsonProperty("bills")]
		public List<BillDto>? Bills { get; init; }
		[JsonProperty("tax_return")]
		public TaxReturnResponseDto? TaxReturn { get; init; }

        /// <summary>
        /// Permission flags for this document. Any flag missing from the JSON reads as false.
        /// </summary>
        public class DocumentPolicyDto
		{
			[JsonProperty("reasons")]
			public PolicyReasonsDto? Reasons { get; init; }
			[JsonProperty("can_update")]
			public bool CanUpdate { get; init; }
			[JsonProperty("can_destroy")]
			public bool CanDestroy { get; init; }
			[JsonProperty("can_unlock")]
			public bool CanUnlock { get; init; }
			[JsonProperty("can_move")]
			public bool CanMove { get; init; }
			[JsonProperty("can_create_signature_request")]
			public bool CanCreateSignatureRequest { get; init; }
			[JsonProperty("can_cancel_signature_request")]
			public bool CanCancelSignatureRequest { get; init; }
			[JsonProperty("can_download")]
			public bool CanDownload { get; init; }
			
		}

        /// <summary>
        /// Gives an explanation only for the can_cancel_signature_request permission, as a name and
        /// message pair.
        /// </summary>
        public class PolicyReasonsDto
		{
			[JsonProperty("can_cancel_signature_request")]
			public PolicyCanCancelSignatureRequestDto? CanCancelSignatureRequest { get; init; }
		}

        public class PolicyCanCancelSignatureRequestDto
		{
			[JsonProperty("name")]
            public required string Name { get; init; }
			[JsonProperty("message")]
			public required string Message { get; init; }
		}

        public class DocumentCreatorDto
		{
			[JsonProperty("short_name")]
            public required string ShortName { get; init; }
			[JsonProperty("full_name")]
            public required string FullName { get; init; }
		}

        /// <summary>
        /// HasAnyAnswer and IsPendingSignFromCurrentUser are bool?, so a missing or null value
        /// stays distinct from false. KbaRequired falls back to false.
        /// </summary>
        public class SignatureRequestDto
		{
			[JsonProperty("created_at")]
            public DateTime CreatedAt { get; init; }
			[JsonProperty("updated_at")]
            public DateTime UpdatedAt { get; init; }
			[JsonProperty("state")]
            public required string State { get; init; }
			[JsonProperty("signature_status")]
            public required string SignatureStatus { get; init; }
			[JsonProperty("has_any_answer")]
            public bool? HasAnyAnswer { get; init; }
			[JsonProperty("kind")]
            public required string Kind { get; init; }
			[JsonProperty("kba_required")]
			public bool KbaRequired { get; init; }
			[JsonProperty("is_pending_sign_from_current_user")]
            public bool? IsPendingSignFromCurrentUser { get; init; }
		}

		/// <summary>
		/// Status of the document's last DATEV upload. All three values are nullable, so a document
		/// that was never uploaded simply leaves them null.
		/// </summary>
		public class DatevDocumentDto
		{
            [JsonProperty("last_uploaded_at")]
            public DateTime? LastUploadedAt { get; init; }
            [JsonProperty("last_upload_status")]
            public string? LastUploadStatus { get; init; }
            [JsonProperty("last_upload_error")]
            public string? LastUploadError { get; init; }
        }
		
		/// <summary>
		/// Amounts are decimal, so money keeps exact digits. For example, amount 100.50 and
		/// paid_amount 40.25 would normally come with unpaid_amount 60.25. This class stores all
		/// three exactly as sent and computes nothing.
		/// </summary>
		public class BillDto
		{
			[JsonProperty("id")]
			public required long Id { get; init; }
			[JsonProperty("amount")]
			public required decimal Amount { get; init; }
			[JsonProperty("paid_amount")]
			public required decimal PaidAmount { get; init; }
			[JsonProperty("unpaid_amount")]
			public required decimal UnpaidAmount { get; init; }
			[JsonProperty("is_paid")]
			public required bool IsPaid { get; init; }
			[JsonProperty("status")]
			public string? Status { get; init; }
		}

		/// <summary>
		/// Only the tax return's id and its preparation_state string are mapped.
		/// </summary>
		public class TaxReturnResponseDto
		{
			[JsonProperty("id")]
			public required long Id { get; init; }
			[JsonProperty("preparation_state")]
			public required string PreparationState { get; init; }
		}
    }
}
