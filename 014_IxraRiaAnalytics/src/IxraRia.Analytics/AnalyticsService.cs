using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;

namespace IxraRia.Analytics;

/// <summary>
/// Turns the application's analytics calls into events and hands them to the
/// queue, which sends them in batches.
/// </summary>
public sealed class AnalyticsService : IAnalyticsService {
  private readonly AnalyticsParametersBuilder _builder;
  private readonly IAnalyticsEventQueue _queue;
  private readonly ILogger _logger = LogManager.GetCustomLogger(nameof(Analytics));

  public AnalyticsService(AnalyticsParametersBuilder builder,
                          IAnalyticsEventQueue queue) {
    _builder = builder;
    _queue = queue;
  }

  public Task FinalizeAsync() => _queue.FinalizeAsync();

  public void SetUserIdentity(AnalyticsUserIdentity identity) =>
      _builder.Identity = identity;

  public void LogAccountCreate() => Track("account_create");

  public void LogApplyFolderTemplate() => Track("apply_folder_template");

  public void LogPausedSessionAutomaticLogout() =>
      Track("paused_session_automatic_logout");

  public void LogBulkUploadResult(int successfulUploads, int failedUploads,
                                  int exceptedUploads) =>
      Track("bulk_upload_result", new() {
        ["successful_uploads"] = successfulUploads,
        ["failed_uploads"] = failedUploads,
        ["excepted_uploads"] = exceptedUploads
      });

  public void LogCreateInvoice() => Track("create_invoice");

  public void LogDriveState(bool isMounted, string error) =>
      Track("drive_state", new() {
        ["is_mounted"] = isMounted,
        ["error"] = error
      });

  /// <summary>
  /// A terminating exception is sent at once, since the process may not live
  /// until the next batch.
  /// </summary>
  public void LogFatalException(Exception exception, bool isTerminating) {
    AnalyticsData data = _builder.Build("fatal_exception", new Dictionary<string, object?> {
      ["exception_type"] = exception.GetType().FullName,
      ["exception_message"] = exception.Message,
      ["is_terminating"] = isTerminating
    });

    if (!isTerminating) {
      Enqueue(data);
      return;
    }

    try {
      _queue.SendImmediatelyAsync(new([data]), CancellationToken.None)
          .GetAwaiter().GetResult();
    } catch (Exception ex) {
      _logger.Warn(ex, "Failed to send the fatal exception event");
    }
  }

  public void LogFolderCreate(string source) =>
      Track("folder_create", new() { ["source"] = source });

  public void LogHelpAction() => Track("help");

  public void LogImpossibleEventAction(string eventDescription) =>
      Track("impossible_event", new() { ["description"] = eventDescription });

  public void LogLinkToJob() => Track("link_to_job");

  public void LogLockToInvoice() => Track("lock_to_invoice");

  public void LogLoginAction(string userName, bool after2FA, bool isGoogleAuth,
                             bool isSuccess, string fingerprint) =>
      Track("login", new() {
        ["user_name"] = userName,
        ["after_2fa"] = after2FA,
        ["is_google_auth"] = isGoogleAuth,
        ["is_success"] = isSuccess,
        ["fingerprint"] = fingerprint
      });

  public void LogScanAction(bool isSuccess) =>
      Track("scan", new() { ["is_success"] = isSuccess });

  public void LogSignatureRequested() => Track("signature_requested");

  public void LogXpsToPdfConversion(string strategy, bool rasterizeRequested) =>
      Track("xps_to_pdf_conversion", new() {
        ["strategy"] = strategy,
        ["rasterize_requested"] = rasterizeRequested
      });

  public void LogUploadAction(UploadActionType actionType, int documentsCount,
                              string extension, bool isSuccess,
                              string errorMsg = "", long? documentId = null) =>
      Track(actionType.GetDescription() ?? actionType.ToString(), new() {
        ["documents_count"] = documentsCount,
        ["extension"] = extension,
        ["is_success"] = isSuccess,
        ["error"] = errorMsg,
        ["document_id"] = documentId
      });

  public void LogDriveFileSync(DriveSyncAction action, string extension,
                               long size) =>
      Track(action.GetDescription() ?? action.ToString(), new() {
        ["extension"] = extension,
        ["size"] = size
      });

  public void LogWebAction(string webActionName, bool isSuccess) =>
      Track("web_action", new() {
        ["web_action"] = webActionName,
        ["is_success"] = isSuccess
      });

  public void LogNotifyClientAction(int documentsCount, bool isSuccess) =>
      Track("notify_client", new() {
        ["documents_count"] = documentsCount,
        ["is_success"] = isSuccess
      });

  public void LogLogoutFromPausedSession() =>
      Track("logout_from_paused_session");

  public void LogGoToUpload(string source) =>
      Track("go_to_upload", new() { ["source"] = source });

  public void LogSessionPaused(string fingerprint) =>
      Track("session_paused", new() { ["fingerprint"] = fingerprint });

  public void LogSessionResumed(string fingerprint) =>
      Track("session_resumed", new() { ["fingerprint"] = fingerprint });

  public void LogUploadAccountSelected(string source) =>
      Track("upload_account_selected", new() { ["source"] = source });

  public void LogUploadDirectorySelected(string source) =>
      Track("upload_directory_selected", new() { ["source"] = source });

  public void LogSyncedFileCorruption(long cloudId, long size) =>
      Track("synced_file_corruption", new() {
        ["cloud_id"] = cloudId,
        ["size"] = size
      });

  public void LogHistorySyncAction(bool isSuccess) =>
      Track("history_sync", new() { ["is_success"] = isSuccess });

  public void LogUpdateBannerDownload(string updateVersion) =>
      Track("update_banner_download", new() { ["update_version"] = updateVersion });

  public void LogUpdateBannerRemindLater(string updateVersion) =>
      Track("update_banner_remind_later", new() { ["update_version"] = updateVersion });

  public void LogReportProblemClicked() => Track("report_problem_clicked");

  public void LogReportProblemSent(bool isSuccess) =>
      Track("report_problem_sent", new() { ["is_success"] = isSuccess });

  public void LogReportProblemCancelClicked() =>
      Track("report_problem_cancel_clicked");

  private void Track(string eventName,
                     Dictionary<string, object?>? parameters = null) =>
      Enqueue(_builder.Build(eventName, parameters));

  private void Enqueue(AnalyticsData data) {
    _queue.EnqueueAndFlushIfFullAsync(data).ContinueWith(
        task => _logger.Warn(task.Exception!.GetBaseException(), "Failed to queue an analytics event", data.EventName),
        TaskContinuationOptions.OnlyOnFaulted);
  }
}
