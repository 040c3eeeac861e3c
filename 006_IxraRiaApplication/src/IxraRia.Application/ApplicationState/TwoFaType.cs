/*
 * Second-factor methods, plus values marking exhausted email or all methods.
 */
namespace IxraRia.Application.ApplicationState;

public enum TwoFaType
{
    App,
    Email,
    AllExhausted,
    EmailExhausted
}
