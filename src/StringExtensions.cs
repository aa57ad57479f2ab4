using UnityEngine;

public static class StringExtensions
{
    public static bool ContainsIgnoreCase(this string source, string toCheck)
    {
        // A null source gives null, and null >= 0 is false, so the result is false. A null toCheck
        // with a non-null source is passed to IndexOf.
        return source?.IndexOf(toCheck, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    ///     Returns the substring of the current value from 0 to <paramref name="maxLength" />,
    ///     guaranteeing that the result does not end on a high-surrogate code unit,
    ///     so that surrogate pairs are not split into invalid Unicode.
    ///     When <paramref name="value" /> is null, empty, or not longer than
    ///     <paramref name="maxLength" />, the original value is returned unchanged.
    ///     Otherwise the boundary character is pulled back by one when it is a
    ///     high-surrogate.
    /// </summary>
    /// <param name="value">This string.</param>
    /// <param name="maxLength">
    ///     Maximum number of UTF-16 code units to keep from
    ///     index 0.
    /// </param>
    /// <returns>
    ///     Null, empty, or not-longer-than-<paramref name="maxLength" /> original value unchanged.
    ///     Otherwise <c>value[0 .. maxLength-1]</c> with the boundary character adjusted
    ///     to not be a high-surrogate.
    /// </returns>
    public static string ClipAt(this string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;

        // Reached only when the string is longer than maxLength, so zero or a negative limit gives
        // an empty string rather than a Substring error.
        if (maxLength <= 0)
            return string.Empty;

        var clipPoint = maxLength;
        // Dropping a trailing high surrogate keeps the pair whole: "a😀" clipped at 2 gives "a".
        if (char.IsHighSurrogate(value[clipPoint - 1]))
            clipPoint--;

        return value.Substring(0, clipPoint);
    }
}
