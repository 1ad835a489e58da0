/*
 * String helpers for NPath: wrapping a string in double quotes, and joining strings with a
 * separator.
 */
using System.Collections.Generic;

namespace NiceIO
{
    internal static class Extensions
    {
        public static string InQuotes(this string s) => "\"" + s + "\"";

        public static string SeparateWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);
    }
}
