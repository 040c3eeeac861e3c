/*
 * Detects an abnormal end of the previous run through a marker file: Running is written at startup
 * and Exited on a normal shutdown. The static constructor caches the marker left by the last run
 * once, so the check keeps reporting on that run even after the file is rewritten. On a first run,
 * call the check before NotifyAppIsRunning, because the check also tests at call time whether the
 * file exists.
 */
using static IxraRia.Application.ApplicationContext;
using IxraRia.Common.Tools;

namespace IxraRia.Presentation.Hosting;

public static class AppHealthChecker
{
    private static readonly string StateFilePath =
        Path.Combine(AppData.AppFolder, "app-running-state.state");
    /// <summary>
    /// Set once in the static constructor and never refreshed, so later writes to the file do not
    /// change it.
    /// </summary>
    private static AppRunningState _previousRunningLastState;
    
    static AppHealthChecker()
    { 
        TryReadLastRunningState();
    }

    public static string CheckLastShutdownWasNormal()
    {
        try
        {
            if (!LastShutdownWasNormal())
            {
                return "DETECTED FATAL SHUTDOWN ON PREVIOUS RUNNING!!!\n";
            }

            return "Previous shutdown was normal.";
        }
        catch (Exception ex)
        {
            return $"Error checking last shutdown state: {ex.Message}";
        }
    }

    public static string NotifyAppIsRunning()
    {
        SetAppLifecycleState(AppRunningState.Running);
        return "Application is now marked as running.";
    }

    public static string NotifyAppShutdownNormally()
    {
        SetAppLifecycleState(AppRunningState.Exited);
        return "Application shutdown marked as normal.";
    }

    public static string GetPreviousRunningState()
    {
        return $"Previous running state: {_previousRunningLastState}";
    }

    private static AppRunningState ReadLastSavedState()
    {
        return EnumFileReader.ReadFromFile<AppRunningState>(StateFilePath, AppRunningState.None);
    }

    private static void SetAppLifecycleState(AppRunningState appRunningState)
    {
        // Replaces the whole file with the enum name, for example "Exited", which the next startup
        // reads back.
        File.WriteAllText(StateFilePath, appRunningState.ToString());
    }

    private static bool LastShutdownWasNormal()
    {
        // No file means no earlier run was recorded, so the shutdown counts as normal; if the file
        // exists but could not be read, the cached None counts as abnormal.
        if (!File.Exists(StateFilePath))
            return true;

        return _previousRunningLastState == AppRunningState.Exited;
    }

    private static void TryReadLastRunningState()
    {
        try
        {
            _previousRunningLastState = ReadLastSavedState();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading last running state: {ex.Message}");
            // Falls back to None so a bad or unreadable file does not break type initialization.
            _previousRunningLastState = AppRunningState.None;
        }
    }

    private enum AppRunningState
    {
        None,
        Running,
        Exited
    }
}
