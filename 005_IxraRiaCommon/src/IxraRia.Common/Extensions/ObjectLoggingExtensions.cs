using System.Runtime.CompilerServices;
using System.Collections;
using System.Globalization;

namespace IxraRia.Common.Extensions;

/// <summary>
/// Renders values for the log.
/// </summary>
public static class ObjectLoggingExtensions
{
    /// <summary>How many items of a collection are written when collections are limited.</summary>
    private const int CollectionItemLimit = 10;

    /// <summary>The value in double quotes; <c>null</c> for none.</summary>
    public static string Quotes(this object? value)
    {
        return value == null ? "null" : $"\"{FormatValue(value)}\"";
    }

    /// <summary>A string in double quotes, any other value as it is.</summary>
    public static string QuotesIfString(this object? value)
    {
        return value is string ? value.Quotes() : FormatValue(value);
    }

    /// <summary>
    /// The value as written in a log line: strings quoted, collections as their items in brackets (the first
    /// ten and the count of the rest when <paramref name="limitCollections"/>), anything else as it prints.
    /// </summary>
    public static string ToLogString(this object? value, bool limitCollections)
    {
        if (value is null or string or IFormattable)
            return value.QuotesIfString();

        if (value is IEnumerable enumerable)
        {
            var items = enumerable.Cast<object?>().ToList();
            var shown = limitCollections ? items.Take(CollectionItemLimit) : items;
            var rendered = string.Join(", ", shown.Select(item => item.ToLogString(limitCollections)));
            var rest = items.Count - (limitCollections ? Math.Min(items.Count, CollectionItemLimit) : items.Count);

            return rest > 0 ? $"[{rendered}, ... {rest} more] (Count: {items.Count})" : $"[{rendered}]";
        }

        return FormatValue(value);
    }

    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => "null",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>The value with its name, as a log line writes a variable: <c>Name: Value</c>.</summary>
    public static string ToLoggedVar(this object? value, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        return $"{name}: {value.ToLogString(true)}";
    }

    /// <summary>The value with every public property, for a detailed log line: <c>Type { Name: Value, ... }</c>.</summary>
    public static string ToDetailedLog(this object? value)
    {
        if (value is null or string or IFormattable or IEnumerable)
            return value.ToLogString(false);

        var properties = value.GetType()
            .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(property => property.GetIndexParameters().Length == 0)
            .Select(property =>
            {
                object? propertyValue;
                try
                {
                    propertyValue = property.GetValue(value);
                }
                catch (Exception exception)
                {
                    propertyValue = exception.GetType().Name;
                }

                return $"{property.Name}: {propertyValue.ToLogString(true)}";
            });

        return $"{value.GetType().Name} {{ {string.Join(", ", properties)} }}";
    }
}
