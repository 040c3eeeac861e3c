/*
 * Result of a two-factor code request: resend time, masked phone and code count.
 */
namespace IxraRia.Core.Domain.Entities;

public class TwoFaCodeRequestResult
{
    public DateTime? OtpResendAvailableAt { get; init; }
    public string MaskedPhone { get; init; }

    public int? CountAuthCodes { get; init; }
}
