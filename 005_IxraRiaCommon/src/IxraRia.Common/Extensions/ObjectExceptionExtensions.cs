using System.Runtime.CompilerServices;

namespace IxraRia.Common.Extensions;

/// <summary>
/// Argument checks written on the argument itself.
/// </summary>
public static class ObjectExceptionExtensions
{
    /// <summary>Throws <see cref="ArgumentNullException"/> when the value is <see langword="null"/>.</summary>
    public static void ThrowIfArgumentNull(this object? value, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(name);
        }
    }

    /// <summary>Throws when the value is <paramref name="forbidden"/> (<see cref="ArgumentNullException"/> for a forbidden <see langword="null"/>).</summary>
    public static void ThrowIfArgumentIs<T>(this T value, T forbidden, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (!EqualityComparer<T>.Default.Equals(value, forbidden))
        {
            return;
        }

        if (forbidden is null)
        {
            throw new ArgumentNullException(name);
        }

        throw new ArgumentException($"The value must not be {forbidden.QuotesIfString()}.", name);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the string is <see langword="null"/> or empty.</summary>
    public static void ThrowIfEmpty(this string? value, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(value, name);
    }

    /// <summary>Throws <see cref="ArgumentNullException"/> when the nullable value has none.</summary>
    public static void ThrowIfNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        where T : struct
    {
        if (!value.HasValue)
        {
            throw new ArgumentNullException(name);
        }
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the value is not <paramref name="expected"/>.</summary>
    public static void ThrowIfArgumentNot<T>(this T value, T expected, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (!EqualityComparer<T>.Default.Equals(value, expected))
        {
            throw new ArgumentException($"The value must be {expected.QuotesIfString()}, not {value.QuotesIfString()}.", name);
        }
    }
}
