/*
 * Declares the analytics surface that callers use: finalizing, setting the user identity, and one
 * logging method per tracked event. Most of these methods take outcome flags, counts, or short
 * strings that name a source, an error or a version.
 */
using System;
using System.Threading.Tasks;

namespace IxraRia.Analytics;

public interface IAnalyticsService {
  Task FinalizeAsync();
  /// <summary>
  /// AnalyticsUserIdentity.None supplies the all-zero identity when no user is known.
  /// </summary>
  void SetUserIdentity(AnalyticsUserIdentity identity);
  void LogAccountCreate();
  void LogApplyFolderTemplate();
  void LogPausedSessionAutomaticLogout();
  void LogBulkUploadResult(int successfulUploads, int failedUploads,
                           int exceptedUploads);
  void LogCreateInvoice();
  void LogDriveState(bool isMounted, string error);
  void LogFatalException(Exception exception, bool isTerminating);
  void LogFolderCreate(string source);
  void LogHelpAction();
  void LogImpossibleEventAction(string eventDescription);
  void LogLinkToJob();
  void LogLockToInvoice();
  void LogLoginAction(string userName, bool after2FA, bool isGoogleAuth,
                      bool isSuccess, string fingerprint);
  void LogScanAction(bool isSuccess);
  void LogSignatureRequested();
  void LogXpsToPdfConversion(string strategy, bool rasterizeRequested);
  /// <summary>
  /// errorMsg defaults to an empty string and documentId to null, so a caller can omit both when
  /// there is no error text or document id to report.
  /// </summary>
  void LogUploadAction(UploadActionType actionType, int documentsCount,
                       string extension, bool isSuccess, string errorMsg = "",
                       long? documentId = null);
  /// <summary>
  /// The action is a DriveSyncAction, so only the new-file and edit-file kinds can be passed.
  /// </summary>
  void LogDriveFileSync(DriveSyncAction action, string extension, long size);
  void LogWebAction(string webActionName, bool isSuccess);
  void LogNotifyClientAction(int documentsCount, bool isSuccess);
  void LogLogoutFromPausedSession();
  void LogGoToUpload(string source);
  void LogSessionPaused(string fingerprint);
  void LogSessionResumed(string fingerprint);
  void LogUploadAccountSelected(string source);
  void LogUploadDirectorySelected(string source);
  void LogSyncedFileCorruption(long cloudId, long size);
  void LogHistorySyncAction(bool isSuccess);
  void LogUpdateBannerDownload(string updateVersion);
  void LogUpdateBannerRemindLater(string updateVersion);
  void LogReportProblemClicked();
  void LogReportProblemSent(bool isSuccess);
  void LogReportProblemCancelClicked();
}
