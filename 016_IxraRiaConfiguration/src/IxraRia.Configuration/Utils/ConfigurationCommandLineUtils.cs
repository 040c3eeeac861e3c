using System.ComponentModel;
using System.Reflection;

using IxraRia.Common.Tools;

namespace IxraRia.Configuration.Utils;

public static class ConfigurationCommandLineUtils
{
    /// <summary>
    /// Initializes option properties from command-line arguments in PowerShell/MSBuild style: each option is written as
    /// <c>/PropertyName=value</c>, e.g. <c>/EnableTestingMode=true</c> or <c>/SessionLifetime=00:30:00</c>.
    /// Property name matching is case-sensitive (PowerShell <c>-Name</c> semantics). Property names are derived from the
    /// option type itself, so every public settable property is a command-line option.
    /// Values are converted with the property type's <see cref="TypeConverter"/>, so any type with a built-in
    /// converter (such as <see cref="string"/>, <see cref="int"/>, <see cref="Guid"/>, <see cref="TimeSpan"/> or an enum)
    /// is supported. The target property is expected to have a default value; only the provided options are changed.
    /// </summary>
    public static TOption ParseOptions<TOption>(string[] args) where TOption : new()
    {
        var options = new TOption();
        var optionType = typeof(TOption);
        // Candidate options are the public properties declared on TOption, not on a runtime
        // subtype.
        var properties = optionType.GetProperties();

        // Unrecognized arguments and unknown names are skipped silently. A repeated option takes
        // its last value.
        foreach (var arg in args)
        {
            if (!CommandLineHelpers.TryParseOption(arg, out var optionName, out var optionValue))
            {
                continue;
            }

            var property = FindOptionProperty(properties, optionName);
            if (property is null)
            {
                continue;
            }

            // A bare /Name with no value is an error here rather than a true flag, unlike
            // ApplicationInstanceCommandLine.
            if (optionValue is null)
            {
                throw new ConfigurationOptionsException(
                    $"Option /{property.Name} requires a value: /{property.Name}=<value>.");
            }

            property.SetValue(options, ConvertValue(property, optionValue));
        }

        return options;
    }

    /// <summary>
    /// Serializes option properties back into a PowerShell/MSBuild style command-line string: each property that has a
    /// non-null value is written as <c>/PropertyName=value</c> (e.g. <c>/EnableTestingMode=True</c>), separated
    /// by spaces. Properties whose values have no string representation are skipped.
    /// </summary>
    public static string BuildArguments<TOption>(TOption options)
    {
        var arguments = new List<string>();
        var optionType = typeof(TOption);
        // Properties come from the static type TOption, so extra properties on a derived instance
        // are not written.
        var properties = optionType.GetProperties();

        foreach (var property in properties)
        {
            var value = property.GetValue(options);
            if (value is null)
            {
                continue;
            }

            // Invariant conversion keeps the output culture-independent. For example, a 30-minute
            // TimeSpan gives "00:30:00" and a bool gives "True".
            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (!converter.CanConvertTo(typeof(string)))
            {
                continue;
            }

            var serialized = converter.ConvertToInvariantString(value);
            arguments.Add($"/{property.Name}={serialized}");
        }

        // An empty list gives an empty string.
        return string.Join(' ', arguments);
    }

    /// <summary>
    /// Finds the property option with the given name. Matching is case-sensitive, like PowerShell named parameters.
    /// </summary>
    private static PropertyInfo? FindOptionProperty(PropertyInfo[] properties, string optionName)
    {
        return properties.FirstOrDefault(x => x.Name == optionName);
    }

    /// <summary>
    /// Converts the provided option value to the property type using the property type's <see cref="TypeConverter"/>.
    /// </summary>
    private static object? ConvertValue(PropertyInfo property, string value)
    {
        var converter = TypeDescriptor.GetConverter(property.PropertyType);
        // Checked before converting, so an unsupported type gets its own message instead of a
        // conversion failure.
        if (!converter.CanConvertFrom(typeof(string)))
        {
            throw new ConfigurationOptionsException(
                $"Option /{property.Name} is of type {property.PropertyType.Name}, which cannot be given on the command line.");
        }

        try
        {
            return converter.ConvertFromInvariantString(value);
        }
        catch (Exception exception)
        {
            // Nullable<T> is unwrapped so the message names the underlying type, e.g. TimeSpan,
            // rather than Nullable`1.
            var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            throw new ConfigurationOptionsException(
                $"Option /{property.Name} has an invalid value '{value}': a {targetType.Name} is expected.",
                exception);
        }
    }
}

public sealed class ConfigurationOptionsException : Exception
{
    public ConfigurationOptionsException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
