/*
 * Second-factor channel options, where None means there is no alternate channel.
 */
namespace IxraRia.Presentation.ViewModels.TwoFa;

public enum AlternateTwoFaType
{
    None,
    App,
    Email,
    Sms
}
