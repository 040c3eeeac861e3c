/*
 * Supplies the update configuration chosen for the running app.
 */
namespace IxraRia.Application.ApplicationInfo;

public interface IUpdateConfigProvider
{
    UpdateConfig GetConfig();
}
