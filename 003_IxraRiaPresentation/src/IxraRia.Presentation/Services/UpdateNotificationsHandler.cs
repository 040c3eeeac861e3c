/*
 * Decides whether an available-update notification reaches the UI, and records the user's snoozes.
 * The constructor subscribes to the update notifications service. Each event stores the update as
 * current under _stateLock and starts a background check: it reads the stored snooze record and
 * re-raises UpdateAvailable unless that version is still snoozed. RemindLater saves a new snooze
 * record for the current update. TryOpenDownloadUpdateLinkAsync opens its installer link after
 * re-checking for a newer release. _snoozeLock serializes snooze store access, and the classes
 * below give the record's JSON and domain forms.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxraRia.Application;
using IxraRia.Application.Interfaces;
using IxraRia.Application.Services;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services
{
    internal sealed class UpdateNotificationsHandler : IUpdateNotificationsHandler, IDisposable
    {
        private const string UpdateNotificationSnoozeDataFileName = ".update-notification";

        /// <summary>
        /// Built once, when the type is initialized, from the app folder and the file name above.
        /// </summary>
        public static readonly string UpdateNotificationSnoozeDataFilePath =
            StringPathExtensions.Combine(ApplicationContext.AppData.AppFolder, new[] { UpdateNotificationSnoozeDataFileName });

        private readonly IUpdateNotificationsService _updateNotificationsService;
        private readonly IUpdateService _updateService;
        private readonly IUpdateNotificationSnoozeDataStore _snoozeDataStore;
        private readonly IUpdateNotificationSnoozePolicy _snoozePolicy;
        private readonly ITimeProvider _timeProvider;
        private readonly IShellNavigator _urlHelper;
        private readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Lets only one snooze read or write run at a time, so that saving a snooze and a
        /// notification check never interleave their Get, Save and Delete calls.
        /// </summary>
        private readonly SemaphoreSlim _snoozeLock = new SemaphoreSlim(1, 1);
        private readonly object _stateLock = new object();
        /// <summary>
        /// The latest update the service reported. It is null until the first event, and while it
        /// is null RemindLater and TryOpenDownloadUpdateLinkAsync do nothing.
        /// </summary>
        private UpdateAvailableEventArgs? _currentUpdate;

        public UpdateNotificationsHandler(
            IUpdateNotificationsService updateNotificationsService,
            IUpdateService updateService,
            IUpdateNotificationSnoozeDataStore snoozeDataStore,
            IUpdateNotificationSnoozePolicy snoozePolicy,
            ITimeProvider timeProvider,
            IShellNavigator urlHelper)
        {
            _updateNotificationsService = updateNotificationsService;
            _updateService = updateService;
            _snoozeDataStore = snoozeDataStore;
            _snoozePolicy = snoozePolicy;
            _timeProvider = timeProvider;
            _urlHelper = urlHelper;

            _updateNotificationsService.UpdateAvailable += OnUpdateAvailable;
        }

        public event Action<UpdateAvailableEventArgs>? UpdateAvailable;

        /// <inheritdoc />
        /// <remarks>
        /// Resolves the newest release before opening the installer URL.
        /// </remarks>
        public async Task<bool> TryOpenDownloadUpdateLinkAsync()
        {
            UpdateAvailableEventArgs? update;

            // Copies the current update under the lock, so the rest of the method works on one
            // snapshot even if a new event replaces it.
            lock (_stateLock)
            {
                update = _currentUpdate;
            }

            if (update == null)
            {
                return false;
            }

            // This call never throws, because it falls back to the notified link on any failure.
            string downloadLink = await ResolveNewestDownloadLinkAsync(update).ConfigureAwait(false);

            try
            {
                // A false return and an exception from the navigator both give false, after the
                // link is logged.
                if (!_urlHelper.TryOpenHttpUrl(downloadLink))
                {
                    _logger.Error("Failed to open update installer URL", downloadLink);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to open update installer URL", downloadLink);
                return false;
            }
        }

        public async Task RemindLater()
        {
            UpdateAvailableEventArgs? update;

            lock (_stateLock)
            {
                update = _currentUpdate;
            }

            if (update == null)
            {
                return;
            }

            try
            {
                // Waiting inside the outer try means a failure to acquire the lock, or any store
                // error, is only logged, and the snooze is then not saved.
                await _snoozeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    DateTime nowUtc = _timeProvider.UtcNow;

                    // Read existing data and increment snooze count for same version
                    UpdateNotificationData? existing = await _snoozeDataStore.Get().ConfigureAwait(false);

                    // A missing record, or one for a different version, restarts the count at 1.
                    // The same version, compared case-insensitively, continues it: stored count 1
                    // for 2.1.0 plus a second snooze of 2.1.0 gives count 2, which
                    // UpdateNotificationSnoozePolicy maps to 3 days.
                    int newSnoozeCount = 1;

                    if (existing != null &&
                        string.Equals(existing.UpdateVersion, update.Version, StringComparison.OrdinalIgnoreCase))
                    {
                        newSnoozeCount = existing.SnoozeCount + 1;
                    }

                    TimeSpan cooldown = _snoozePolicy.GetCooldown(newSnoozeCount);
                    DateTime snoozeUntilUtc = nowUtc.Add(cooldown);

                    var newData = new UpdateNotificationData
                    {
                        UpdateVersion = update.Version,
                        SnoozedAt = nowUtc,
                        SnoozeCount = newSnoozeCount,
                        SnoozeUntil = snoozeUntilUtc
                    };

                    await _snoozeDataStore.Save(newData).ConfigureAwait(false);
                    _logger.Info("Update notification snoozed", newData);
                }
                finally
                {
                    _snoozeLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to snooze update notification", update);
            }
        }

        public void Dispose()
        {
            _updateNotificationsService.UpdateAvailable -= OnUpdateAvailable;
            _snoozeLock.Dispose();
        }

        /// <summary>
        /// Re-checks whether a newer version is already published and returns its download link.
        /// Only the installer URL changes; the version that the notification and the snooze key
        /// use stays the notified one.
        /// </summary>
        private async Task<string> ResolveNewestDownloadLinkAsync(UpdateAvailableEventArgs update)
        {
            try
            {
                // With CancellationToken.None the re-check cannot be cancelled from here.
                NewVersionInfo? newest = await _updateService.CheckForNewVersion(CancellationToken.None).ConfigureAwait(false);

                if (newest == null)
                {
                    return update.DownloadLink;
                }

                // A differing version is only logged; the newest link is returned either way.
                if (!string.Equals(newest.Version, update.Version, StringComparison.Ordinal))
                {
                    _logger.Info("A newer version was published since the notification appeared.",
                        update.Version, newest.Version);
                }

                return newest.DownloadLink;
            }
            catch (Exception ex)
            {
                // Any failure of the re-check falls back to the link from the notification.
                _logger.Warn("Could not re-check the newest version; using the notified one.",
                    update.Version, ex.Message);
                return update.DownloadLink;
            }
        }

        private void OnUpdateAvailable(UpdateAvailableEventArgs e)
        {
            lock (_stateLock)
            {
                // Stored before the snooze check, so a later download or snooze acts on this
                // update even when its notification is suppressed.
                _currentUpdate = e;
            }

            // Not awaited: the event handler returns at once and the check runs on its own, with
            // its exceptions caught inside.
            _ = HandleUpdateAvailableAsync(e);
        }

        private async Task HandleUpdateAvailableAsync(UpdateAvailableEventArgs e)
        {
            bool shouldInvokeNotification = true;

            try
            {
                await _snoozeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    shouldInvokeNotification = await ShouldInvokeNotificationAsync(e.Version).ConfigureAwait(false);
                }
                finally
                {
                    _snoozeLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to evaluate update notification snooze state", e);
                // A failure to read the snooze state shows the notification rather than hiding it.
                shouldInvokeNotification = true;
            }

            if (!shouldInvokeNotification)
            {
                return;
            }

            try
            {
                // Because of ConfigureAwait(false) above, subscribers may be called on a
                // thread-pool thread rather than the one that raised the service event. A
                // subscriber's exception is logged and not rethrown.
                UpdateAvailable?.Invoke(e);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to notify update availability", e);
            }
        }

        /// <summary>
        /// Runs only while HandleUpdateAvailableAsync holds _snoozeLock. The cases come in order:
        /// no record shows the notification; an obsolete record is deleted and shows it; a record
        /// for another version shows it; the same version shows it only once its snooze has ended.
        /// </summary>
        private async Task<bool> ShouldInvokeNotificationAsync(string? availableVersion)
        {
            UpdateNotificationData? stored = await _snoozeDataStore.Get().ConfigureAwait(false);

            if (stored == null)
            {
                return true;
            }

            if (IsUpdateNotificationObsolete(stored))
            {
                // Deleting the record also makes the next RemindLater start its count again at 1.
                await _snoozeDataStore.Delete().ConfigureAwait(false);
                return true;
            }

            if (!string.Equals(stored.UpdateVersion, availableVersion, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            DateTime nowUtc = _timeProvider.UtcNow;
            // Compared in UTC: a Local or Unspecified value is converted as local time, and a Utc
            // one is kept. A snooze that ends exactly now counts as ended.
            DateTime snoozeUntilUtc = stored.SnoozeUntil.ToUniversalTime();

            return snoozeUntilUtc <= nowUtc;
        }

        private bool IsUpdateNotificationObsolete(UpdateNotificationData data)
        {
            // A stored version that cannot be parsed, such as the empty default of
            // UpdateNotificationData, counts as obsolete.
            if (!Version.TryParse(data.UpdateVersion, out Version? storedVersion))
            {
                return true;
            }

            var currentVersion = ApplicationInfo.StaticAppInfo.AppVersion;

            // A record for a version no newer than the running app is obsolete: stored 1.4.0 with
            // app 1.5.0 is obsolete, and so is 1.5.0 with 1.5.0.
            return storedVersion <= currentVersion;
        }
    }
    /// <summary>
    /// JSON form of the snooze record. JsonRequired makes deserialization fail when a property is
    /// missing, and Validate adds the rules for the values.
    /// </summary>
    internal sealed class UpdateNotificationSnoozeDataContract
    {
        [JsonPropertyName("UpdateVersion")]
        [JsonRequired]
        public required string UpdateVersion { get; init; }

        [JsonPropertyName("SnoozedAt")]
        [JsonRequired]
        public required DateTime SnoozedAt { get; init; }

        [JsonPropertyName("SnoozeCount")]
        [JsonRequired]
        public required int SnoozeCount { get; init; }

        [JsonPropertyName("SnoozeUntil")]
        [JsonRequired]
        public required DateTime SnoozeUntil { get; init; }


        /// <summary>
        /// Copies the fields without validating them.
        /// </summary>
        public static UpdateNotificationSnoozeDataContract FromDomain(UpdateNotificationData data)
        {
            ArgumentNullException.ThrowIfNull(data);

            return new UpdateNotificationSnoozeDataContract
            {
                UpdateVersion = data.UpdateVersion,
                SnoozedAt = data.SnoozedAt,
                SnoozeCount = data.SnoozeCount,
                SnoozeUntil = data.SnoozeUntil
            };
        }

        public UpdateNotificationData ToDomain()
        {
            // Validation runs before the copy, so an invalid stored record throws JsonException
            // instead of becoming domain data.
            Validate();

            return new UpdateNotificationData
            {
                UpdateVersion = UpdateVersion,
                SnoozedAt = SnoozedAt,
                SnoozeCount = SnoozeCount,
                SnoozeUntil = SnoozeUntil
            };
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(UpdateVersion))
            {
                throw new JsonException("UpdateVersion is required");
            }

            if (!Version.TryParse(UpdateVersion, out _))
            {
                throw new JsonException("UpdateVersion has invalid version format");
            }

            if (SnoozeCount <= 0)
            {
                throw new JsonException("SnoozeCount must be > 0");
            }

            if (SnoozedAt == default)
            {
                throw new JsonException("SnoozedAt is required");
            }

            if (SnoozeUntil == default)
            {
                throw new JsonException("SnoozeUntil is required");
            }

            // Both times are brought to UTC before the comparison, so a Local value and a Utc
            // value for the same instant compare equal. Equal times pass.
            DateTime snoozedAtUtc = SnoozedAt.Kind == DateTimeKind.Utc ? SnoozedAt : SnoozedAt.ToUniversalTime();
            DateTime snoozeUntilUtc = SnoozeUntil.Kind == DateTimeKind.Utc ? SnoozeUntil : SnoozeUntil.ToUniversalTime();
            if (snoozeUntilUtc < snoozedAtUtc)
            {
                throw new JsonException("SnoozeUntil must be >= SnoozedAt");
            }
        }
    }


    /// <summary>
    /// Domain form of the snooze record that RemindLater saves and ShouldInvokeNotificationAsync
    /// reads.
    /// </summary>
    public sealed class UpdateNotificationData
    {
        public string UpdateVersion { get; set; } = string.Empty;

        /// <summary>
        /// UTC moment of the latest snooze, as set by RemindLater.
        /// </summary>
        public DateTime SnoozedAt { get; set; }

        /// <summary>
        /// Increments on each subsequent snooze for the same version.
        /// Used to compute the cooldown interval (2 → 3 → 14 days).
        /// </summary>
        public int SnoozeCount { get; set; }

        /// <summary>
        /// Point in time until which the notification must be suppressed.
        /// </summary>
        public DateTime SnoozeUntil { get; set; }
    }
}
