/*
 * Builds the list of applied actions shown for a document in the uploads history.
 * GetClientNotificationStatus first reduces the document's notification state and a queue flag to
 * one status, which is then passed to GetAppliedActions. GetAppliedActions asks each private
 * builder for at most one entry: tax return (only when that feature is enabled), signature,
 * approval, invoice and client notification. A builder that returns null adds nothing. The list is
 * then sorted by text.
 */
using IxraRia.Application.Interfaces;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public sealed class AppliedActionsHelper {
    private readonly IApplicationFeatureService _applicationFeatureService;

    public AppliedActionsHelper(IApplicationFeatureService applicationFeatureService) {
        _applicationFeatureService = applicationFeatureService;
    }

    /// <summary>
    /// "sent" in any case wins even when a notification is queued, for example "SENT" with queued
    /// true gives Notified. A null document gives a null state, so the result then rests only on
    /// the queue flag.
    /// </summary>
    public static ClientNotificationStatus GetClientNotificationStatus(Document document,
        bool isClientNotificationQueued) {
        string notificationState = document?.NotificationState;
        if (string.Equals(notificationState, "sent", StringComparison.OrdinalIgnoreCase))
            return ClientNotificationStatus.Notified;

        if (isClientNotificationQueued ||
            string.Equals(notificationState, "pending_to_client", StringComparison.OrdinalIgnoreCase))
            return ClientNotificationStatus.Pending;

        return ClientNotificationStatus.NotRequested;
    }

    public List<AppliedAction> GetAppliedActions(Document document,
        ClientNotificationStatus clientNotificationStatus) {
        // A null document yields an empty list, although its notification status alone could have
        // produced an entry.
        if (document is null) return new List<AppliedAction>();

        List<AppliedAction> appliedActions = new();
        // The feature check is made on every call, so toggling the feature changes the next list
        // built.
        if (_applicationFeatureService.IsFeatureEnabled(ApplicationFeatures.TaxReturnDelivery)) {
            AppliedAction taxReturn = GetTaxReturnState(document);
            if (taxReturn != null) appliedActions.Add(taxReturn);
        }

        AppliedAction signatureAction = GetSignatureAction(document);
        if (signatureAction != null) appliedActions.Add(signatureAction);

        AppliedAction approvalAction = GetApprovalAction(document);
        if (approvalAction != null) appliedActions.Add(approvalAction);

        AppliedAction invoiceAction = GetInvoiceAction(document);
        if (invoiceAction != null) appliedActions.Add(invoiceAction);

        AppliedAction notifyClientAction = GetNotifyClientAction(clientNotificationStatus);
        if (notifyClientAction != null) appliedActions.Add(notifyClientAction);

        // Ordinal sorting compares character codes, so uppercase letters sort before lowercase and
        // insertion order above does not decide display order; for example "Delivered" comes
        // before "Viewed by client".
        return appliedActions.OrderBy(action => action.SortKey, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// NotRequested produces no entry, so the notify row appears only once notification is pending
    /// or done.
    /// </summary>
    private static AppliedAction GetNotifyClientAction(ClientNotificationStatus status) {
        return status switch {
            ClientNotificationStatus.Notified => new AppliedAction(AppliedActionType.NotifyClient,
                Resources.AppliedActionNotified, AppliedActionStatus.Success),
            ClientNotificationStatus.Pending => new AppliedAction(AppliedActionType.NotifyClient,
                Resources.AppliedActionPendingNotification, AppliedActionStatus.Pending),
            _ => null
        };
    }

    private static AppliedAction GetTaxReturnState(Document document) {
        if (document.TaxReturn is null) return null;

        // Known preparation states map to fixed English text; any other non-null state is shown
        // verbatim with Info status.
        return document.TaxReturn.PreparationState switch {
            "created" => new AppliedAction(AppliedActionType.TaxReturn, "Preparing for delivery",
                AppliedActionStatus.Pending),
            "sent_to_client" => new AppliedAction(AppliedActionType.TaxReturn, "Delivered",
                AppliedActionStatus.Success),
            "approved" => new AppliedAction(AppliedActionType.TaxReturn, "Viewed by client",
                AppliedActionStatus.Info),
            "rejected" => new AppliedAction(AppliedActionType.TaxReturn, "Tax return disapproved",
                AppliedActionStatus.Danger),
            string preparationState => new AppliedAction(AppliedActionType.TaxReturn, preparationState,
                AppliedActionStatus.Info)
        };
    }

    private static AppliedAction GetSignatureAction(Document document) {
        if (document.SignatureRequest is null) return null;

        // Signature statuses not listed here give no entry, as does a missing signature request.
        return document.SignatureRequest.SignatureStatus switch {
            SignatureStatus.Signed => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionSigned, AppliedActionStatus.Success),
            SignatureStatus.PartiallySigned => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionPartiallySigned, AppliedActionStatus.Pending),
            SignatureStatus.Voided => new AppliedAction(AppliedActionType.RequestSignature, Resources.AppliedActionVoided,
                AppliedActionStatus.Warning),
            SignatureStatus.OptedOut => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionOptedOut, AppliedActionStatus.Danger),
            SignatureStatus.KbaFailed => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionKbaFailed, AppliedActionStatus.Danger),
            SignatureStatus.Requested => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionPendingSignature, AppliedActionStatus.Pending),
            SignatureStatus.Created => new AppliedAction(AppliedActionType.RequestSignature,
                Resources.AppliedActionPreparedForSignature, AppliedActionStatus.Pending),
            _ => null
        };
    }

    private static AppliedAction GetApprovalAction(Document document) {
        // The checks run in order, so approved wins over disapproved and pending if several flags
        // are set.
        if (document.IsApproved)
            return new AppliedAction(AppliedActionType.RequestApproval, Resources.AppliedActionApproved,
                AppliedActionStatus.Success);
        if (document.IsDisapproved)
            return new AppliedAction(AppliedActionType.RequestApproval, Resources.AppliedActionDisapproved,
                AppliedActionStatus.Danger);
        if (document.IsPendingApproval)
            return new AppliedAction(AppliedActionType.RequestApproval, Resources.AppliedActionPendingApproval,
                AppliedActionStatus.Pending);
        return null;
    }

    private static AppliedAction GetInvoiceAction(Document document) {
        // Without bills there is nothing to link, so no invoice entry is made.
        if (document.Bills is null || document.Bills.Count == 0) return null;

        // A locked document shows unlock-pending regardless of how much has been paid.
        if (document.IsLocked)
            return new AppliedAction(AppliedActionType.LinkToInvoice, Resources.AppliedActionUnlockPending,
                AppliedActionStatus.Pending);

        // Totals are summed over all bills, so the state describes the bills together rather than
        // any one of them.
        decimal totalAmount = document.Bills.Sum(b => b.Amount);
        decimal paidAmount = document.Bills.Sum(b => b.PaidAmount);
        decimal remainingAmount = document.Bills.Sum(b => b.UnpaidAmount);

        // Worked example: bills of 100 and 50 with 100 paid leave 50 unpaid, giving partially
        // paid; with nothing paid, 150 unpaid gives pending payment; with 0 unpaid and a total of
        // 150 the result is paid.
        if (paidAmount > 0 && remainingAmount > 0)
            return new AppliedAction(AppliedActionType.LinkToInvoice, Resources.AppliedActionPartiallyPaid,
                AppliedActionStatus.Pending);
        // IsPendingPayment forces pending payment even when nothing remains unpaid.
        if (document.IsPendingPayment || remainingAmount > 0)
            return new AppliedAction(AppliedActionType.LinkToInvoice, Resources.AppliedActionPendingPayment,
                AppliedActionStatus.Pending);
        if (remainingAmount == 0 && totalAmount > 0)
            return new AppliedAction(AppliedActionType.LinkToInvoice, Resources.AppliedActionPaid,
                AppliedActionStatus.Success);

        // Reached when every bill totals zero and no payment is pending.
        return null;
    }
}
