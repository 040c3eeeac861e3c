using IxraRia.Application.Interfaces;

namespace IxraRia.Application.Services;

internal sealed class EnvironmentApplicationShutdown : IApplicationShutdown
{
	public void ExitImmediately(int exitCode)
	{
		Environment.Exit(exitCode);
	}
}
