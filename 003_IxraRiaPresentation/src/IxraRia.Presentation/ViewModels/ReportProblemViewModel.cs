/*
 * Collects a free-text problem report and sends it through the feedback service. The send command
 * is enabled only while the text has non-whitespace content. Any shown error is cleared as soon as
 * the text changes. On success the text is emptied and IsReportSent is set; on failure the error
 * is shown inline and as a notification.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using IxraRia.Application.Feedback;
using IxraRia.Application.Interfaces;
using IxraRia.Analytics;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Assets.Lang;
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public class ReportProblemViewModel : ViewModelBase
{
    private readonly IFeedbackService _feedbackService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger _logger;

    private string? _reportText;
    private string? _sendReportError;
    private bool _isReportSent;

    public ReportProblemViewModel(IFeedbackService feedbackService, IAppNotificationService appNotificationService)
    {
        _logger = LogManager.GetLogger();
        _feedbackService = feedbackService;
        _appNotificationService = appNotificationService;
        SendProblemReportCommand = ReactiveCommand
            .CreateFromTask<bool>(SendProblemReport, CanSendProblemReport());
    }

    public IReactiveCommand SendProblemReportCommand { get; }

    public string? ReportText
    {
        get => _reportText;
        set
        {
            // Only a real change clears the error, so re-assigning the same text keeps a shown
            // error.
            if (!string.Equals(value, _reportText))
            {
                SendReportError = null;
                this.RaiseAndSetIfChanged(ref _reportText, value);
            }
        }
    }

    public string? SendReportError
    {
        get => _sendReportError;
        private set => this.RaiseAndSetIfChanged(ref _sendReportError, value);
    }

    public bool IsReportSent
    {
        get => _isReportSent;
        set => this.RaiseAndSetIfChanged(ref _isReportSent, value);
    }

    /// <summary>
    /// Fills the error with the watermark text when the report is empty or whitespace, and returns
    /// whether sending may proceed.
    /// </summary>
    public bool ValidateBeforeSend()
    {
        var ok = !string.IsNullOrWhiteSpace(ReportText);
        if (!ok)
        {
            SendReportError = Resources.ReportProblemSubmitTextBoxWatermark;
        }

        return ok;
    }

    public async Task<bool> SendProblemReport()
    {
        _logger.Info("Sending problem report...");
        SendReportError = null;
        // A null report is sent as an empty string.
        if (await _feedbackService.SendFeedback(ReportText ?? string.Empty, FeedbackType.Feedback))
        {
            IsReportSent = true;
            // Emptying the text also disables the send command through CanSendProblemReport.
            ReportText = string.Empty;
            ApplicationAnalytics.Service?.LogReportProblemSent(true);
            _logger.Info("Problem report successfully sent.");
            return true;
        }
        // On failure the same text is shown inline and passed to the notification service, and
        // analytics records the unsent report.
        SendReportError =  Resources.MainViewReportProblemSendError;
        ApplicationAnalytics.Service?.LogReportProblemSent(false);
        _appNotificationService.ShowErrorNotification(SendReportError);
        _logger.Info("Problem report not sent.");
        return false;
    }

    private IObservable<bool> CanSendProblemReport()
    {
        return this.WhenAnyValue(x => x.ReportText, (x) => !string.IsNullOrWhiteSpace(x));
    }
}
