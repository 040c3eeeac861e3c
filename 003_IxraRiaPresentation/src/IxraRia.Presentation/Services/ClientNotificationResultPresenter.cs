using IxraRia.Presentation.Assets.Lang;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Tells the user whether the clients were notified about their new documents.
/// </summary>
public sealed class ClientNotificationResultPresenter(IAppNotificationService appNotificationService) : IClientNotificationResultPresenter
{
    public void ShowSent()
    {
        appNotificationService.ShowNotification(Resources.UploadsHistorySendNotificationSuccessTxt, NotificationType.Success);
    }

    public void ShowFailed()
    {
        appNotificationService.ShowNotification(Resources.UploadsHistorySendNotificationErrorTxt, NotificationType.Error);
    }
}
