/*
 * Which second-factor channel the view shows: app, email or SMS.
 */
namespace IxraRia.Presentation.ViewModels.TwoFa;

public enum TwoFaViewMode
{
    App,
    Email,
    Sms
}
