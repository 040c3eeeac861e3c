/*
 * Shows, hides and toggles the main window by queuing each request onto the dispatcher. There the
 * window is resolved fresh each time, and a null result turns the request into a no-op. Showing
 * and activating both consult the activation policy: ShowWindow sets ShowActivated from it before
 * Show, and ActivateIfAllowed either stops at the policy or activates the window and then raises
 * the attention signal.
 */
using Avalonia.Controls;

using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services
{
    public class ApplicationWindowController : IApplicationWindowController
    {
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;
        private readonly IWindowActivationPolicy _activationPolicy;
        private readonly IMainWindowResolver _mainWindowResolver;
        private readonly IWindowAttentionSignal _attentionSignal;

        public ApplicationWindowController(
            IDispatcher dispatcher,
            IWindowActivationPolicy activationPolicy,
            IMainWindowResolver mainWindowResolver,
            IWindowAttentionSignal attentionSignal)
        {
            _dispatcher = dispatcher;
            _activationPolicy = activationPolicy;
            _mainWindowResolver = mainWindowResolver;
            _attentionSignal = attentionSignal;
            _logger = LogManager.GetLogger();
        }

        public void Show()
        {
            _logger.Info("ShowMainWindow called");
            // The task InvokeAsync returns is not awaited, so callers do not wait for the window
            // change, and a failure inside the lambda stays in that task.
            _dispatcher.InvokeAsync(() =>
            {
                var window = _mainWindowResolver.Resolve();
                if (window is null) return;

                if (!window.IsVisible)
                {
                    ShowWindow(window);
                }
                else
                {
                    _logger.Info("Window already visible");
                }
                // This runs in both branches, so a window that is already visible is still
                // activated and signalled when the policy allows it.
                ActivateIfAllowed(window);
            });
        }

        public void Hide()
        {
            _logger.Info("HideMainWindow called");
            _dispatcher.InvokeAsync(() =>
            {
                _mainWindowResolver.Resolve()?.Hide();
            });
        }

        public void Toggle()
        {
            _logger.Info("ToggleMainWindow called");
            _dispatcher.InvokeAsync(() =>
            {
                var window = _mainWindowResolver.Resolve();
                if (window is null) return;

                // Hiding consults no policy; only the show branch goes through ShowWindow and
                // ActivateIfAllowed.
                if (window.IsVisible)
                {
                    window.Hide();
                }
                else
                {
                    ShowWindow(window);
                    ActivateIfAllowed(window);
                }
            });
        }

        /// <summary>
        /// Shows the window, applying the activation policy FIRST (see
        /// <see cref="IWindowActivationPolicy"/> for why the flag must precede
        /// Show()). Every show in this controller goes through here.
        /// </summary>
        private void ShowWindow(Window window)
        {
            window.ShowActivated = _activationPolicy.AllowForegroundActivation;
            window.Show();
        }

        private void ActivateIfAllowed(Window window)
        {
            if (!_activationPolicy.AllowForegroundActivation)
            {
                _logger.Info("Foreground activation suppressed: testing mode on a non-interactive session");
                return;
            }

            // Activation comes first, and the attention signal then receives the same window.
            window.Activate();
            _attentionSignal.Request(window);
        }
    }
}
