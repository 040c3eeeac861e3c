using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

/// <summary>
/// Resolves the logon session provider for the running OS.
/// </summary>
internal static class LogonSessionIdProviderFactory
{
    public static ILogonSessionIdProvider Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsLogonSessionIdProvider();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxLogonSessionIdProvider();
        }

        return new UnsupportedLogonSessionIdProvider();
    }
}

/// <summary>
/// The logon session of the process token (its authentication id), qualified by the boot moment, since the
/// ids start over after a restart of Windows.
/// </summary>
[SupportedOSPlatform("windows")]
[Localizable(false)]
internal sealed class WindowsLogonSessionIdProvider : ILogonSessionIdProvider
{
    private const int TokenStatisticsClass = 10;
    private const uint TokenQuery = 0x0008;

    private readonly ILogger _logger = LogManager.GetLogger();

    public string? GetLogonSessionId()
    {
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var size = Marshal.SizeOf<TokenStatistics>();
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!GetTokenInformation(token, TokenStatisticsClass, buffer, size, out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    var statistics = Marshal.PtrToStructure<TokenStatistics>(buffer);
                    var bootTimeUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
                    return $"{bootTimeUtc:yyyyMMddHHmm}-{statistics.AuthenticationIdHigh:X8}{statistics.AuthenticationIdLow:X8}";
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read the logon session id.");
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TokenStatistics
    {
        public uint TokenIdLow;
        public int TokenIdHigh;
        public uint AuthenticationIdLow;
        public int AuthenticationIdHigh;
        public long ExpirationTime;
        public int TokenType;
        public int ImpersonationLevel;
        public uint DynamicCharged;
        public uint DynamicAvailable;
        public uint GroupCount;
        public uint PrivilegeCount;
        public uint ModifiedIdLow;
        public int ModifiedIdHigh;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation,
        int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}

/// <summary>
/// The boot of the machine (the kernel's boot id), with the desktop session when the session manager names one.
/// </summary>
[Localizable(false)]
internal sealed class LinuxLogonSessionIdProvider : ILogonSessionIdProvider
{
    private const string BootIdPath = "/proc/sys/kernel/random/boot_id";

    private readonly ILogger _logger = LogManager.GetLogger();

    public string? GetLogonSessionId()
    {
        try
        {
            if (!File.Exists(BootIdPath))
            {
                return null;
            }

            var bootId = File.ReadAllText(BootIdPath).Trim();
            var desktopSession = Environment.GetEnvironmentVariable("XDG_SESSION_ID");
            return string.IsNullOrEmpty(desktopSession) ? bootId : $"{bootId}-{desktopSession}";
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to read the boot id.");
            return null;
        }
    }
}

/// <summary>
/// <see cref="ILogonSessionIdProvider"/> for platforms without a logon session id.
/// </summary>
internal sealed class UnsupportedLogonSessionIdProvider : ILogonSessionIdProvider
{
    public string? GetLogonSessionId() => null;
}
