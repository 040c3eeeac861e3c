/*
 * An internal contract that opens a URL and reports whether it succeeded.
 */
namespace IxraRia.Presentation.Services;

internal interface IShellNavigator
{
    bool TryOpenHttpUrl(string url);
}
