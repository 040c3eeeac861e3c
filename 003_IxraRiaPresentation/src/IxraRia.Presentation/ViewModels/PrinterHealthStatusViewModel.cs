/*
 * Presents a printer health result and lets the user install the printer where the installer
 * supports it. The title and message are computed from the status passed in and from the
 * IsInstalled flag. A successful install therefore changes the title and hides the install button
 * without rebuilding the view model. InstallAsync tracks progress in IsInstalling and reports its
 * outcome in ResultMessage.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Printer.External.Shared.Interfaces;
using IxraRia.Uploads.Application.Services;

namespace IxraRia.Presentation.ViewModels;

public class PrinterHealthStatusViewModel : ViewModelBase
{
    private readonly IPrinterInstaller _installer;
    private readonly PrinterHealthStatus _status;

    private string? _resultMessage;
    private bool _isInstalling;
    private bool _isInstalled;

    private readonly ILogger _logger = LogManager.GetLogger();

    public PrinterHealthStatusViewModel(IPrinterInstaller installer, PrinterHealthStatus status)
    {
        _installer = installer;
        _status = status;

        InstallCommand = ReactiveCommand.CreateFromTask<Unit>(InstallAsync);
    }

    public ICommand InstallCommand { get; }

    public bool CanInstall => _installer.IsSupported;

    public bool IsInstalled
    {
        get => _isInstalled;
        // Title and ShowInstallButton are computed from this flag, so their change notifications
        // are raised here as well.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isInstalled, value);
            this.RaisePropertyChanged(nameof(Title));
            this.RaisePropertyChanged(nameof(ShowInstallButton));
        }
    }

    /// <summary>
    /// An installed printer shows the ready title; otherwise a broken pipeline shows the
    /// misconfigured title, and anything else shows the legacy-printer title.
    /// </summary>
    public string Title => IsInstalled
        ? Resources.PrinterHealthStatusViewReadyTitle
        : (IsPipelineBroken ? Resources.PrinterConnectionStateMisconfigured : Resources.PrinterConnectionStateLegacyPrinter);

    public bool ShowInstallButton => CanInstall && !IsInstalled;

    public string Message
    {
        get
        {
            // Each part is optional. For example, a status that is not misconfigured and has
            // warnings "A" and "B" yields only the legacy message filled with "A, B". Parts are
            // separated by a blank line.
            var parts = new List<string>();
            if (IsPipelineBroken)
            {
                parts.Add(CanInstall ? Resources.PrinterHealthStatusViewMacMessage : Resources.PrinterHealthStatusViewMessage);
            }

            if (_status.HasWarnings)
            {
                parts.Add(string.Format(Resources.PrinterHealthStatusViewLegacyMessage,
                    string.Join(", ", _status.Warnings)));
            }

            return string.Join(Environment.NewLine + Environment.NewLine, parts);
        }
    }

    public string InstallButtonText => Resources.PrinterHealthStatusViewInstallButtonText;

    public string? ResultMessage
    {
        get => _resultMessage;
        private set => this.RaiseAndSetIfChanged(ref _resultMessage, value);
    }

    public bool IsInstalling
    {
        get => _isInstalling;
        private set => this.RaiseAndSetIfChanged(ref _isInstalling, value);
    }

    /// <summary>
    /// A status with no warnings counts as broken even when it is not flagged misconfigured.
    /// </summary>
    private bool IsPipelineBroken => _status.IsMisconfigured || !_status.HasWarnings;

    /// <summary>
    /// A blank reason gives the plain failure text; otherwise the reason is appended in
    /// parentheses.
    /// </summary>
    private static string Refusal(string reason) => string.IsNullOrWhiteSpace(reason)
        ? Resources.PrinterHealthStatusViewInstallFailed
        : Resources.PrinterHealthStatusViewInstallFailed + " (" + reason + ")";

    private async Task<Unit> InstallAsync()
    {
        IsInstalling = true;
        // Clears the previous outcome so an old message is not shown during a new attempt.
        ResultMessage = null;
        try
        {
            var result = await _installer.InstallAsync();
            IsInstalled = result.Succeeded;
            ResultMessage = result.Succeeded
                ? Resources.PrinterHealthStatusViewInstallSucceeded
                : Refusal(result.Reason);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to install the printer from the health dialog.");
            ResultMessage = Resources.PrinterHealthStatusViewInstallFailed;
        }
        finally
        {
            IsInstalling = false;
        }

        return Unit.Default;
    }
}
