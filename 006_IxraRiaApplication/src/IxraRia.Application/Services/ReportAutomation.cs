/*
 * Sends an automatic diagnostics feedback report over and over. The timer is created idle and
 * starts only when Start is called, which fires it five minutes later. Each run sets the timer
 * again as a one-shot, so a new run is only scheduled once the previous one has finished. The next
 * run comes 30 minutes after a successful send, one minute after an IOException and 30 seconds
 * after any other failure.
 */
using System.Diagnostics;
using System.IO;
using IxraRia.Application.Feedback;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

public class ReportAutomation
{
	private readonly INetworkStatusService _networkStatusService;

	private readonly IFeedbackService _reportService;

	private readonly ILogger _logger = LogManager.GetLogger();

	private readonly Timer _timer;

	private static readonly TimeSpan DelayAfterStart = TimeSpan.FromMinutes(5.0);

	private static readonly TimeSpan Period = TimeSpan.FromHours(0.5);

	private static readonly TimeSpan OnErrorDelay = TimeSpan.FromMinutes(0.5);

	public ReportAutomation(INetworkStatusService networkStatusService, IFeedbackService reportService)
	{
		_networkStatusService = networkStatusService;
		_reportService = reportService;
		_timer = new Timer(TimerCallback);
	}

	public void Start()
	{
		_timer.Change(DelayAfterStart, Timeout.InfiniteTimeSpan);
		_logger.Info("ReportAutomation started");
	}

	private void TimerCallback(object state)
	{
		try
		{
			// This blocks the timer's thread for as long as it takes until the network service
			// reports a connection, and only then sends. The process uptime is logged alongside
			// the send.
			_networkStatusService.WaitConnection(Timeout.InfiniteTimeSpan);
			using Process process = Process.GetCurrentProcess();
			TimeSpan lifeTime = DateTime.Now - process.StartTime;
			_logger.Info("Sending diagnostics report...", lifeTime);
			_reportService.SendFeedback("Diagnostic report", FeedbackType.AutoReport);
			_timer.Change(Period, Timeout.InfiniteTimeSpan);
		}
		catch (IOException ex)
		{
			_logger.Error(ex);
			_timer.Change(TimeSpan.FromMinutes(1.0), Timeout.InfiniteTimeSpan);
		}
		catch (Exception ex)
		{
			_logger.Error(ex);
			_timer.Change(OnErrorDelay, Timeout.InfiniteTimeSpan);
		}
	}
}
