/*
 * Mounts the drive by building one Dokan instance over the given file system. The options are set
 * from WinDriveConfig, and the instance is bound to the shared volume binding. The caller gets
 * back a disposable that tears the mount down in reverse order. If any step throws before that
 * handle is returned, the Dokan library object is released and the exception is rethrown.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using DokanNet;
using DokanNet.Logging;
using IxraRia.Common.Logging;
using IxraRia.Drive.Win.Application.FileSystem.Notifications;
using IxraRia.Drive.Win.Application.Logging;

namespace IxraRia.Drive.Win.Application
{
    internal sealed class DokanMounter : IDokanMounter
    {
        private readonly IxraRia.Common.Logging.ILogger _logger = IxraRia.Common.Logging.LogManager.GetLogger(callerFilePath: "IxraRia/IxraRia.Drive.Win.Application/DokanMounter.cs");
        /// <summary>
        /// One binding is shared across mounts: each Mount binds it to the new instance, and each
        /// DokanMount.Dispose unbinds it.
        /// </summary>
        private readonly DokanVolumeBinding _volume;

        public DokanMounter(DokanVolumeBinding volume)
        {
            _volume = volume;
        }

        public IDisposable Mount(WinDriveConfig config, IDokanOperations fileSystem)
        {
            // The mount owns this library object. It is released either in the catch below or by
            // DokanMount.Dispose.
            var dokan = new Dokan(new DokanFileLogger("DOKAN-LOGGER"));
            _logger.Trace("Dokan library initialized");
            try
            {
                var builder = new DokanInstanceBuilder(dokan)
                    .ConfigureOptions(options =>
                    {
                        options.UNCName = config.UncName;
                        options.MountPoint = config.MountPoint;
                        options.Options = config.Options;
                        options.SingleThread = config.SingleThreaded;
                        // The timeout comes from a static on WinDriveConfig, not from the config
                        // instance passed in.
                        options.TimeOut = WinDriveConfig.MountTimeout;
                        _logger.Trace($"Dokan options configured: UNCName={options.UNCName}, MountPoint={options.MountPoint}, Options={options.Options}, " +
                                      $"SingleThread={options.SingleThread}, TimeOut={options.TimeOut}");
                    })
                    .ConfigureLogger(() => new DokanFileLogger("DOKAN-INSTANCE"));

                _logger.Trace("Building Dokan instance...");
                var dokanInstance = builder.Build(fileSystem);
                // Binding happens before returning, so the volume refers to the instance the
                // caller is handed.
                _volume.Bind(dokanInstance);
                return new DokanMount(dokan, dokanInstance, _volume);
            }
            catch
            {
                // The bare throw keeps the original stack trace.
                dokan.Dispose();
                throw;
            }
        }

        private sealed class DokanMount : IDisposable
        {
            private readonly Dokan _dokan;
            private readonly DokanInstance _dokanInstance;
            private readonly DokanVolumeBinding _volume;

            public DokanMount(Dokan dokan, DokanInstance dokanInstance, DokanVolumeBinding volume)
            {
                _dokan = dokan;
                _dokanInstance = dokanInstance;
                _volume = volume;
            }

            public void Dispose()
            {
                // Teardown runs in reverse of creation: unbind the volume, then dispose the
                // instance, then the library.
                _volume.Unbind();
                _dokanInstance.Dispose();
                _dokan.Dispose();
            }
        }
    }
}
