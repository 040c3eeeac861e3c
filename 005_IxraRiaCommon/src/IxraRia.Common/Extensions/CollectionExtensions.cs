namespace IxraRia.Common.Extensions;

public static class CollectionExtensions
{
    /// <summary>The items in natural order of their keys ("File 2" before "File 10"), ignoring case.</summary>
    public static List<T> NaturalSort<T>(this IEnumerable<T> items, Func<T, string> keySelector)
    {
        return items.OrderBy(item => item, new IxraRia.Common.NaturalSort.Comparer<T>(keySelector, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The texts joined, one per line.</summary>
    public static string JoinNewline(this IEnumerable<string> items)
    {
        return string.Join(Environment.NewLine, items);
    }
}
