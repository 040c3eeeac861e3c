/*
 * Computes the per-user roaming application data folder for the program and its logs subfolder;
 * nothing here creates either directory.
 */
using System;
using System.IO;

namespace IxraRia.XpsToPdf.External.Win
{
    internal sealed class IxraRiaInfo
    {
        public static string AppDataDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxraRia");

        public static string AppDataLogsDir => Path.Combine(AppDataDir, "logs");
    }
}
