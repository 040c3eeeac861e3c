/*
 * Answers whether a named feature is enabled, with an asynchronous initialization step.
 */
namespace IxraRia.Application.Interfaces;

public interface IApplicationFeatureService
{
    Task EnsureInitialized();
    bool IsFeatureEnabled(string featureName);
}
