/*
 * Pushes one local change to the cloud: it waits until remote storage answers, checks the change,
 * then hands it to a handler chosen by its kind and type. Process polls IsAvailable every
 * ConnectionCheckInterval and rejects a zero account or parent id. For documents it must also win
 * the claim on the change id through ChangeClaims, or it returns an outdated result without
 * pushing; directory changes are not claimed. After analytics for content changes, the change goes
 * to one of two tables keyed by ChangeTypes, which the constructor fills once. A type missing from
 * its table throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxraRia.Analytics;
using IxraRia.Common.EventBus;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome.Storages;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers
{
    public sealed class ComposedPushHandler : IPushHandler
    {
        /// <summary>
        /// Ten seconds between availability checks unless ConnectionCheckInterval is changed.
        /// </summary>
        private static readonly TimeSpan DefaultConnectionCheckInterval = TimeSpan.FromSeconds(10);

        private readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// A separate named logger that writes one line per finished push, with the result.
        /// </summary>
        private readonly ILogger _pushOperationsLogger = LogManager.GetCustomLogger("PushChangesOperations");

        private readonly IRemoteStorage _remoteStorage;
        private readonly ChangeClaims _changeClaims;

        /// <summary>
        /// Directory changes map Created, Renamed, Moved and Deleted; Content has no entry here.
        /// </summary>
        private readonly Dictionary<ChangeTypes, IPushHandler> _pushDirectoryHandlers = new();
        /// <summary>
        /// Document changes map Content, Renamed, Moved and Deleted; Created has no entry here, so
        /// a document change of that type throws in PushDocumentChange.
        /// </summary>
        private readonly Dictionary<ChangeTypes, IPushHandler> _pushDocumentHandlers = new();

        /// <summary>
        /// Read on each Process call, so a new value applies from the next push.
        /// </summary>
        public TimeSpan ConnectionCheckInterval { get; set; } = DefaultConnectionCheckInterval;

        public ComposedPushHandler(
            IEventBus eventBus,
            ILocalStorage localStorage,
            IRemoteStorage remoteStorage,
            ILocalChangeRepository localChangeRepository,
            ChangeClaims changeClaims)
        {
            _remoteStorage = remoteStorage;
            _changeClaims = changeClaims;

            _pushDirectoryHandlers.Add(ChangeTypes.Created,
                new DirectoryCreatedPushHandler(localStorage, remoteStorage));

            _pushDirectoryHandlers.Add(ChangeTypes.Renamed,
                new DirectoryRenamedPushHandler(localStorage, remoteStorage));

            _pushDirectoryHandlers.Add(ChangeTypes.Moved,
                new DirectoryMovedPushHandler(localStorage, remoteStorage));

            // Of the directory handlers, only the one for deletion is given the local change
            // repository.
            _pushDirectoryHandlers.Add(ChangeTypes.Deleted,
                new DirectoryDeletedPushHandler(localStorage, remoteStorage, localChangeRepository));

            // Of the document handlers, only the one for content is given the event bus.
            _pushDocumentHandlers.Add(ChangeTypes.Content,
                new DocumentContentPushHandler(localStorage, remoteStorage, eventBus));

            _pushDocumentHandlers.Add(ChangeTypes.Renamed,
                new DocumentRenamedPushHandler(localStorage, remoteStorage));

            _pushDocumentHandlers.Add(ChangeTypes.Moved,
                new DocumentMovedPushHandler(localStorage, remoteStorage));

            _pushDocumentHandlers.Add(ChangeTypes.Deleted,
                new DocumentDeletedPushHandler(localStorage, remoteStorage));
        }

        public async Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
        {
            // Has no time limit: it returns only once storage is available, or throws on
            // cancellation or on an error from IsAvailable.
            await WaitRemoteStorageAvailable(ConnectionCheckInterval, cancellationToken).ConfigureAwait(false);

            // Checked again after the wait, so a cancellation requested during it stops the push
            // before validation.
            cancellationToken.ThrowIfCancellationRequested();

            _logger.Trace($"Validating change: {change}");

            change.AccountId.ThrowIfArgumentIs(0, "change.AccountId");
            change.CloudParentId.ThrowIfArgumentIs(0, "change.CloudParentId");

            // The claim comes after the wait, so a document change withdrawn while storage was
            // unreachable is still caught here and completed as outdated.
            if (change.IsDocument && !_changeClaims.TryClaimForPush(change.ChangeId))
            {
                _logger.Info("Change withdrawn before it was pushed. Completing as outdated.",
                    change.Type, change.NodePath, change.LocalId);

                return PushResult.CreateOutdated();
            }

            // Runs before the push, so analytics are recorded even when the handler then fails.
            SendAnalytics(change);

            var pushResult = change.IsDocument
                ? await PushDocumentChange(change, cancellationToken).ConfigureAwait(false)
                : await PushDirectoryChange(change, cancellationToken).ConfigureAwait(false);

            _pushOperationsLogger.Info("Pushed to cloud",
                change.Type, change.Name, pushResult, change);

            return pushResult;
        }

        private async Task WaitRemoteStorageAvailable(TimeSpan pollInterval, CancellationToken cancellationToken)
        {
            while (true)
            {
                // Checked on each pass, so a cancellation stops the loop even if storage never
                // answers.
                cancellationToken.ThrowIfCancellationRequested();

                if (await _remoteStorage.IsAvailable(cancellationToken))
                {
                    break;
                }

                // Cancelling during this delay makes Task.Delay throw instead of polling again.
                await Task.Delay(pollInterval, cancellationToken);
            }
        }

        private Task<PushResult> PushDirectoryChange(LocalChange change, CancellationToken cancellationToken)
        {
            _logger.Trace($"Pushing directory change: {change}");

            if (!_pushDirectoryHandlers.TryGetValue(change.Type, out var pushHandler))
            {
                throw new InvalidOperationException($"Directory change type is not supported: {change.Type}.");
            }

            return pushHandler.Process(change, cancellationToken);
        }

        private Task<PushResult> PushDocumentChange(LocalChange change, CancellationToken cancellationToken)
        {
            _logger.Trace($"Pushing document change: {change}");

            if (!_pushDocumentHandlers.TryGetValue(change.Type, out var pushHandler))
            {
                throw new InvalidOperationException($"Document change type is not supported: {change.Type}.");
            }

            return pushHandler.Process(change, cancellationToken);
        }

        /// <summary>
        /// Only Content changes are reported. Any exception is caught and logged, so analytics can
        /// never fail the push.
        /// </summary>
        private void SendAnalytics(LocalChange change)
        {
            try
            {
                if (change.Type == ChangeTypes.Content)
                {
                    if (change.BlobPath == null)
                    {
                        _logger.Warn("BlobPath is null");
                        return;
                    }

                    var type = change.IsNewLocal
                        ? DriveSyncAction.NewFile
                        : DriveSyncAction.EditFile;

                    // The property pattern matches a null Size, so it is skipped with a warning
                    // rather than reported as zero.
                    if (change.Size is not { } size)
                    {
                        _logger.Warn("LocalChange.Size is null for content change; skipping drive_sync analytics",
                            change);

                        return;
                    }

                    if (size < 0)
                    {
                        _logger.Warn(
                            $"LocalChange.Size is negative for content change: {size}; skipping drive_sync analytics",
                            change);

                        return;
                    }

                    // When no analytics service is set, the null-conditional call does nothing.
                    ApplicationAnalytics.Service?.LogDriveFileSync(type, change.Name.GetExtension(), size);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in analytics");
            }
        }
    }
}
