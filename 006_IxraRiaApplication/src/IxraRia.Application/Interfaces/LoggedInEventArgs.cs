/*
 * Login event data whose IsPausedLogin flag is false unless passed.
 */
namespace IxraRia.Application.Interfaces;

public class LoggedInEventArgs : EventArgs
{
    public LoggedInEventArgs(bool isPausedLogin = false) => IsPausedLogin = isPausedLogin;
    
    public bool IsPausedLogin { get; init; }
}
