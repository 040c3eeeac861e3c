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
}
