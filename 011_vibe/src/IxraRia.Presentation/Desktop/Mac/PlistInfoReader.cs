/*
 * Reads the app version on macOS from an Info.plist file. GetPlistPath tries three places in turn:
 * a relative "Info.plist" resolved against the working directory, the entry assembly's directory,
 * then a "../Contents" folder next to it. GetVersion loads the file as XML, scans the key elements
 * of the root dict, and joins CFBundleShortVersionString and CFBundleVersion with a dot. Any
 * failure on the way is logged and returned as null rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using IxraRia.Common.Logging;

namespace IxraRia.Presentation.Desktop.Mac;

public static class PlistInfoReader
{
    private static ILogger Logger => LogManager.GetLogger();
    public static Version? GetVersion()
    {
        try
        {
            // GetPlistPath throws when no candidate exists, and the catch below turns that into a
            // null result.
            var plistPath = GetPlistPath();
            if (!File.Exists(plistPath))
                throw new FileNotFoundException("The specified plist file does not exist.", plistPath);

            // Логируем содержимое plist-файла
            var plistContent = File.ReadAllText(plistPath);
            // The whole file text is logged at debug level before parsing, so the raw content is
            // visible even when parsing fails.
            Logger.DebugCallerName(plistContent);

            var plistDoc = XDocument.Load(plistPath);
            var dictElement = plistDoc.Root?.Element("dict");
            if (dictElement is null)
                throw new InvalidOperationException("The specified plist file is not in the expected format.");

            string? bundleShortVersion = null;
            string? bundleVersion = null;

            foreach (var keyElement in dictElement.Elements("key"))
            {
                var keyName = keyElement.Value;
                // The value is taken as the node right after the key. If that node is not an
                // element, for example a comment, the cast gives null and the key counts as
                // missing.
                var valueElement = keyElement.NextNode as XElement;


                // Other keys are ignored. A repeated key overwrites the earlier value.
                switch (keyName)
                {
                    case "CFBundleShortVersionString":
                        bundleShortVersion = valueElement?.Value;
                        break;
                    case "CFBundleVersion":
                        bundleVersion = valueElement?.Value;
                        break;
                }
            }

            if (string.IsNullOrEmpty(bundleShortVersion) || string.IsNullOrEmpty(bundleVersion))
                throw new InvalidOperationException("Version information not found in the plist file.");

            // For example, "1.4" and "27" give "1.4.27", which is major 1, minor 4, build 27. A
            // short version that already has four parts makes the Version constructor throw, and
            // the result is then null.
            var fullVersionString = $"{bundleShortVersion}.{bundleVersion}";
            Logger.Debug("PList version", fullVersionString);
            return new Version(fullVersionString);
        }
        catch (Exception ex)
        {
            // Every exception ends here, including a missing file, bad XML and an unparsable
            // version, so callers must handle null.
            Logger.Error(ex);
            return null;
        }
    }

    private static string GetPlistPath()
    {
        // A bare file name is resolved against the current working directory by GetFullPath.
        string resourcesPath = "Info.plist";

        // Метод 2: Относительный путь
        string plistPath = Path.GetFullPath(resourcesPath);
        Logger.DebugCallerName(File.Exists(plistPath), plistPath);
        if (File.Exists(plistPath))
            return plistPath;

        // Метод 3: Получение файла из .NET-пакета
        string? location = Assembly.GetEntryAssembly()?.Location;

        if (location is null)
        {
            throw new InvalidOperationException("Unable to determine the location of the executing assembly.");
        }

        var dotNetPath = Path.GetDirectoryName(location);
        if (dotNetPath != null)
        {
            string dotNetPlistPath = Path.Combine(dotNetPath, "Info.plist");
            Logger.DebugCallerName(File.Exists(dotNetPlistPath), dotNetPlistPath);
            if (File.Exists(dotNetPlistPath))
            {
                return dotNetPlistPath;
            }

            // Попробуем альтернативное расположение в .NET-пакете
            string bundlePlistPath = Path.Combine(dotNetPath, "..", "Contents", "Info.plist");
            // GetFullPath collapses the ".." so the logged and returned path is absolute.
            bundlePlistPath = Path.GetFullPath(bundlePlistPath);
            Logger.DebugCallerName(File.Exists(bundlePlistPath), bundlePlistPath);
            if (File.Exists(bundlePlistPath))
            {
                return bundlePlistPath;
            }
        }

        // Reached only when none of the probed paths exists.
        throw new FileNotFoundException("The specified plist file does not exist in the expected locations.");
    }
}
