// Stand-in for Hardware.Info.HardwareInfo (the Hardware.Info library), which is not served here. It has only
// the members that IxraRia.Application's SystemDiagnosticsCollector calls: the memory status, read from
// GlobalMemoryStatusEx on Windows and /proc/meminfo on Linux (elsewhere from the runtime's own figure).
using System.Runtime.InteropServices;

namespace Hardware.Info;

public sealed class MemoryStatus
{
    public ulong TotalPhysical { get; internal set; }
    public ulong AvailablePhysical { get; internal set; }
    public ulong TotalVirtual { get; internal set; }
    public ulong AvailableVirtual { get; internal set; }
}

public sealed class HardwareInfo
{
    public MemoryStatus MemoryStatus { get; private set; } = new();

    public void RefreshMemoryStatus()
    {
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref status))
                throw new InvalidOperationException($"GlobalMemoryStatusEx failed: {Marshal.GetLastWin32Error()}");
            MemoryStatus = new MemoryStatus
            {
                TotalPhysical = status.TotalPhys,
                AvailablePhysical = status.AvailPhys,
                TotalVirtual = status.TotalVirtual,
                AvailableVirtual = status.AvailVirtual,
            };
            return;
        }

        if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
        {
            var values = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => ParseKiloBytes(parts[1]));
            var total = values.GetValueOrDefault("MemTotal");
            var available = values.GetValueOrDefault("MemAvailable", values.GetValueOrDefault("MemFree"));
            MemoryStatus = new MemoryStatus
            {
                TotalPhysical = total,
                AvailablePhysical = available,
                TotalVirtual = total + values.GetValueOrDefault("SwapTotal"),
                AvailableVirtual = available + values.GetValueOrDefault("SwapFree"),
            };
            return;
        }

        var totalAvailable = (ulong)Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        MemoryStatus = new MemoryStatus { TotalPhysical = totalAvailable, TotalVirtual = totalAvailable };
    }

    private static ulong ParseKiloBytes(string value)
    {
        var number = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return ulong.TryParse(number, out var kiloBytes) ? kiloBytes * 1024 : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
