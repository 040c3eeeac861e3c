/*
 * Read-only snapshot of the signed-in user's full name, firm and initials, built only through
 * Create from the login service, which turns null values into empty strings.
 */
namespace IxraRia.Presentation.Data;

public class LoggedInUserInfo
{
    private LoggedInUserInfo(string fullName, string firmName, string initials)
    {
        FullName = fullName;
        FirmName = firmName;
        Initials = initials;
    }

    public string Initials { get; }
    public string FullName { get; }
    public string FirmName { get; }

    internal static LoggedInUserInfo Create(Application.Interfaces.ILoginService loginService) =>
        new(
            loginService.UserFullName ?? string.Empty,
            loginService.Firm ?? string.Empty,
            GetInitials(loginService.UserFullName ?? string.Empty)
        );

    private static string GetInitials(string fullName)
    {
        // RemoveEmptyEntries makes "ann  lee" give "AL" despite the double space; an empty name
        // gives empty initials.
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var initials = string.Empty;

        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part))
            {
                initials += part[0];
            }
        }

        // Return the initials in upper case
        return initials.ToUpper();
    }
}
