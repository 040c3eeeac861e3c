/*
 * Tracks one update attempt shared by automatic and manual starts, and publishes its progress
 * through the State property and the StateChanged event. StartAutomaticOnce launches RunAsync at
 * most once per instance without awaiting it, while manual callers await RunAsync directly.
 * RunAsync sets Updating, awaits the update service, then maps its outcome to Failed,
 * NeedsManualInstall or Idle, and every state change raises StateChanged.
 */
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services.Update;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services
{
    /// <summary>
    /// One shared, long-lived attempt to update the app.
    ///
    /// The same attempt runs whether it was started automatically (<see cref="StartAutomaticOnce"/>)
    /// or by the user's manual action (<see cref="RunAsync"/>); its outcome is exposed through
    /// <see cref="State"/>.
    /// </summary>
    public sealed class UpdateAttempt : IUpdateAttempt
    {
        private readonly IUpdateService _updateService;
        private readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Set by the first StartAutomaticOnce call so that later calls return early; RunAsync
        /// never reads it, so manual runs still go ahead.
        /// </summary>
        private bool _automaticAttemptStarted;

        public UpdateAttemptState State { get; private set; } = UpdateAttemptState.Idle;

        public UpdateAttempt(IUpdateService updateService)
        {
            _updateService = updateService;
        }

        public event Action? StateChanged;

        public void StartAutomaticOnce()
        {
            if (_automaticAttemptStarted)
            {
                return;
            }

            _automaticAttemptStarted = true;
            // The task is discarded, and RunAsync catches exceptions from the update call by
            // logging them and setting Failed.
            _ = RunAsync(UpdateTrigger.Automatic);
        }

        public async Task RunAsync(UpdateTrigger trigger)
        {
            SetState(UpdateAttemptState.Updating);

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the state changes and
                // StateChanged handlers that follow run there.
                SetupInstallResult result = await _updateService.RestartAndUpdate(trigger).ConfigureAwait(true);

                switch (result.Outcome)
                {
                    case SetupInstallOutcome.Failed:
                        _logger.Warn("Update did not start; the user can retry.", trigger, result.Details);
                        SetState(UpdateAttemptState.Failed);
                        break;

                    case SetupInstallOutcome.RevealedToUser:
                        _logger.Info("Installer opened for a manual install.", trigger, result.Details);
                        SetState(UpdateAttemptState.NeedsManualInstall);
                        break;

                    // Any other outcome returns the attempt to Idle.
                    default:
                        SetState(UpdateAttemptState.Idle);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Update failed.", trigger);
                SetState(UpdateAttemptState.Failed);
            }
        }

        private void SetState(UpdateAttemptState state)
        {
            State = state;
            StateChanged?.Invoke();
        }
    }
}
