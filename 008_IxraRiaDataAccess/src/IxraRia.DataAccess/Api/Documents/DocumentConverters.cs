/*
 * Maps between the server's document DTOs and domain objects. Outgoing, a CreateDocumentDto
 * becomes one RequestDocument for CreateDocumentsRequest. Incoming, the list endpoint and the V3
 * endpoint each have their own converter. The V3 path builds a permission flag set and converts
 * the nested signature, bill, tax-return and upload-status objects, turning absent parts into
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Domain.ApiArgs.Dto;

namespace IxraRia.DataAccess.Api.Documents
{
    public static class DocumentConverters
    {
        /// <summary>
        /// Required fields are set in the initializer. Optional ones are only assigned when the DTO
        /// supplies them, so the request keeps its defaults: a null Notes, null BillIds and false
        /// flags.
        /// </summary>
        public static CreateDocumentsRequest.RequestDocument ConvertDocumentDtoToRequest(CreateDocumentDto createDocumentDto)
        {
            CreateDocumentsRequest.RequestDocument requestItem = new()
            {
                DocDirId = createDocumentDto.DirectoryId.ToString(),
                Name = createDocumentDto.Name,
                BlobSignedId = createDocumentDto.BlobSignedId,
                IsESigned = createDocumentDto.IsBlobESigned
            };

            // An empty note is treated like a missing one, so "" is never sent.
            if (!string.IsNullOrEmpty(createDocumentDto.Notes))
                requestItem.Notes = createDocumentDto.Notes;

            if (createDocumentDto.BillIds != null)
                requestItem.BillIds = createDocumentDto.BillIds.ToArray();

            // A null LockBill or NeedApproval leaves the bool at false rather than sending null.
            if (createDocumentDto.LockBill.HasValue) 
                requestItem.LockBill = createDocumentDto.LockBill.Value;

            if (createDocumentDto.NeedApproval.HasValue)
                requestItem.NeedApproval = createDocumentDto.NeedApproval.Value;

            return requestItem;
        }

        /// <summary>
        /// Null entries map to null and are filtered out, which is why the null-forgiving return is
        /// sound. A document without an Account throws and aborts the whole list.
        /// </summary>
        public static List<Document> ConvertDocumentsResponse(GetDocumentsResponse response)
        {
            var result = response.Documents
                                 .Select(ConvertDocument)
                                 .Where(d => d != null)
                                 .ToList();

            return result!;
        }

        /// <summary>
        /// Builds the full domain Document for each V3 item. A null Policy throws and stops the
        /// whole conversion, so one bad item fails the entire call.
        /// </summary>
        public static List<Document> ConvertV3ResponseToList(GetDocumentsResponseV3 response)
        {
            var list = new List<Document>();
            foreach (var document in response.Documents)
            {
                ArgumentNullException.ThrowIfNull(document.Policy, "document.Policy");

                // Converting document with parent ID
                var filePolicy = CreateFilePolicyForDocument(document);
                // A BlobChangedAt of 0 or below becomes null. A positive value is read as Unix
                // seconds in UTC, so 60 gives one minute past the epoch.
                list.Add(new Document()
                {
                    Id = document.Id,
                    Name = document.Name.ReplaceForbiddenChars(),
                    Notes = document.Notes,
                    AccountId = document.AccountId,
                    ParentId = document.DocDirId,
                    CreatedAt = document.CreatedAt,
                    UpdatedAt = document.UpdatedAt,
                    BlobSignedId = document.BlobSignedId,
                    BlobChangedAt = document.BlobChangedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(document.BlobChangedAt).UtcDateTime : null,
                    DownloadPath = document.DownloadPath,
                    Size = document.FileSize,
                    Policy = filePolicy,
                    Checksum = document.Checksum,
                    SeenByReceiver = document.SeenByReceiver,
                    IsSealed = document.IsSealed,
                    IsApproved = document.IsApproved,
                    IsDisapproved = document.IsDisapproved,
                    DisapproveReason = document.DisapproveReason,
                    IsPendingApproval = document.IsPendingApproval,
                    IsNeedApproval = document.IsNeedApproval,
                    IsBlobESigned = document.IsBlobESigned,
                    IsPendingPayment = document.IsPendingPayment,
                    IsViewedByCurrentActor = document.IsViewedByCurrentActor,
                    IsLocked = document.IsLocked,
                    NotificationState = document.NotificationState,
                    VoidedAt = document.VoidedAt,
                    PendingPaymentSince = document.PendingPaymentSince,
                    Bills = FromBillDtos(document.Bills),
                    SignatureRequest = FromSignatureRequestDto(document.SignatureRequest),
                    DatevDocument = FromDatevDocumentDto(document.DatevDocument),
                    TaxReturn = FromTaxReturnDto(document.TaxReturn)
                });
            }

            return list;
        }

        /// <summary>
        /// ORs one flag in for each true policy boolean. For example, CanUpdate and CanDownload
        /// give CanUpdate | CanDownload, and no true booleans give None. It relies on the caller's
        /// null check of Policy.
        /// </summary>
        private static FilePolicy CreateFilePolicyForDocument(DocumentV3 document)
        {
            var filePermissions = FilePermissions.None;
            if (document.Policy.CanUpdate) filePermissions |= FilePermissions.CanUpdate;
            if (document.Policy.CanDestroy) filePermissions |= FilePermissions.CanDestroy;
            if (document.Policy.CanCancelSignatureRequest) filePermissions |= FilePermissions.CanCancelSignatureRequest;
            if (document.Policy.CanCreateSignatureRequest) filePermissions |= FilePermissions.CanCreateSignatureRequest;
            if (document.Policy.CanDownload) filePermissions |= FilePermissions.CanDownload;
            if (document.Policy.CanUnlock) filePermissions |= FilePermissions.CanUnlock;
            if (document.Policy.CanMove) filePermissions |= FilePermissions.CanMove;
            var filePolicy = new FilePolicy()
            {
                CanCancelSignatureRequestDescription = document.Policy.Reasons?.CanCancelSignatureRequest?.Message,
                Permissions = filePermissions
            };
            return filePolicy;
        }

        private static SignatureRequest? FromSignatureRequestDto(DocumentV3.SignatureRequestDto? signatureRequestDto)
        {
            if (signatureRequestDto == null)
            {
                return null;
            }

            return new SignatureRequest()
            {
                CreatedAt = signatureRequestDto.CreatedAt,
                UpdatedAt = signatureRequestDto.UpdatedAt,
                State = signatureRequestDto.State,
                SignatureStatus = FromSignatureStatusDto(signatureRequestDto.SignatureStatus),
                HasAnyAnswer = signatureRequestDto.HasAnyAnswer,
                Kind = signatureRequestDto.Kind,
                KbaRequired = signatureRequestDto.KbaRequired,
                IsPendingSignFromCurrentUser = signatureRequestDto.IsPendingSignFromCurrentUser
            };
        }

        /// <summary>
        /// Matches the lowercase snake_case strings exactly. Null, different casing or any other
        /// value falls to Unknown.
        /// </summary>
        private static SignatureStatus FromSignatureStatusDto(string? signatureStatus)
        {
            switch (signatureStatus)
            {
                case "created":
                    return SignatureStatus.Created;
                case "signed":
                    return SignatureStatus.Signed;
                case "partially_signed":
                    return SignatureStatus.PartiallySigned;
                case "opted_out":
                    return SignatureStatus.OptedOut;
                case "kba_failed":
                    return SignatureStatus.KbaFailed;
                case "requested":
                    return SignatureStatus.Requested;
                case "voided":
                    return SignatureStatus.Voided;
                default:
                    return SignatureStatus.Unknown;
            }
        }

        /// <summary>
        /// Builds only the subset of fields that the list response carries. Dates, policy and the
        /// nested objects stay at their defaults.
        /// </summary>
        private static Document? ConvertDocument(GetDocumentsItem singleDocument)
        {
            if (singleDocument == null) return null;

            if (singleDocument.Account == null)
            {
                throw new InvalidOperationException("Document does not contain expected client info.");
            }

            var document = new Document()
            {
                AccountId = singleDocument.Account.Id,
                ParentId = singleDocument.DocDirId,
                Id = singleDocument.Id,
                Name = singleDocument.Name.ReplaceForbiddenChars(),
                Notes = singleDocument.Notes,
                BlobSignedId = singleDocument.BlobSignedId,
                UpdatedAt = singleDocument.UpdatedAt,
            };

            return document;
        }

        private static DatevDocument? FromDatevDocumentDto(DocumentV3.DatevDocumentDto? dto)
        {
            if (dto == null)
            {
                return null;
            }

            return new DatevDocument()
            {
                LastUploadedAt = dto.LastUploadedAt,
                LastUploadStatus = FromDatevDocumentUploadStatusDto(dto.LastUploadStatus),
                LastUploadError = dto.LastUploadError
            };
        }

        /// <summary>
        /// Null in gives null out, which differs from an unrecognized string: that maps to Unknown.
        /// </summary>
        private static DatevDocumentUploadStatus? FromDatevDocumentUploadStatusDto(string? dtoLastUploadStatus)
        {
            if (dtoLastUploadStatus == null)
            {
                return null;
            }

            switch (dtoLastUploadStatus)
            {
                case "success":
                    return DatevDocumentUploadStatus.Success;
                case "error":
                    return DatevDocumentUploadStatus.Error;
                default:
                    return DatevDocumentUploadStatus.Unknown;
            }
        }

        /// <summary>
        /// An empty list is collapsed to null, so callers see either null or at least one Bill.
        /// </summary>
        private static List<Bill>? FromBillDtos(List<DocumentV3.BillDto>? billDtos)
        {
            if (billDtos == null || billDtos.Count == 0)
            {
                return null;
            }

            return billDtos.Select(b => new Bill
            {
                Id = b.Id,
                Amount = b.Amount,
                PaidAmount = b.PaidAmount,
                UnpaidAmount = b.UnpaidAmount,
                IsPaid = b.IsPaid,
                Status = b.Status
            }).ToList();
        }

        private static TaxReturn? FromTaxReturnDto(DocumentV3.TaxReturnResponseDto? dto)
        {
            if (dto == null)
            {
                return null;
            }

            return new TaxReturn
            {
                Id = dto.Id,
                PreparationState = dto.PreparationState
            };
        }
    }
}
