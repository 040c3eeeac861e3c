/*
 * Immutable outcome of a validation: Allow carries no message, Deny carries the reason, and
 * IsDenied is simply the negation of IsAllowed.
 */
namespace IxraRia.Drive.Application.Services.Validation;

/// <summary>
/// Being a struct, default(ValidateResult) has IsAllowed false and a null message, so an
/// uninitialised value reads as denied.
/// </summary>
public readonly struct ValidateResult
{
    public ValidateResult(bool isAllowed, string? denyMessage)
    {
        IsAllowed = isAllowed;
        DenyMessage = denyMessage;
    }

    public static ValidateResult Allow()
    {
        return new ValidateResult(true, null);
    }
    
    public static ValidateResult Deny(string denyMessage)
    {
        return new ValidateResult(false, denyMessage);
    }
    
    public bool IsAllowed { get; }
    
    public bool IsDenied => !IsAllowed;
    
    public string? DenyMessage { get; }
}
