/*
 * Update attempt states, plus a contract that runs an attempt for a trigger, exposes State and
 * raises StateChanged.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Application.Services.Update;

namespace IxraRia.Presentation.Services;

public enum UpdateAttemptState
{
    Idle,
    Updating,
    Failed,
    NeedsManualInstall,
}

public interface IUpdateAttempt
{
    event Action StateChanged;

    UpdateAttemptState State { get; }

    void StartAutomaticOnce();

    Task RunAsync(UpdateTrigger trigger);
}
