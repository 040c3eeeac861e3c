/*
 * Turns the process arguments into PrintMonitorOptions: a RegisterAutoRun switch, plus everything
 * after the first -- passed unchanged to the client application.
 */
using System.Collections.Generic;
using IxraRia.Common.Tools;

namespace IxraRia.Printer.External.PrintMonitor.Win
{
    public static class PrintMonitorCommandLine
    {
        public const string RegisterAutoRunKey = "RegisterAutoRun";
        public const string AppArgumentsSeparator = "--";

        public static PrintMonitorOptions Parse(string[] args)
        {
            var options = PrintMonitorOptions.Default;

            // Arguments that aren't a recognised RegisterAutoRun option are ignored, and a later
            // occurrence overrides an earlier one.
            for (var index = 0; index < args.Length; index++)
            {
                var arg = args[index];
                if (arg == AppArgumentsSeparator)
                {
                    // Parsing stops at the first separator, so arguments after it are never read
                    // as monitor options.
                    return options with { AppArguments = TakeAppArguments(args, index + 1) };
                }

                if (CommandLineHelpers.TryParseOption(arg, out var key, out var value) &&
                    TryParseRegisterAutoRun(key, value, out var registerAutoRun))
                {
                    options = options with { RegisterAutoRun = registerAutoRun };
                }
            }

            return options;
        }

        private static IReadOnlyList<string> TakeAppArguments(string[] args, int startIndex)
        {
            // Given three arguments with -- at index 1, the result is args[2..], one item; with --
            // as the last argument, the result is empty.
            return startIndex >= args.Length ? System.Array.Empty<string>() : args[startIndex..];
        }

        private static bool TryParseRegisterAutoRun(string key, string value, out bool registerAutoRun)
        {
            registerAutoRun = false;

            if (!key.Equals(RegisterAutoRunKey, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A key given without a value counts as true.
            if (value == null)
            {
                registerAutoRun = true;
                return true;
            }

            // A value that doesn't parse makes this return false, so the caller leaves the option
            // unchanged.
            return CommandLineHelpers.TryParseBool(value, out registerAutoRun);
        }
    }
}
