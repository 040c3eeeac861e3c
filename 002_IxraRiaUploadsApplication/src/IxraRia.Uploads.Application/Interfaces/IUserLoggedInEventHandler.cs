/*
 * Contract with paired Activate and Deactivate calls that take no arguments.
 */
namespace IxraRia.Uploads.Application.Interfaces;

public interface IUserLoggedInEventHandler
{
    void Activate();

    void Deactivate();
}
