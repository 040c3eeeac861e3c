namespace IxraRia.Presentation.Services;

/// <summary>
/// The notification kinds the view models show, as calls on <see cref="IAppNotificationService"/>.
/// </summary>
public static class AppNotificationServiceExtensions
{
    public static void ShowErrorNotification(this IAppNotificationService service, string message, string description = "") =>
        service.ShowNotification(message, NotificationType.Error, description: description);

    public static void ShowSuccessNotification(this IAppNotificationService service, string message, string description = "") =>
        service.ShowNotification(message, NotificationType.Success, description: description);

    public static void ShowInfoNotification(this IAppNotificationService service, string message, string description = "") =>
        service.ShowNotification(message, NotificationType.Info, description: description);
}
