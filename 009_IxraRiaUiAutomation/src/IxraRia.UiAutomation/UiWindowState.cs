/*
 * Window display states; Normal is zero, so it is the default.
 */
namespace IxraRia.UiAutomation;

public enum UiWindowState
{
    Normal,
    Minimized,
    Maximized,
    FullScreen,
}
