/*
 * Orders strings so that digit runs compare by numeric value, which puts "file2" before "file10".
 * Each key is split by a regex whose capturing group keeps the digit runs as tokens. Tokens are
 * compared pairwise. Tokens equal under the key comparer are skipped. Pairs that both parse as int
 * are compared as numbers, and any other pair decides the result through the key comparer.
 * StringComparer applies this to the strings themselves, using ordinal case-insensitive
 * comparison.
 */
using System.Text.RegularExpressions;

namespace IxraRia.Common;

public static partial class NaturalSort
{
    public class StringComparer : Comparer<string>
    {
        public StringComparer() 
            : base(x => x, System.StringComparer.OrdinalIgnoreCase)
        {
            // do nothing
        }
    }

    public partial class Comparer<T> : IComparer<T>
    {
        Regex _regex;
        Func<T, string> _keySelector;
        System.StringComparer _keyComparer;
        public Comparer(Func<T, string> keySelector, System.StringComparer keyComparer)
        {
            this._keySelector = keySelector;
            this._keyComparer = keyComparer;

            _regex = MyRegex();
        }

        public int Compare(T x, T y)
        {
            var xAsStr = x == null ? null : _keySelector(x);
            var yAsStr = y == null ? null : _keySelector(y);

            // A null value or null key sorts before any non-null key, and two nulls compare equal.
            if (xAsStr == null || yAsStr == null)
                return System.Collections.Generic.Comparer<string>.Default.Compare(xAsStr, yAsStr);

            string[] xTokens = _regex.Split(xAsStr);
            string[] yTokens = _regex.Split(yAsStr);

            int tokensCommonCount = Math.Min(xTokens.Length, yTokens.Length);
            var tokenIndex = 0;
            while (tokenIndex < tokensCommonCount)
            {
                if (_keyComparer.Equals(xTokens[tokenIndex], yTokens[tokenIndex]))
                {
                    // same token, nothing to compare, continue iteration
                }
                else if (int.TryParse(xTokens[tokenIndex], out int xNum) && int.TryParse(yTokens[tokenIndex], out int yNum))
                {
                    // Text such as "07" and "7" parses to the same number, so the loop moves on to
                    // the next token.
                    if (xNum != yNum)
                        return xNum.CompareTo(yNum);
                }
                else
                {
                    return _keyComparer.Compare(xTokens[tokenIndex], yTokens[tokenIndex]);
                }
                tokenIndex++;
            }

            // When all shared tokens tie, the shorter string sorts first, so "a7" comes before
            // "a07".
            return xAsStr.Length.CompareTo(yAsStr.Length);
        }

        // default pattern
        [GeneratedRegex(@"(\d+)", RegexOptions.Compiled)]
        private static partial Regex MyRegex();
    }
}
