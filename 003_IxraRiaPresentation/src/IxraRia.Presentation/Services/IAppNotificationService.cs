/*
 * Notification kinds and the contract for showing them. Each method takes a message plus optional
 * descriptions and callbacks for action, cancel or close buttons.
 */
using System;
using System.Threading.Tasks;
using IxraRia.Presentation.Data;

namespace IxraRia.Presentation.Services;

public enum NotificationType
{
    Success,
    Error,
    Info,
    Static,
    Timer,
    Loading,
    Confirmation
}

public interface IAppNotificationService
{
    /// <summary>
    /// A null displayDuration leaves the duration to the implementation.
    /// </summary>
    void ShowNotification(string message, NotificationType type, TimeSpan? displayDuration = null, string description = "");

    void ShowStaticNotification(string message, string description, Action action, Action? cancelAction = null, string actionButtonText = "", string cancelButtonText = "");

    /// <summary>
    /// This is the only method that returns a Task; it takes a factory for the TaskResult task and
    /// a success message.
    /// </summary>
    Task ShowLoadingNotification(string message, Func<Task<TaskResult>> loadingTask, string successMessage, string description = "");

    void ShowTimerNotification(string message, string description, Action action, Action closeCallback, TimeSpan duration, string actionButtonText = "");

    void ShowConfirmationNotification(string message, string description, Action action, string confirmBtnText, string cancelBtnText);
}
