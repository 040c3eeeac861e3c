namespace IxraRia.Application.ApplicationInfo;

public interface IAppEnvironment
{
    /// <summary>
    /// Application environment name (e.g. qa / staging / production / ...). When no environment is detected, null is returned.
    /// </summary>
    string? EnvironmentName { get; }
    /// <summary>
    /// Separate flag for QA, so callers need not compare EnvironmentName strings.
    /// </summary>
    bool IsQa { get; }
}
