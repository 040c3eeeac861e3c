using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

using IxraRia.Common.Logging;
using IxraRia.Presentation.Data;
using IxraRia.Presentation.Views.Notifications;

namespace IxraRia.Presentation.Services
{
    /// <summary>
    /// One notification is on screen at a time. Each Present replaces the previous one, and
    /// _currentGeneration tells pending removals whether their notification is still shown.
    /// </summary>
    internal sealed class AppNotificationService : IAppNotificationService
    {
        private static readonly TimeSpan DefaultNotificationDuration = TimeSpan.FromSeconds(3);
        private readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Raised on every present and every removal. For example: A is shown as 1, then B as 2.
        /// A's timer fires, sees 2 ≠ 1, and leaves B alone.
        /// </summary>
        private int _currentGeneration;

        // The open confirmation and the notification held to wait for it.
        // A confirmation asks the user a real question and has no timer, so
        // notifications that arrive while it is open wait for it to close.
        // Serialized on the Avalonia dispatcher thread that runs this service.
        private SnackNotificationControl? _openConfirmation;
        private HeldNotification? _held;

        /// <param name="Show">Replays the notification: routes back through the show call that held it.</param>
        private sealed record HeldNotification(Action Show, bool IsError);

        public void ShowNotification(string message, NotificationType type,
            TimeSpan? displayDuration = null, string description = "")
        {
            // Off the UI thread the same call is posted and replayed there. Nothing is shown
            // before this returns.
            if (PostedToUiThread(() => ShowNotification(message, type, displayDuration, description))) return;

            // With no content area the notification is dropped, not held.
            if (App.CurrentContentArea is null)
            {
                return;
            }

            if (_openConfirmation is not null)
            {
                Hold(message, isError: type == NotificationType.Error,
                    () => ShowNotification(message, type, displayDuration, description));
                return;
            }

            _logger.Debug($"{type} notification: '{message}', Description: '{description}', Duration: '{displayDuration}'.");

            var notification = new SnackNotificationControl
            {
                Text = message,
                Type = type,
                Description = description
            };

            var generation = Present(notification);

            // Fire-and-forget removal, after 3 s when no duration is given.
            _ = RemoveAfterTimeOutAsync(displayDuration ?? DefaultNotificationDuration, generation);
        }

        public void ShowStaticNotification(string message, string description, Action action,
            Action? cancelAction = null, string actionButtonText = "", string cancelButtonText = "")
        {
            if (PostedToUiThread(() => ShowStaticNotification(message, description, action, cancelAction, actionButtonText, cancelButtonText))) return;

            if (App.CurrentContentArea is null)
            {
                return;
            }

            if (_openConfirmation is not null)
            {
                // A static notification is held as a non-error, so an error already held keeps its
                // place over it.
                Hold(message, isError: false,
                    () => ShowStaticNotification(message, description, action, cancelAction, actionButtonText, cancelButtonText));
                return;
            }

            _logger.Debug($"Static notification: '{message}', Description: '{description}', Action: '{actionButtonText}', Cancel: '{cancelButtonText}'.");

            var notification = new SnackNotificationControl
            {
                Text = message,
                Type = NotificationType.Static,
                Description = description,
                Action = action,
                ActionButtonText = actionButtonText,
                CancelAction = cancelAction,
                CancelButtonText = cancelButtonText
            };

            // No removal is scheduled, so it stays until another notification replaces it.
            Present(notification);
        }

        public void ShowConfirmationNotification(string message, string description, Action action, string confirmBtnText, string cancelBtnText)
        {
            if (PostedToUiThread(() => ShowConfirmationNotification(message, description, action, confirmBtnText, cancelBtnText))) return;

            if (App.CurrentContentArea is null)
            {
                return;
            }

            // Claim the held slot before presenting: Present drops whatever
            // belonged there, and the held notification now waits for this one.
            var held = _held;
            _held = null;

            _logger.Debug($"Confirmation notification: '{message}', Description: '{description}', Confirm: '{confirmBtnText}', Cancel: '{cancelBtnText}'.");

            var notification = new SnackNotificationControl
            {
                Text = message,
                Type = NotificationType.Confirmation,
                Description = description,
                Action = action,
                ActionButtonText = confirmBtnText,
                CancelButtonText = cancelBtnText,
            };

            // The callback captures this control, so a close that arrives after the confirmation
            // was replaced is ignored.
            notification.OnCloseCallback = () => OnConfirmationClosed(notification);

            Present(notification);
            // Set only after Present, because Present turns down whatever _openConfirmation holds
            // and would otherwise cancel this one.
            _openConfirmation = notification;
            // Restores the held notification that Present cleared. It now waits for this
            // confirmation.
            _held = held;
        }

        public void ShowTimerNotification(string message, string description, Action action, Action closeCallback, TimeSpan duration, string actionButtonText = "")
        {
            // Unlike the plain, static and confirmation calls, this one is never held. Presenting
            // turns down an open confirmation and drops any held notification.
            if (PostedToUiThread(() => ShowTimerNotification(message, description, action, closeCallback, duration, actionButtonText))) return;

            if (App.CurrentContentArea is null)
            {
                return;
            }

            _logger.Debug($"Timer notification: '{message}', Description: '{description}', Action: '{actionButtonText}', Duration: '{duration}'.");

            var notification = new SnackNotificationControl
            {
                Text = message,
                Type = NotificationType.Timer,
                Description = description,
                OriginalActionText = actionButtonText,
                Action = action,
                ActionButtonText = $"({(int)duration.TotalSeconds}) {actionButtonText}",
                OnCloseCallback = closeCallback,
                Duration = duration
            };

            // No removal is scheduled here; closing is left to the control and its close callback.
            Present(notification);
        }


