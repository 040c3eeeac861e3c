/*
 * Asks the user to confirm three bulk upload actions, each through a modal warning dialog whose
 * answer comes back as a bool: removing all files, replacing folders and changing the account.
 * Each one builds a WarningConfirmationDialogControl from localized resources. It shows the dialog
 * with no root control and without closing on a background click, so only the dialog's own buttons
 * answer it. Static builders pick singular copy only when the count is exactly 1, and split
 * messages into highlighted and plain parts.
 */
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Interfaces;
using IxraRia.Presentation.Services.Dialog;
using IxraRia.Presentation.Views.Dialogs;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Shows a modal <see cref="WarningConfirmationDialogControl"/> with localized copy.
/// </summary>
internal sealed class UploadConfirmationDialogService : IUploadConfirmationDialogService
{
    public async Task<bool> ConfirmRemoveAllAsync(int fileCount)
    {
        var dialog = new WarningConfirmationDialogControl(
            BuildRemoveAllTitle(fileCount),
            [
                new DialogMessagePart(BuildRemoveAllMessage(fileCount), IsHighlighted: false)
            ],
            Resources.MultiFileUploadRemoveAllDialogConfirmButtonText);

        return await DialogService.ShowDialog(dialog, rootControl: null, closeOnBackgroundClick: false);
    }

    public async Task<bool> ConfirmReplaceFoldersAsync(int fileCount, string targetFolderName)
    {
        var dialog = new WarningConfirmationDialogControl(
            Resources.MultiFileUploadReplaceFoldersDialogTitle,
            BuildReplaceFoldersMessageParts(fileCount, targetFolderName),
            Resources.MultiFileUploadReplaceFoldersDialogConfirmButtonText);

        return await DialogService.ShowDialog(dialog, rootControl: null, closeOnBackgroundClick: false);
    }

    public async Task<bool> ConfirmChangeAccountAsync(int fileCount, string targetAccountName)
    {
        var dialog = new WarningConfirmationDialogControl(
            Resources.MultiFileUploadChangeAccountDialogTitle,
            BuildChangeAccountMessageParts(fileCount, targetAccountName),
            Resources.MultiFileUploadChangeAccountDialogConfirmButtonText);

        return await DialogService.ShowDialog(dialog, rootControl: null, closeOnBackgroundClick: false);
    }

    /// <summary>
    /// Only 1 selects the singular format; 0 and 3 both use the plural one, with the count as the
    /// format argument.
    /// </summary>
    internal static string BuildRemoveAllTitle(int fileCount) =>
        fileCount == 1
            ? string.Format(Resources.MultiFileUploadRemoveAllDialogTitleSingularFormat, fileCount)
            : string.Format(Resources.MultiFileUploadRemoveAllDialogTitleFormat, fileCount);

    internal static string BuildRemoveAllMessage(int fileCount) =>
        fileCount == 1
            ? Resources.MultiFileUploadRemoveAllDialogMessageSingular
            : Resources.MultiFileUploadRemoveAllDialogMessage;

    /// <summary>
    /// Three parts in order: the highlighted file-count lead, the plain body, and the highlighted
    /// target folder name.
    /// </summary>
    internal static IReadOnlyList<DialogMessagePart> BuildReplaceFoldersMessageParts(int fileCount, string targetFolderName) =>
    [
        new DialogMessagePart(FormatFilesLead(fileCount), IsHighlighted: true),
        new DialogMessagePart(
            fileCount == 1
                ? Resources.MultiFileUploadReplaceFoldersDialogMessageSingular
                : Resources.MultiFileUploadReplaceFoldersDialogMessage,
            IsHighlighted: false),
        new DialogMessagePart(
            string.Format(Resources.MultiFileUploadReplaceFoldersDialogFolderFormat, targetFolderName),
            IsHighlighted: true)
    ];

    /// <summary>
    /// Two parts: the highlighted file-count lead, then a plain body naming the target account, in
    /// singular form for exactly one file.
    /// </summary>
    internal static IReadOnlyList<DialogMessagePart> BuildChangeAccountMessageParts(int fileCount, string targetAccountName) =>
    [
        new DialogMessagePart(FormatFilesLead(fileCount), IsHighlighted: true),
        new DialogMessagePart(
            fileCount == 1
                ? string.Format(Resources.MultiFileUploadChangeAccountDialogMessageSingularFormat, targetAccountName)
                : string.Format(Resources.MultiFileUploadChangeAccountDialogMessageFormat, targetAccountName),
            IsHighlighted: false)
    ];

    /// <summary>
    /// Shared lead for both multi-part messages: a count of 1 uses the singular format and any
    /// other count the plural, each given the count.
    /// </summary>
    private static string FormatFilesLead(int fileCount) =>
        fileCount == 1
            ? string.Format(Resources.MultiFileUploadDialogFileSingularFormat, fileCount)
            : string.Format(Resources.MultiFileUploadDialogFilesFormat, fileCount);
}
