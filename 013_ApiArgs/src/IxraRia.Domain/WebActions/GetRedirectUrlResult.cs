/*
 * Holds one settable redirect URL, seeded from the primary constructor argument.
 */
namespace IxraRia.Domain.WebActions;

public class GetRedirectUrlResult(string redirectUrl)
{
    public string RedirectUrl { get; set; } = redirectUrl;
}
