/*
 * Shows dialogs as overlays on the main window or a given root control and lets callers await the
 * outcome. Every public method builds or takes a DialogBase and passes it to ShowDialogInternal.
 * That method subscribes to the dialog's Close event, switches the window header into dialog mode
 * and hands the dialog to AdornerService. The returned task completes when Close fires, after the
 * overlay is removed and the header is restored, and the caller then reads the dialog's Result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using MainAppWindow = IxraRia.Presentation.Views.ApplicationWindow;
using IxraRia.Presentation.Views.Dialogs;

namespace IxraRia.Presentation.Services.Dialog;

#pragma warning disable S2952
internal static class DialogService
{
    public static async Task<bool> ShowError(string header, string message, string? customOkText = null,
        Control? rootControl = null)
    {
        // Makes the same call as ShowMessage: a message box without a cancel button.
        return await ShowMessageInternal(header, message, customOkText, false, rootControl);
    }

    public static async Task<bool> ShowMessage(string header, string message, string? customOkText = null,
        Control? rootControl = null)
    {
        return await ShowMessageInternal(header, message, customOkText, false, rootControl);
    }

    public static async Task<bool> ShowConfirmation(string header, string message, string? customOkText = null,
        Control? rootControl = null)
    {
        // This is the only message variant that shows a cancel button.
        return await ShowMessageInternal(header, message, customOkText, true, rootControl);
    }

    public static async Task<bool> ShowDialog(DialogBase dialogContent, Control? rootControl = null, bool closeOnBackgroundClick = true)
    {
        await ShowDialogInternal(rootControl, dialogContent, closeOnBackgroundClick);

        return dialogContent.Result;
    }

    public static async Task<bool> ShowModalDialog(InputElement dialogContent, object? dataContext, string title,
        DialogButtons dialogButtons, string? customOkText = null, Func<bool>? checkBeforeApply = null,
        Func<Task<bool>>? onApply = null, Action? onCancel = null, Control? rootControl = null, Size? size = default,
        bool closeOnBackgroundClick = true)
    {
        var dialogControl = new ModalDialogControl(dialogContent, title, dialogButtons, customOkText, checkBeforeApply,
            onApply, onCancel, size);

        dialogContent.DataContext = dataContext;

        await ShowDialogInternal(rootControl, dialogControl, closeOnBackgroundClick);

        return dialogControl.Result;
    }

    public static async Task<bool> ShowModalDialog(ModalDialogControl dialogControl, Control? rootControl = null, bool closeOnBackgroundClick = true)
    {
        await ShowDialogInternal(rootControl, dialogControl, closeOnBackgroundClick);

        return dialogControl.Result;
    }

    internal static async Task<bool> ShowMessageInternal(string title, string message, string? customOkText,
        bool showCancelButton, Control? rootControl = null)
    {
        var messageBoxControl = new MessageBoxControl(title, message, customOkText, showCancelButton);

        await ShowDialogInternal(rootControl, messageBoxControl);

        return messageBoxControl.Result;
    }

    private static Task ShowDialogInternal(Control? rootControl, DialogBase dialogContent,
        bool closeOnBackgroundClick = true)
    {
        // Completed only by HandleDialogClose or by a setup failure, so awaiting callers resume
        // once the dialog has closed.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        try
        {
            dialogContent.Close += HandleDialogClose;

            MainAppWindow.MainAppWindow?.SwitchHeaderToDialogMode();

            // HandleDialogClose is handed to the overlay only when background clicks should close
            // the dialog; otherwise null is passed.
            AdornerService.SetDialog(dialogContent,
                closeOnBackgroundClick ? HandleDialogClose : null,
                rootControl);
            dialogContent.Focus();

            return taskCompletionSource.Task;
        }
        catch (Exception ex)
        {
            // Detaches the handler so a failed setup leaves no subscription; the exception reaches
            // the caller when it awaits the task.
            dialogContent.Close -= HandleDialogClose;
            taskCompletionSource.TrySetException(ex);
            return taskCompletionSource.Task;
        }

        void HandleDialogClose()
        {
            // Unsubscribing first stops later Close events from repeating the cleanup; the TrySet
            // calls tolerate a second completion, for example from the background-click path.
            dialogContent.Close -= HandleDialogClose;

            try
            {
                AdornerService.RemoveDialog(rootControl);

                MainAppWindow.MainAppWindow?.SwitchHeaderToNormalMode();

                taskCompletionSource.TrySetResult(dialogContent.Result);
            }
            catch (Exception ex)
            {
                // Faults the task so the awaiting caller sees the cleanup failure instead of
                // waiting forever.
                taskCompletionSource.TrySetException(ex);
            }
        }
    }
}
