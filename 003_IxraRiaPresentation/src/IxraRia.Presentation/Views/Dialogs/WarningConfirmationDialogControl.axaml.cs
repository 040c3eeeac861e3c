/*
 * Shows a warning dialog with a title, a message built from plain and semibold runs, and a custom
 * confirm label; Confirm sets Result to true and Cancel to false before calling InvokeClose. The
 * parameterless constructor fills sample text only in the designer, so at runtime the content
 * comes from the three-argument constructor.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxraRia.Presentation.Controls.Buttons;
using IxraRia.Presentation.Controls.Fragments;
using Lang = IxraRia.Presentation.Assets.Lang.Resources;

namespace IxraRia.Presentation.Views.Dialogs;

public partial class WarningConfirmationDialogControl : DialogBase
{
    public WarningConfirmationDialogControl()
    {
        InitializeComponent();

        if (Design.IsDesignMode)
        {
            SetContent(
                Lang.MultiFileUploadChangeAccountDialogTitle,
                new[]
                {
                    new DialogMessagePart(string.Format(Lang.MultiFileUploadDialogFilesFormat, 5), true),
                    new DialogMessagePart(string.Format(Lang.MultiFileUploadChangeAccountDialogMessageFormat, "Jordan Sample"), false)
                },
                Lang.MultiFileUploadChangeAccountDialogConfirmButtonText);
        }
    }

    public WarningConfirmationDialogControl(
        string title,
        IReadOnlyList<DialogMessagePart> messageParts,
        string confirmButtonText)
    {
        InitializeComponent();
        SetContent(title, messageParts, confirmButtonText);
    }

    private void SetContent(
        string title,
        IReadOnlyList<DialogMessagePart> messageParts,
        string confirmButtonText)
    {
        TitleTxt.Text = title;

        // A new TextBlock may have no Inlines collection, so one is created on first use; each
        // part then becomes one run, added in the order given.
        var inlines = MessageTxt.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        foreach (var messagePart in messageParts)
        {
            var inline = new Avalonia.Controls.Documents.Run(messagePart.Text);
            // Highlighted parts, such as the file count in the designer sample, are drawn
            // semibold; the others keep the TextBlock's own weight.
            if (messagePart.IsHighlighted)
            {
                inline.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            }

            inlines.Add(inline);
        }

        ConfirmButton.Text = confirmButtonText;
    }

    private void ConfirmButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = true;
        InvokeClose();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = false;
        InvokeClose();
    }
}
