/*
 * Turns a string dictionary into a form-urlencoded request body, escaping each key and value and
 * joining the pairs with ampersands; ContentType is the matching header value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Syretec.Twitch
{
    /// <summary>The form-urlencoded encoding for request bodies.</summary>
    public static class FormEncoding
    {
        public const string ContentType = "application/x-www-form-urlencoded";

        /// <summary>Encodes pairs as <c>k=v&amp;k=v</c> in the dictionary's enumeration order.</summary>
        public static string Encode(IReadOnlyDictionary<string, string> fields)
        {
            // A null or empty dictionary gives an empty body.
            if (fields == null || fields.Count == 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (var pair in fields)
            {
                // The ampersand goes before every pair but the first.
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                // A null key or value encodes as empty, so {"a": null} gives "a=".
                sb.Append(Uri.EscapeDataString(pair.Key ?? string.Empty));
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(pair.Value ?? string.Empty));
            }
            return sb.ToString();
        }
    }
}
