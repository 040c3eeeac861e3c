/*
 * Contract for showing, hiding or toggling the visibility of the application window.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IApplicationWindowController
{
    void Show();
    void Hide();
    void Toggle();
}
