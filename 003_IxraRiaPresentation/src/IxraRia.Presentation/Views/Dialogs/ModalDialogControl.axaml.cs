/*
 * Hosts arbitrary content in a modal dialog with an optional title and OK/Cancel buttons, and
 * closes with a true or false Result. OK runs an optional synchronous check, then an optional
 * async apply step, and sets Result to true and closes only when both pass. Cancel and Escape both
 * close through CloseDialog with Result false, but only Cancel first calls the cancel callback.
 * All callbacks are fixed at construction.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Services.Dialog;

namespace IxraRia.Presentation.Views.Dialogs;

public partial class ModalDialogControl : DialogBase
{
    /// <summary>
    /// Identifies the <see cref="FooterThirdContent" /> avalonia property.
    /// </summary>
    public static readonly new StyledProperty<object> FooterThirdContentProperty =
        AvaloniaProperty.Register<ModalDialogControl, object>(nameof(FooterThirdContent));

    private readonly Func<bool> _checkBeforeApply;
    /// <summary>
    /// Returning false leaves the dialog open with Result unchanged.
    /// </summary>
    private readonly Func<Task<bool>> _tryApply;
    private readonly Action _onCancel;

    private readonly ILogger _logger = LogManager.GetLogger();

    public ModalDialogControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A dialog around <paramref name="content"/>: a title (none when empty), the buttons, the OK button's text, a
    /// check run before applying, the work that applies it (the dialog stays open while it runs and when it fails),
    /// what Cancel does besides closing, and the dialog's size.
    /// </summary>
    public ModalDialogControl(InputElement content, string? title = null, DialogButtons buttons = DialogButtons.OkCancel,
        string? okButtonText = null, Func<bool>? onValidate = null, Func<Task<bool>>? onSuccess = null,
        Action? onCancel = null, Size? size = null)
        : this()
    {
        InnerContent.Content = content;
        SetTitle(title);
        SetupButtons(buttons);
        if (!string.IsNullOrEmpty(okButtonText))
        {
            OkButton.Text = okButtonText;
        }

        _checkBeforeApply = onValidate;
        _tryApply = onSuccess;
        _onCancel = onCancel;

        // Width and Height are set only when a size is passed; otherwise the control keeps its
        // default sizing.
        if (size is { } dialogSize)
        {
            Width = dialogSize.Width;
            Height = dialogSize.Height;
        }

        // Only this constructor subscribes the Escape handler, so a dialog built with the
        // parameterless constructor does not close on Escape.
        KeyUp += ControlKeyUp;
    }

    public object FooterThirdContent
    {
        get => GetValue(FooterThirdContentProperty);
        set => SetValue(FooterThirdContentProperty, value);
    }

    public void SetTitle(string title)
    {
        ModalHeaderTxt.Text = title;
    }

    /// <summary>
    /// Because this is async void and no caller can await it, exceptions from the check or the
    /// apply step are logged here, and the dialog stays open.
    /// </summary>
    public async void TryApply()
    {
        try
        {
            if (_checkBeforeApply is null || _checkBeforeApply())
            {
                if (_tryApply != null)
                {
                    // The button is disabled while the apply step is awaited, so a further click
                    // cannot start a second apply.
                    OkButton.IsLoading = true;
                    OkButton.IsEnabled = false;
                    var isSuccess = await _tryApply();
                    if (!isSuccess)
                    {
                        return;
                    }
                }

                Result = true;
                InvokeClose();
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
        finally
        {
            // This runs on every exit path, including a failed apply or an exception, so the user
            // can press OK again.
            OkButton.IsLoading = false;
            OkButton.IsEnabled = true;
        }
    }

    private void ControlKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseDialog();
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        TryApply();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _onCancel?.Invoke();
        CloseDialog();
    }

    private void CloseDialog()
    {
        Result = false;
        InvokeClose();
    }

    private void SetupButtons(DialogButtons dialogButtons)
    {
        // Ok hides Cancel and None hides both buttons; any other value leaves both visible.
        if (dialogButtons == DialogButtons.Ok)
        {
            CancelButton.IsVisible = false;
        }
        else if (dialogButtons == DialogButtons.None)
        {
            CancelButton.IsVisible = false;
            OkButton.IsVisible = false;
        }
    }
}
