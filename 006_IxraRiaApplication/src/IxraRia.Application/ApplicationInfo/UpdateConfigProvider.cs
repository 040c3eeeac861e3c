/*
 * Picks one of four update configurations from the platform flag and the environment's IsQa.
 * Auto-update follows the deployment setting and defaults to on when that setting is unset.
 */
using static IxraRia.Configuration.ApplicationInfo;
using IxraRia.Configuration.Deployment;

namespace IxraRia.Application.ApplicationInfo;

internal sealed class UpdateConfigProvider(IAppEnvironment environment) : IUpdateConfigProvider
{
    private readonly IAppEnvironment _environment = environment;

    public UpdateConfig GetConfig()
    {
        var autoUpdate = DeploymentConfig.AutoUpdate.GetValueOrDefault(true);

        if (StaticAppInfo.IsMacApp)
        {
            return _environment.IsQa ? UpdateConfig.CreateMacQa(autoUpdate) : UpdateConfig.CreateMacProd(autoUpdate);
        }

        return _environment.IsQa ? UpdateConfig.CreateWinQa(autoUpdate) : UpdateConfig.CreateWinProd(autoUpdate);
    }
}
