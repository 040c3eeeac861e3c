/*
 * Supplies the app version: on macOS from the bundle's Info.plist via PlistInfoReader, elsewhere
 * from the executing assembly's version. Either source may yield null.
 */
using System;
using System.Reflection;
using IxraRia.Common.Tools;
using IxraRia.Presentation.Desktop.Mac;

namespace IxraRia.Presentation.Desktop;

public static class VersionInfo
{
    public static Version? Version
    {
        get
        {
            if (SystemInfo.IsMac)
            {
                return PlistInfoReader.GetVersion();
            }

            return Assembly.GetExecutingAssembly().GetName()?.Version;
        }
    }


    private static Version? GetAssemblyVersion()
    {
        return Assembly.GetExecutingAssembly().GetName()?.Version;
    }
}
