/*
 * Turns request outcomes into reachability events on the bus. A received response publishes
 * reachable. A missing response logs its exception at debug level and publishes unreachable.
 */
using IxraRia.Application.Events;
using IxraRia.Common.EventBus;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.Application.Services;

internal sealed class ServerReachabilityPublisher(IEventBus eventBus) : IServerReachabilityReporter
{
	private readonly ILogger _logger = LogManager.GetLogger();

	public void ReportResponseReceived()
	{
		eventBus.Publish(new ServerReachabilityReportedEvent(IsReachable: true));
	}

	public void ReportNoResponse(Exception exception)
	{
		_logger.Debug("Request got no response", exception);
		eventBus.Publish(new ServerReachabilityReportedEvent(IsReachable: false));
	}
}
