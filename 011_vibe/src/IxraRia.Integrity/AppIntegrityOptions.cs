/*
 * Holds three integrity switches and converts them to and from command-line arguments.
 * FromCommandLineArgs runs each argument through CommandLineArg.TryParse, matches the name
 * case-insensitively against the property names, and turns a switch on when IsSwitchEnabled
 * accepts its value. ToCommandLineArgs emits the bare "/Name" form, which parses back to the same
 * options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxraRia.Integrity;

public sealed class AppIntegrityOptions
{
    public bool SkipIntegrityCheck { get; init; }

    public bool DisableIntegrityCheckUI { get; init; }

    public bool EnableIntegrityHashCheck { get; init; }
    
    public static AppIntegrityOptions FromCommandLineArgs(string[] commandLineArgs)
    {
        var disableUI = false;
        var skipCheck = false;
        var hashCheck = false;
        
        // Unrecognized or unprefixed arguments are ignored, and once a switch is set a later
        // "/SkipIntegrityCheck:false" does not clear it.
        foreach (var arg in commandLineArgs)
        {
            if (!CommandLineArg.TryParse(arg, out CommandLineArg? parsedArg))
                continue;
            
            if (parsedArg.Name.Equals(nameof(SkipIntegrityCheck), StringComparison.OrdinalIgnoreCase)
             && IsSwitchEnabled(parsedArg.Value))
            {
                skipCheck = true;
            }
            
            if (parsedArg.Name.Equals(nameof(DisableIntegrityCheckUI), StringComparison.OrdinalIgnoreCase)
             && IsSwitchEnabled(parsedArg.Value))
            {
                disableUI = true;
            }
            
            if (parsedArg.Name.Equals(nameof(EnableIntegrityHashCheck), StringComparison.OrdinalIgnoreCase)
             && IsSwitchEnabled(parsedArg.Value))
            {
                hashCheck = true;
            }
        }

        return new AppIntegrityOptions
        {
            SkipIntegrityCheck = skipCheck,
            DisableIntegrityCheckUI = disableUI,
            EnableIntegrityHashCheck = hashCheck, 
        };
    }

    public string[] ToCommandLineArgs()
    {
        var args = new List<string>();
        
        if (SkipIntegrityCheck)
            args.Add($"/{nameof(SkipIntegrityCheck)}");
        
        if (DisableIntegrityCheckUI)
            args.Add($"/{nameof(DisableIntegrityCheckUI)}");
        
        if (EnableIntegrityHashCheck)
            args.Add($"/{nameof(EnableIntegrityHashCheck)}");
        
        return args.ToArray();
    }
    
    /// <summary>
    /// A bare switch with a null value counts as on; otherwise only a value that bool.TryParse
    /// reads as true does, so "=True" turns a switch on while "=no" or an empty value leaves it
    /// off.
    /// </summary>
    private static bool IsSwitchEnabled(string? argValue)
        => argValue is null || (bool.TryParse(argValue, out var value) && value);
    
    private record CommandLineArg(string Name, string? Value)
    {
        public static bool TryParse(string commandLineArg, [NotNullWhen(true)] out CommandLineArg? parsedArg)
        {
            parsedArg = null;
            if (string.IsNullOrWhiteSpace(commandLineArg))
                return false;

            var trimmedArg = commandLineArg.Trim();
            if (!trimmedArg.StartsWith("/", StringComparison.OrdinalIgnoreCase) && !trimmedArg.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                return false;

            // Dropping the one-character prefix means a lone "/" parses to an empty name that
            // matches no option.
            var argWithoutPrefix = trimmedArg[1..];

            char[] valueSeparators = ['=', ':'];
            // The first '=' or ':' splits name from value, so "-SkipIntegrityCheck:a=b" gives name
            // SkipIntegrityCheck and value "a=b"; with neither separator the value stays null.
            var valueStart = argWithoutPrefix.IndexOfAny(valueSeparators);
            if (valueStart == -1)
            {
                parsedArg = new(argWithoutPrefix, null);
                return true;
            }

            parsedArg = new(argWithoutPrefix[..valueStart], argWithoutPrefix[(valueStart + 1)..]);
            return true;
        }
    }
}
