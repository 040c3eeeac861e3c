using System.Runtime.InteropServices;
using Avalonia.Controls;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Core.Win;

/// <summary>
/// Flashes the window's taskbar button until the window comes to the foreground, for when Windows refuses to bring it there.
/// There is no taskbar to flash off Windows.
/// </summary>
public sealed class WindowsWindowAttentionSignal : IWindowAttentionSignal
{
    private const uint FlashAll = 0x3;
    private const uint FlashUntilForeground = 0xC;

    public void Request(Window window)
    {
        if (!OperatingSystem.IsWindows())
            return;

        IntPtr handle = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle == IntPtr.Zero)
            return;

        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Window = handle,
            Flags = FlashAll | FlashUntilForeground,
        };
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);

    /// <summary>FLASHWINFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
