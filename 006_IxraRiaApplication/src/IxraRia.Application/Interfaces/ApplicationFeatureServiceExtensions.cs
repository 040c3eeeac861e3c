namespace IxraRia.Application.Interfaces;

/// <summary>
/// Provides extension methods for the <see cref="IApplicationFeatureService"/>.
/// </summary>
public static class ApplicationFeatureServiceExtensions
{
    /// <summary>
    /// Throws an <see cref="InvalidOperationException"/> when the specified feature is disabled.
    /// </summary>
    /// <param name="applicationFeatureService">The <see cref="IApplicationFeatureService"/> used to determine the state of the feature.</param>
    /// <param name="featureName">The name of the feature to evaluate.</param>
    public static void EnsureFeatureEnabled(this IApplicationFeatureService applicationFeatureService, string featureName)
    {
        // Throws rather than returning false, so a disabled feature stops the caller outright; the
        // feature name goes into the message.
        if (!applicationFeatureService.IsFeatureEnabled(featureName))
        {
            throw new InvalidOperationException($"Feature '{featureName}' disabled.");
        }
    }
}
