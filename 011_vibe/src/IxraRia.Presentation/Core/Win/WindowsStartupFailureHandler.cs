using System.Runtime.InteropServices;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Hosting;

namespace IxraRia.Presentation.Core.Win;

/// <summary>
/// Tells the user with a native error dialog that the application could not start, since its window never opened.
/// Off Windows there is no such dialog: the failure is left to the host, which reports it on the console.
/// </summary>
public sealed class WindowsStartupFailureHandler : IStartupFailureHandler
{
    private const uint MessageBoxIconError = 0x00000010;

    private readonly ILogger _logger = LogManager.GetLogger();

    public bool TryHandle(Exception exception, string[] args)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        _logger.Fatal(exception, "The application failed to start");
        try
        {
            MessageBoxW(IntPtr.Zero,
                $"LanneTec could not start:\n\n{exception.Message}\n\nPlease restart LanneTec or reinstall it.",
                "LanneTec",
                MessageBoxIconError);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to show the startup failure dialog");
            return false;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
