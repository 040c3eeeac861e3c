using System;
using System.Threading.Tasks;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Presentation-layer wrapper around the pause state of the current session.
/// Keeps ViewModels/Views free of a direct dependency on infrastructure types.
/// </summary>
public interface ISessionPauseState
{
    /// <summary>
    /// Carries no value; handlers read IsPaused when it fires.
    /// </summary>
    event Action IsPausedChanged;

    bool IsPaused { get; }

    Task ResumeAsync();
}
