using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// JSON for the database REST layer. Values are plain object graphs: nested
    /// Dictionary&lt;string, object&gt;, List&lt;object&gt; for arrays, and primitives (string,
    /// bool, long for whole numbers, double otherwise, null).
    /// </summary>
    public static class FirebaseRestJson
    {
        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
        };

        /// <summary>
        /// Parses a REST or stream payload. Empty text and "null" give null. Strings that look like
        /// dates stay strings.
        /// </summary>
        public static object Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                JToken token = JToken.ReadFrom(reader);
                return ToPlain(token);
            }
        }

        /// <summary>Serializes a value (plain graph, primitive or plain object) to compact JSON.</summary>
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, WriteSettings);
        }

        /// <summary>
        /// The value as the database keeps it and sends it back: the same plain shape
        /// <see cref="Parse"/> yields, with whole numbers as long, null children dropped, empty
        /// objects and arrays removed (null), and trailing array holes trimmed. Always a fresh copy.
        /// </summary>
        public static object StoredShape(object value)
        {
            if (value == null)
                return null;
            return Normalize(ToPlainValue(value));
        }

        private static object ToPlainValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string s:
                    return s;
                case bool b:
                    return b;
                case JToken token:
                    return ToPlain(token);
                case IDictionary<string, object> dict:
                {
                    var copy = new Dictionary<string, object>(dict.Count);
                    foreach (KeyValuePair<string, object> kv in dict)
                        copy[kv.Key] = ToPlainValue(kv.Value);
                    return copy;
                }
                case IList<object> list:
                {
                    var copy = new List<object>(list.Count);
                    foreach (object item in list)
                        copy.Add(ToPlainValue(item));
                    return copy;
                }
            }

            if (IsNumber(value))
                return NormalizeNumber(value);

            // Anything else (typed dictionaries, arrays, plain objects, enums) takes the route it
            // would take on the wire.
            return Parse(Serialize(value));
        }

        private static object Normalize(object value)
        {
            switch (value)
            {
                case Dictionary<string, object> dict:
                {
                    var result = new Dictionary<string, object>(dict.Count);
                    foreach (KeyValuePair<string, object> kv in dict)
                    {
                        object child = Normalize(kv.Value);
                        if (child != null) result[kv.Key] = child;
                    }
                    return result.Count == 0 ? null : result;
                }
                case List<object> list:
                {
                    var result = new List<object>(list.Count);
                    foreach (object item in list) result.Add(Normalize(item));
                    int end = result.Count;
                    while (end > 0 && result[end - 1] == null) end--;
                    if (end == 0) return null;
                    if (end < result.Count) result.RemoveRange(end, result.Count - end);
                    return result;
                }
                case double d:
                    return NormalizeNumber(d);
                default:
                    return value;
            }
        }

        private static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                {
                    var dict = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                        dict[property.Name] = ToPlain(property.Value);
                    return dict;
                }
                case JTokenType.Array:
                {
                    var list = new List<object>();
                    foreach (JToken item in (JArray)token)
                        list.Add(ToPlain(item));
                    return list;
                }
                case JTokenType.Integer:
                    return NormalizeNumber(((JValue)token).Value);
                case JTokenType.Float:
                    return NormalizeNumber(((JValue)token).Value);
                case JTokenType.Boolean:
                    return (bool)((JValue)token).Value;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)((JValue)token).Value;
                default:
                    // Dates, guids, uris and the like are carried as their text.
                    return ((JValue)token).Value?.ToString();
            }
        }

        private static bool IsNumber(object value) =>
            value is sbyte || value is byte || value is short || value is ushort || value is int
            || value is uint || value is long || value is ulong || value is float || value is double
            || value is decimal || value is System.Numerics.BigInteger;

        /// <summary>
        /// Whole numbers become long (as the database sends them back); others stay double.
        /// </summary>
        private static object NormalizeNumber(object number)
        {
            switch (number)
            {
                case long l:
                    return l;
                case int i:
                    return (long)i;
                case short s:
                    return (long)s;
                case sbyte sb:
                    return (long)sb;
                case byte by:
                    return (long)by;
                case ushort us:
                    return (long)us;
                case uint ui:
                    return (long)ui;
                case ulong ul:
                    return ul <= long.MaxValue ? (object)(long)ul : (double)ul;
                case System.Numerics.BigInteger big:
                    return (double)big;
            }

            double d = number is float f
                // Through the shortest text so 0.1f stays 0.1 rather than 0.100000001490116.
                ? double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                : Convert.ToDouble(number, CultureInfo.InvariantCulture);
            if (!double.IsNaN(d) && !double.IsInfinity(d) && Math.Floor(d) == d
                && d >= -9.2233720368547758E18 && d < 9.2233720368547758E18)
                return (long)d;
            return d;
        }
    }
}
