/*
 * Runs a Win32 message loop around a window that is never shown. This lets the process be told to
 * exit by WM_CLOSE or by the session ending. Run blocks the calling thread until a quit message is
 * posted.
 */
using System;
using System.Runtime.InteropServices;
using IxraRia.Common.Logging;
using IxraRia.Printer.External.PrintMonitor.Win.Interop;

using Windows = IxraRia.Printer.External.PrintMonitor.Win.Interop.User32;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    internal static class Win32Application
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        public static void Run(string wndClassName, string windowName)
        {
            var wndClass = new Windows.WNDCLASS();
            wndClass.lpfnWndProc = WndProc;
            wndClass.lpszClassName = wndClassName;

            Windows.RegisterClass(in wndClass);

            // Creates hidden main window of the application.
            // The main purpose of the process is not to show any UI, just gracefull shutdown when session is ending.
            var hwnd = Windows.CreateWindowEx(
                    0,
                    wndClassName,
                    windowName,
                    0,
                    0, 0, 0, 0,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // If creation fails, Run returns at once and the caller goes straight on to its
            // cleanup.
            if (hwnd == IntPtr.Zero)
            {
                Logger.Error("Failed to hidden window. ", Marshal.GetLastWin32Error());
                return;
            }

            // Each message is translated and dispatched, and dispatching calls WndProc for this
            // window.
            while (Windows.GetMessage(out var msg, IntPtr.Zero, 0, 0))
            {
                // WM_QUIT makes GetMessage return false, so this check is just in case.
                if (msg.message == 0x0012)
                {
                    break;
                }

                Windows.TranslateMessage(in msg);
                Windows.DispatchMessage(in msg);
            }
        }

        private static IntPtr WndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case 0x0010:
                    // WM_CLOSE
                    Logger.Info("WM_CLOSE received. Quitting the process.");
                    // Posting the quit message ends the loop in Run on its next GetMessage, so Run
                    // returns.
                    Windows.PostQuitMessage(0);
                    return IntPtr.Zero;

                // WM_ENDSESSION carries a nonzero wParam only when the session is really ending;
                // with zero the process keeps running.
                case 0x0016:
                    // WM_ENDSESSION
                    if (wParam != UIntPtr.Zero)
                    {
                        Logger.Info("WM_ENDSESSION: Session is ending. Quitting the process.");
                        Windows.PostQuitMessage(0);
                    }

                    return IntPtr.Zero;
            }

            // Every other message gets the default window handling.
            return Windows.DefWindowProc(hWnd, msg, wParam, lParam);
        }
    }
}
