/*
 * Offers a static hook that lets any code learn when the main window has loaded.
 */
using System;
using System.Diagnostics;

namespace IxraRia.Presentation.Views.Cef;

public static class Shared
{
    public static event Action? MainWindowLoaded;

    public static void NotifyOfMainWindowLoaded()
    {
        Debug.WriteLine("MainWindowLoaded");
        // With no subscribers nothing is invoked; only the debug trace is written.
        MainWindowLoaded?.Invoke();
    }
}
