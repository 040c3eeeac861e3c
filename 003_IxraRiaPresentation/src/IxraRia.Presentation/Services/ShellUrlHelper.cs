/*
 * Opens a URL with the shell's default handler only when it parses as an absolute http or https
 * URI. Bad input and any start failure return false instead of throwing.
 */
using System;
using System.Diagnostics;

namespace IxraRia.Presentation.Services;

internal sealed class ShellUrlHelper: IShellNavigator
{
    public bool TryOpenHttpUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
