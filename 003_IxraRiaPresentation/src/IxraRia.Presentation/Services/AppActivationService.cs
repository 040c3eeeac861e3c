using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using IxraRia.Common.Logging;
using IxraRia.Common.Tools;

namespace IxraRia.Presentation.Services
{
    /// <summary>
    /// Handles the cross-process "bring the UI to the foreground" coordination for the single LanneTec
    /// application instance: owning the instance-wide mutex plus the private named pipe each instance
    /// listens on for activation requests, so a second launch can ask the running instance to show its window.
    /// </summary>
    public sealed class AppActivationService : IAppInstanceGuard
    {
        /// <summary>
        /// The instance scope is appended to this base, so each scope gets its own mutex and its
        /// own pipe.
        /// </summary>
        private const string AppInstanceMutexBaseName = "IxraRiaInstanceMutex";
        private const string AppUIActivationPipeBase = "IxraRiaUIActivationPipe";
        private const string ActivationMessage = "SHOW_LANNETEC_UI";
        // SHOW_* is application-instance domain vocabulary, so it lives with
        // this service rather than in the cross-process IPC primitive it wraps.

        /// <summary>
        /// Pause between activation-pipe listens after one fails, so a pipe that keeps failing cannot
        /// spin the loop into a pegged core.
        /// </summary>
        private static readonly TimeSpan RelaunchPipeFailureDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Minimum spacing between warning logs for repeated activation-pipe failures.
        /// </summary>
        private static readonly TimeSpan RelaunchPipeLogThrottle = TimeSpan.FromSeconds(30);

        private readonly ILogger _logger;
        private readonly SingleInstanceMutex _singleInstance;
        private readonly string _pipeName;
        private readonly PipeSecurity? _pipeSecurity;
        private DateTime _lastWarnUtc = DateTime.MinValue;

        public AppActivationService(ILogger logger, string? nameScope = null)
        {
            _logger = logger;
            _singleInstance = new SingleInstanceMutex(AppInstanceMutexBaseName, nameScope);
            // On Windows this gives "IxraRiaUIActivationPipe_<sid>_<scope>", or without "_<scope>"
            // when there is no scope. It must match the name the running instance listens on, or
            // the notify call never connects.
            _pipeName = BuildScopedPipeName(nameScope);
            _pipeSecurity = CreatePipeSecurityIfSupported();
        }

        /// <summary>
        /// Creates a service that coordinates with the CURRENT process's own single-instance domain:
        /// scoped by this process's <c>--instance</c> id, or the build default when none is supplied.
        /// Use this for the running application's own activation listener and keep-alive check; a
        /// <see cref="AppActivationService"/> built with a different, or no, scope guards and signals a
        /// DIFFERENT instance.
        /// </summary>
        public static AppActivationService ForCurrentInstance(ILogger logger)
        {
            // "N" formats the id as 32 hex digits with no hyphens or braces, so the scope adds
            // only plain characters to the mutex and pipe names.
            string? instanceScope = Configuration.Instance.ApplicationInstanceContext.Options.InstanceId is { } instanceId
                ? instanceId.ToString("N")
                : null;
            return new AppActivationService(logger, instanceScope);
        }

        /// <summary>
        /// Releases the instance-wide mutex (see <see cref="IAppInstanceGuard"/>). Only meaningful for the
        /// process's actual instance guard: a service built just to signal or listen for activation against
        /// another scope has never acquired its own mutex, so disposing it leaves that one untouched.
        /// </summary>
        public void Dispose()
        {
            _singleInstance.Dispose();
        }

