using System.ComponentModel;
using System.Diagnostics;
using System.Net.Mail;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

/// <summary>
/// Opens the user's mail application on a message to the support or to the firm the user signs in to.
/// </summary>
[Localizable(false)]
internal sealed class EmailService : IEmailService
{
    // The tree names no support address; the placeholder domain follows the other fixed addresses (files.example).
    private const string SupportEmailAddress = "support@lannetec.example";

    private readonly IFirmInfoService _firmInfoService;
    private readonly ILoginService _loginService;
    private readonly ILogger _logger = LogManager.GetLogger();

    public EmailService(IFirmInfoService firmInfoService, ILoginService loginService)
    {
        _firmInfoService = firmInfoService;
        _loginService = loginService;
    }

    public bool IsMailAddressValid(string proposedEmail, out string email, out SendEmailError? error)
    {
        email = proposedEmail?.Trim() ?? string.Empty;
        if (email.Length == 0)
        {
            error = SendEmailError.EmptyEmailAddress;
            return false;
        }

        if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
        {
            error = SendEmailError.InvalidEmailAddress;
            return false;
        }

        error = null;
        return true;
    }

    public bool TryContactSupport(out SendEmailError? error) => TrySendTo(SupportEmailAddress, out error);

    public bool TryContactFirm(out SendEmailError? error)
    {
        var firmId = _loginService.LoginFirmId;
        var firmMail = firmId.HasValue ? _firmInfoService.GetFirmMailInfo(firmId.Value)?.MailAdress : null;
        return TrySendTo(firmMail, out error);
    }

    private bool TrySendTo(string? proposedEmail, out SendEmailError? error)
    {
        if (!IsMailAddressValid(proposedEmail!, out var email, out error))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("mailto:" + email) { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception ex)
        {
            _logger.Warn(ex, "No mail application opens mailto links.");
            error = SendEmailError.NoEmailApp;
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open the mail application.");
            error = SendEmailError.FailedToOpenEmailApp;
            return false;
        }
    }
}
