/*
 * UI hook that tells the user whether client notifications were sent or failed.
 */
namespace IxraRia.Uploads.Application.Interfaces;

public interface IClientNotificationResultPresenter
{
    void ShowSent();

    void ShowFailed();
}