        /// <summary>
        /// Acquires the instance-wide mutex, so call this only for the process's actual instance guard.
        /// When another instance already holds it, asks that instance to show itself instead and returns
        /// false (see <see cref="IAppInstanceGuard"/>).
        /// </summary>
        public bool TryAcquireInstanceOrNotifyExisting()
        {
            if (_singleInstance.TryAcquire())
                return true;

            _logger.Info("Another instance of LanneTec is running...");

            try
            {
                using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
                // Waits at most 500 ms. If the holder is not listening, the timeout is caught
                // below and this launch still reports that another instance is running.
                client.Connect(timeout: 500);
                using var streamWriter = new StreamWriter(client);
                streamWriter.WriteLine(ActivationMessage);
                streamWriter.Flush();
            }
            catch (Exception ex)
            {
                ThrottledWarn($"Pipe exception in activation notify {ex.Message}");
            }

            // False even when the notify failed. The mutex belongs to another process either way,
            // so this one must not carry on as the instance.
            return false;
        }

        public async Task RunActivationLoopAsync(CancellationToken token, Action onActivationRequested)
        {
            // One server stream per request, capped at one instance. A connection is served, then
            // disposed, then the loop listens again.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using NamedPipeServerStream pipeServer = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    // Each iteration creates a new stream, so the ACL is applied every time. If it
                    // fails, the warning is logged and listening goes on with the stream's default
                    // security.
                    TryApplyPipeSecurity(pipeServer);

                    await pipeServer.WaitForConnectionAsync(token);
                    using StreamReader reader = new StreamReader(pipeServer);
                    // Null when the client disconnects without writing a line. That fails the
                    // ordinal check below and is ignored.
                    string? message = await reader.ReadLineAsync();

                    if (string.Equals(message, ActivationMessage, StringComparison.Ordinal))
                    {
                        onActivationRequested?.Invoke();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation while waiting for a client ends the loop without a warning.
                    break;
                }
                catch (Exception ex)
                {
                    ThrottledWarn($"Pipe exception in activation loop {ex.Message}");

                    try
                    {
                        // The pause also honours the token, so shutdown is never held up by the
                        // failure delay.
                        await Task.Delay(RelaunchPipeFailureDelay, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        private static string BuildScopedPipeName(string? nameScope)
        {
            if (OperatingSystem.IsWindows())
            {
                // The user's SID keeps the pipes of different users on one machine apart. Without
                // Windows or a SID the name has no user part.
                string? sid = WindowsIdentity.GetCurrent()?.User?.Value;
                if (!string.IsNullOrWhiteSpace(sid))
                    return $"{AppUIActivationPipeBase}_{sid}{ScopeSuffix(nameScope)}";
            }

            return AppUIActivationPipeBase + ScopeSuffix(nameScope);
        }

        private static PipeSecurity? CreatePipeSecurityIfSupported()
        {
            if (!OperatingSystem.IsWindows())
                return null;

            try
            {
                var pipeSecurity = new PipeSecurity();
                // Administrators get full control, and authenticated users get read/write so any
                // signed-in launch can send the activation line.
                var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        administratorsSid,
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));

                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        authenticatedUsersSid,
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));

                return pipeSecurity;
            }
            catch (PlatformNotSupportedException)
            {
                return null;
            }
        }

        private static string ScopeSuffix(string? nameScope)
        {
            // A blank or whitespace scope counts as none and yields the same names as the default
            // instance.
            return string.IsNullOrWhiteSpace(nameScope) ? string.Empty : $"_{nameScope}";
        }

        private void TryApplyPipeSecurity(NamedPipeServerStream pipeServer)
        {
            if (_pipeSecurity == null || !OperatingSystem.IsWindows())
                return;

            try
            {
                pipeServer.SetAccessControl(_pipeSecurity);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException)
            {
                ThrottledWarn($"Pipe ACL apply failed {ex.Message}");
            }
        }

        private void ThrottledWarn(string message)
        {
            var now = DateTime.UtcNow;
            // The first warning always logs, since the last time starts at MinValue. Notify, loop
            // and ACL failures share this window, and a message inside it is dropped, not
            // deferred.
            if (now - _lastWarnUtc < RelaunchPipeLogThrottle)
                return;

            _logger.Warn(message);
            _lastWarnUtc = now;
        }
    }
}
