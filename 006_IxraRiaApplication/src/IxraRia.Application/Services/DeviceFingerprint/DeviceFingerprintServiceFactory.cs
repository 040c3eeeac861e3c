using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

/// <summary>
/// Resolves the machine identifier the device fingerprint is derived from, for the running OS.
/// </summary>
[Localizable(false)]
internal static class DeviceFingerprintServiceFactory
{
    private static readonly string[] LinuxMachineIdPaths = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    public static IDeviceFingerprintService Create() => new DeviceFingerprintService(ReadMachineId);

    private static string? ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }

        var path = LinuxMachineIdPaths.FirstOrDefault(File.Exists);
        return path is null ? null : File.ReadAllText(path).Trim();
    }
}

/// <summary>
/// Identifies the device without revealing the machine identifier: a hash of it, or of the machine name
/// where the OS offers no identifier.
/// </summary>
internal sealed class DeviceFingerprintService : IDeviceFingerprintService
{
    private readonly Lazy<string> _fingerprint;
    private readonly ILogger _logger = LogManager.GetLogger();

    public DeviceFingerprintService(Func<string?> readMachineId)
    {
        _fingerprint = new Lazy<string>(() => Compute(readMachineId));
    }

    public string GetFingerprint() => _fingerprint.Value;

    private string Compute(Func<string?> readMachineId)
    {
        string? machineId = null;
        try
        {
            machineId = readMachineId();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "The machine id could not be read; the machine name identifies the device.");
        }

        var source = string.IsNullOrWhiteSpace(machineId) ? Environment.MachineName : machineId;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }
}