        public Task ShowLoadingNotification(string message, Func<Task<TaskResult>> loadingTask, string successMessage, string description = "")
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Invoked rather than posted, so the caller gets back a task for the whole loading
                // flow.
                return Dispatcher.UIThread.InvokeAsync(() => ShowLoadingNotification(message, loadingTask, successMessage, description));
            }

            if (App.CurrentContentArea is null)
            {
                return Task.CompletedTask;
            }

            _logger.Debug($"Loading notification: '{message}', Description: '{description}', Success: '{successMessage}'.");

            var loadingNotification = new SnackNotificationControl
            {
                Text = message,
                Type = NotificationType.Loading,
                Description = description
            };

            var generation = Present(loadingNotification);

            // The loading work runs on the thread pool. Only the generation from this Present is
            // removed when it finishes.
            return Task.Run(() => ProcessLoadingAction(loadingTask, successMessage, generation));
        }

        /// <summary>
        /// Hands a show call that arrived off the UI thread to the dispatcher,
        /// which replays it there, and reports whether it did. On the UI thread
        /// it returns false and the caller goes on.
        /// </summary>
        private static bool PostedToUiThread(Action showAction)
        {
            if (Dispatcher.UIThread.CheckAccess()) return false;

            Dispatcher.UIThread.Post(showAction);
            return true;
        }

        private void RemoveNotification()
        {
            // Bumping the generation also drops any pending auto-remove
            // callback: it compares generations and leaves the current
            // notification alone.
            if (PostedToUiThread(RemoveNotification)) return;

            // RemoveIfCurrentAsync compares against this value, so a pending remove for this
            // generation finds it changed.
            _currentGeneration++;

            _logger.Debug("Notification removed.");
            AdornerService.RemoveNotification();
        }

        /// <summary>
        /// Drops any held notification, turns down the open confirmation, shows
        /// the content and opens the next generation (_currentGeneration + 1),
        /// which the caller schedules its own removal against.
        /// </summary>
        private int Present(SnackNotificationControl content)
        {
            if (_held is not null)
            {
                _logger.Debug("Held notification dropped, a newer notification replaced the confirmation.");
                _held = null;
            }

            TurnDownOpenConfirmation();
            AdornerService.SetNotification(content);
            // Pre-increment: the caller gets the new generation, the one that belongs to this
            // content.
            return ++_currentGeneration;
        }

        /// <summary>
        /// Holds a notification behind the open confirmation: it replays once
        /// the confirmation closes. A held error is not replaced by a later
        /// non-error notification.
        /// </summary>
        private void Hold(string message, bool isError, Action show)
        {
            // Only one slot exists. A newer notification replaces the held one, except that a held
            // error survives a later non-error.
            if (_held is { IsError: true } && !isError)
            {
                _logger.Debug($"Notification dropped, an error is already waiting for the confirmation: '{message}'.");
                return;
            }

            _logger.Debug($"Notification held until the confirmation closes: '{message}'.");
            _held = new HeldNotification(show, isError);
        }

        private void TurnDownOpenConfirmation()
        {
            var confirmation = _openConfirmation;
            if (confirmation is null) return;

            _logger.Debug("Confirmation notification turned down, a newer notification replaces it.");
            // Cleared before Cancel. If Cancel raises the close callback, OnConfirmationClosed
            // sees a different control and does not replay the held notification.
            _openConfirmation = null;
            confirmation.Cancel();
        }

        /// <summary>
        /// The confirmation's close callback. Only the confirmation that is
        /// still open gets to act on it: one already replaced must not replay
        /// the notification that replaced it.
        /// </summary>
        private void OnConfirmationClosed(SnackNotificationControl confirmation)
        {
            if (!ReferenceEquals(_openConfirmation, confirmation)) return;

            _openConfirmation = null;

            var held = _held;
            _held = null;
            // Replays through the original show call. With _openConfirmation now null, it presents
            // at once instead of being held again.
            held?.Show();
        }

        private async Task RemoveAfterTimeOutAsync(TimeSpan timeOut, int generation)
        {
            // The delay runs off the UI thread. Only the check and the removal are marshalled
            // back.
            await Task.Delay(timeOut);
            await RemoveIfCurrentAsync(generation);
        }

        private Task RemoveIfCurrentAsync(int generation)
        {
            return Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_currentGeneration == generation)
                    RemoveNotification();
            }).GetTask();
        }

        private async Task ProcessLoadingAction(Func<Task<TaskResult>> loadingTask, string successMessage, int generation)
        {
            var result = await loadingTask();

            // Removes the loading notification only if nothing replaced it. The result
            // notification is shown either way.
            await RemoveIfCurrentAsync(generation);

            if (result.IsSuccess)
            {
                await Dispatcher.UIThread.InvokeAsync(() => ShowNotification(successMessage, NotificationType.Success));
            }
            else
            {
                // Missing error text becomes empty strings, so the error notification is still
                // shown.
                var errorMessage = result.ErrorMessage ?? string.Empty;
                var description = result.ErrorDescription ?? string.Empty;
                await Dispatcher.UIThread.InvokeAsync(() => ShowNotification(errorMessage, NotificationType.Error, description: description));
            }
        }
    }
}
