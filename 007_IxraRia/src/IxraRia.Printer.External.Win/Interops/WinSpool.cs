using System.Runtime.InteropServices;

namespace IxraRia.Printer.External.Win.Interops;

/// <summary>
/// The winspool.drv calls that <see cref="WindowsPrinterStatusProvider"/> reads the LanneTec printer with.
/// </summary>
internal static class WinSpool
{
    /// <summary>The buffer passed in is too small; the size it needs is returned.</summary>
    public const int ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary><c>PRINTER_ATTRIBUTE_LOCAL</c>: the printer is a local printer.</summary>
    public const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;

    /// <summary><c>PRINTER_ENUM_LOCAL</c>: enumerate the locally installed printers.</summary>
    public const uint PRINTER_ENUM_LOCAL = 0x00000002;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string printerName, out IntPtr printerHandle, IntPtr printerDefaults);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr printerHandle);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetPrinter(IntPtr printerHandle, int level, IntPtr printerBuffer, int bufferSize, out int bytesNeeded);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(
        uint flags,
        string? name,
        int level,
        IntPtr printerBuffer,
        int bufferSize,
        out int bytesNeeded,
        out int printersReturned);

    /// <summary>
    /// <c>PRINTER_INFO_2</c>: <see href="https://learn.microsoft.com/en-us/windows/win32/printdocs/printer-info-2"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterInfo2
    {
        public string ServerName;
        public string PrinterName;
        public string ShareName;
        public string PortName;
        public string DriverName;
        public string Comment;
        public string Location;
        public IntPtr DevMode;
        public string SepFile;
        public string PrintProcessor;
        public string Datatype;
        public string Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePPM;
    }
}
