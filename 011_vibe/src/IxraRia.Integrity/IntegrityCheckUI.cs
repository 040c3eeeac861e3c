/*
 * Shows an integrity failure in a native Windows message box unless the options disable the UI,
 * falling back to standard error when the dialog cannot be shown.
 */
using System;
using System.Runtime.InteropServices;

namespace IxraRia.Integrity;

public static class AppIntegrityCheckUI
{
    private const uint MessageBoxOk = 0x00;
    private const uint MessageBoxIconError = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    public static void ReportIntegrityFailureIfEnabled(AppIntegrityFailure failure, AppIntegrityOptions options)
    {
        ReportIntegrityFailureIfEnabled(failure.ToString(), options);
    }

    private static void ReportIntegrityFailureIfEnabled(string description, AppIntegrityOptions options)
    {
        if (options.DisableIntegrityCheckUI)
            return;

        // Exceptions from showing the dialog, such as the native library failing to load, are
        // caught so they do not propagate; message and full exception go to standard error.
        try
        {
            // Native dialog — never touch Avalonia here.
            ShowFailureDialog(description);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Show failure dialog failed: {ex.Message}.");
            Console.Error.WriteLine(ex);
        }
    }

    private static void ShowFailureDialog(string description)
    {
        // A zero window handle gives the box no owner, and passing only the error-icon flag keeps
        // the default OK button; the call blocks until dismissed.
        MessageBoxW(IntPtr.Zero,
                    $"Application integrity check failed:\n\n{description}\n\nPlease reinstall LanneTec.",
                    "LanneTec",
                    MessageBoxIconError);
    }
}
