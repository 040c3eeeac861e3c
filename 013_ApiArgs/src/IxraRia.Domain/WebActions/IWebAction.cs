namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represent to web action.
/// </summary>
public interface IWebAction
{
    /// <summary>
    /// Gets the application relative url.
    /// </summary>
    /// <returns>Application relative url.</returns>
    string GetAppRelativeUrl();
}
