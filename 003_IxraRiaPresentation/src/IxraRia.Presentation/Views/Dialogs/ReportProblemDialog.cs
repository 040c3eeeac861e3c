using System;
using IxraRia.Presentation.Controls.Fragments;
using IxraRia.Presentation.Services.Dialog;
using IxraRia.Presentation.ViewModels;

namespace IxraRia.Presentation.Views.Dialogs;

/// <summary>
/// Factory for the shared "Report a problem" modal. Wraps <see cref="ReportProblemView"/> with the
/// cancel/send buttons so each entry point just supplies its own <see cref="ReportProblemViewModel"/>.
/// </summary>
internal static class ReportProblemDialog
{
    /// <summary>
    /// The dialog only closes via its explicit Cancel/Send buttons — clicking the dimmed area behind
    /// the window must not discard the user's typed-but-unsent problem report.
    /// </summary>
    internal const bool ClosesOnBackgroundClick = false;

    /// <summary>
    /// Builds a new dialog on every call. The Send and validate callbacks capture context, and
    /// onCancel is passed through unchanged, including when it is null.
    /// </summary>
    internal static ModalDialogControl Create(ReportProblemViewModel context, Action? onCancel = null)
    {
        var hostedForm = new ReportProblemView();
        // The view gets no DataContext of its own, so it binds to the context set on the dialog
        // below.
        var dialogContent = new ModalDialogControl(
            hostedForm,
            title: null,
            buttons: DialogButtons.OkCancel,
            okButtonText: Assets.Lang.Resources.ReportProblemDialogSendBtnText,
            onSuccess: () => context.SendProblemReport(),
            onValidate: () => context.ValidateBeforeSend(),
            onCancel: onCancel)
        {
            DataContext = context,
            // "i" notice slot — mark technical logs as attached (see TechnicalLogsAttachedTextBlock).
            FooterThirdContent = new TechnicalLogsAttachedTextBlock()
        };
        return dialogContent;
    }
}
