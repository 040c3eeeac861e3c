using System;

namespace IxraRia.Presentation.Hosting;

/// <summary>
/// Handles a startup-time failure so the host can shut the desktop process down cleanly.
/// </summary>
public interface IStartupFailureHandler
{
    /// <summary>
    /// Returns <c>true</c> when the handler recognised the exception and handled it;
    /// returns <c>false</c> when the caller should treat it as a regular unhandled exception.
    /// </summary>
    bool TryHandle(Exception exception, string[] args);
}
