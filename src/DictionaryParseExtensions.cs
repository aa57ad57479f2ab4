using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Utility extensions for safely extracting typed values from
/// string-keyed dictionaries whose values are <c>object</c>.
/// </summary>
/// <remarks>
/// <para>
/// Handles the common representations encountered when values have passed
/// through a serializer — <c>int</c>, <c>long</c>, <c>double</c>, and <c>bool</c>
/// may appear as their boxed native type or re-quoted as <c>string</c>.
/// </para>
/// <para>
/// All getters accept an optional <c>fallback</c> which is returned when the
/// key is missing, the value is null, or conversion cannot be performed.
/// </para>
/// </remarks>
public static class DictionaryParseExtensions
{
    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as a string.
    /// Returns <paramref name="fallback"/> if the key is missing or the value is null.
    /// </summary>
    public static string GetString(this Dictionary<string, object> dict, string key, string fallback = null)
    {
        object raw = ValueOf(dict, key);
        // Uses the runtime ToString, which is culture-dependent for numbers; AsString uses the
        // invariant culture.
        return raw?.ToString() ?? fallback;
    }

    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as an int by parsing its string form.
    /// Returns <paramref name="fallback"/> on missing key or unparseable value.
    /// </summary>
    public static int GetInt(this Dictionary<string, object> dict, string key, int fallback = 0)
    {
        // Parses ToString with the current culture; a boxed double such as 3.5 fails and returns
        // the fallback. Use AsInt for rounding.
        return int.TryParse(ValueOf(dict, key)?.ToString(), out int value) ? value : fallback;
    }

    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as a long by parsing its string form.
    /// Returns <paramref name="fallback"/> on missing key or unparseable value.
    /// </summary>
    public static long GetLong(this Dictionary<string, object> dict, string key, long fallback = 0L)
    {
        return long.TryParse(ValueOf(dict, key)?.ToString(), out long value) ? value : fallback;
    }

    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as a bool,
    /// accepting <c>bool</c> or <c>string ("true"/"false")</c>.
    /// Returns <paramref name="fallback"/> on missing key or unparseable value.
    /// </summary>
    public static bool GetBool(this Dictionary<string, object> dict, string key, bool fallback = false)
    {
        // Only "true" or "false" in any case parse; "1" or 0 give the fallback, unlike AsBool.
        return bool.TryParse(ValueOf(dict, key)?.ToString(), out bool value) ? value : fallback;
    }

    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as a string and parses it
    /// into <c>TEnum</c> using a case-insensitive comparison.
    /// Returns <paramref name="fallback"/> on missing key or unknown enum member.
    /// </summary>
    public static TEnum GetEnum<TEnum>(this Dictionary<string, object> dict, string key, TEnum fallback)
        where TEnum : struct, Enum
    {
        // Numeric strings also parse, so "7" gives the value 7 even when no member has it.
        return Enum.TryParse(ValueOf(dict, key)?.ToString(), true, out TEnum value) ? value : fallback;
    }

    /// <summary>
    /// Gets the raw value for <paramref name="key"/> as a nested dictionary.
    /// Returns <c>null</c> when the key is missing or the value is not
    /// a <c>Dictionary&lt;string, object&gt;</c>.
    /// </summary>
    public static Dictionary<string, object> GetDict(this Dictionary<string, object> dict, string key)
    {
        // Only an exact Dictionary<string, object> is returned; other map types come back as null.
        return ValueOf(dict, key) as Dictionary<string, object>;
    }

    // ------------------------------------------------------------------
    // Static helpers — usable directly on raw boxed objects
    // ------------------------------------------------------------------

    /// <summary>
    /// Converts a boxed object to its string representation.
    /// Returns <c>null</c> when <paramref name="raw"/> is <c>null</c>.
    /// Falls through to <c>Convert.ToString(object, CultureInfo.InvariantCulture)</c>
    /// for all non-string runtime types (<c>int</c>, <c>long</c>,
    /// <c>double</c>, <c>bool</c>, etc.).
    /// </summary>
    public static string AsString(this object raw)
    {
        return raw switch
        {
            null => null,
            string s => s,
            _ => Convert.ToString(raw, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Converts a boxed object to an int.
    /// Handles <c>int</c>, <c>long</c>, <c>double</c>, <c>float</c>, <c>bool</c>, and <c>string</c> representations.
    /// Returns <paramref name="fallback"/> on null or unparseable input.
    /// </summary>
    public static int AsInt(this object raw, int fallback = 0)
    {
        switch (raw)
        {
            case int i:
                return i;
            case long l:
                // Out-of-range longs return the fallback rather than wrapping around.
                return l < int.MinValue || l > int.MaxValue ? fallback : (int)l;
            case double d:
                // The negated comparisons are also true for NaN, so NaN returns the fallback.
                // Math.Round uses banker's rounding: 2.5 gives 2 and 3.5 gives 4.
                return !(d >= int.MinValue) || !(d <= int.MaxValue) ? fallback : (int)Math.Round(d);
            case float f:
                return !(f >= int.MinValue) || !(f <= int.MaxValue) ? fallback : (int)Math.Round(f);
            case bool b:
                return b ? 1 : 0;
            case string s:
                // The invariant culture with NumberStyles.Integer rejects "1.0" and "1,000".
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : fallback;
            default:
                return fallback;
        }
    }

    /// <summary>
    /// Converts a boxed object to a long.
    /// Handles <c>long</c>, <c>int</c>, <c>double</c>, and <c>string</c> representations.
    /// Returns <paramref name="fallback"/> on null or unparseable input.
    /// </summary>
    public static long AsLong(this object raw, long fallback = 0L)
    {
        switch (raw)
        {
            case long l:
                return l;
            case int i:
                return i;
            case double d:
                // long.MaxValue as a double rounds up to 2^63, so >= excludes it and the cast
                // cannot overflow.
                if (double.IsNaN(d) || d < long.MinValue || d >= (double)long.MaxValue) return fallback;
                return (long)Math.Round(d);
            case string s:
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : fallback;
            default:
                return fallback;
        }
    }

    /// <summary>
    /// Converts a boxed object to a bool.
    /// Handles <c>bool</c>, <c>string ("true"/"false", case-insensitive)</c>,
    /// <c>"1"/"0"</c>, and numeric <c>int</c>/<c>long</c> (0 = false, nonzero = true).
    /// Returns <paramref name="fallback"/> on null or unparseable input.
    /// </summary>
    public static bool AsBool(this object raw, bool fallback = false)
    {
        switch (raw)
        {
            case bool b:
                return b;
            case int i:
                return i != 0;
            case long l:
                return l != 0L;
            case string s:
                if (bool.TryParse(s, out var p)) return p;
                // Fallback values for strings that are not "true" or "false"; other numeric text
                // such as "2" returns the fallback.
                return s switch
                {
                    "1" => true,
                    "0" => false,
                    _ => fallback
                };
            default:
                return fallback;
        }
    }

    /// <summary>
    /// Retrieves the raw boxed value for <paramref name="key"/> from
    /// <paramref name="dict"/>, or <c>null</c> when the key is missing
    /// or <paramref name="dict"/> is itself <c>null</c>.
    /// </summary>
    private static object ValueOf(Dictionary<string, object> dict, string key)
    {
        // A null key would make TryGetValue throw, so it is checked here and treated as missing.
        return dict != null && key != null && dict.TryGetValue(key, out object value)
            ? value
            : null;
    }
}
