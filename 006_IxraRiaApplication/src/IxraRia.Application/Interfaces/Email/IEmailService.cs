/*
 * Validates email addresses and opens contact with support or the firm, reporting any failure as a
 * SendEmailError.
 */
using IxraRia.Application.Services;

namespace IxraRia.Application.Interfaces;

public interface IEmailService
{
    bool IsMailAddressValid(string proposedEmail, out string email, out SendEmailError? error);

    bool TryContactSupport(out SendEmailError? error);

    bool TryContactFirm(out SendEmailError? error);
}
