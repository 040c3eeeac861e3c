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
using IxraRia.Presentation.Tools;

namespace IxraRia.Presentation.Views.Dialogs;

public partial class ModalDialogControl : DialogBase
{
    /// <summary>
    /// Identifies the <see cref="FooterThirdContent" /> avalonia property.
    /// </summary>
    public static readonly new StyledProperty<object> FooterThirdContentProperty =
        AvaloniaProperty.Register<ModalDialogControl, object>(nameof(FooterThirdContent));

    private readonly Func<bool> _checkBeforeApply;
    private readonly Func<Task<bool>> _tryApply;
    private readonly Action _onCancel;

    private readonly ILogger _logger = LogManager.GetLogger();

    public ModalDialogControl()
    {
        InitializeComponent();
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

    public async void TryApply()
    {
        try
        {
            if (_checkBeforeApply is null || _checkBeforeApply())
            {
                if (_tryApply != null)
                {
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
