using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

/// <summary>
/// Turns game objects into the plain dictionaries the database layer writes
/// (Dictionary&lt;string, object&gt;, List&lt;object&gt;, primitives), through Newtonsoft.
/// </summary>
public static class FirebaseDictSerializer
{
    /// <summary>
    /// camelCase member names. Dictionary keys (player ids, resource ids) are left exactly as
    /// they are, and explicit [JsonProperty] names win.
    /// </summary>
    public static readonly IContractResolver CamelCasePropertiesResolver = new DefaultContractResolver
    {
        NamingStrategy = new CamelCaseNamingStrategy
        {
            ProcessDictionaryKeys = false,
            OverrideSpecifiedNames = false,
        },
    };

    /// <summary>
    /// camelCase, and members that are null or at their default ([DefaultValue] or the type's
    /// default) are left out; ShouldSerializeX methods are honoured.
    /// </summary>
    public static readonly JsonSerializer CamelCaseMinimalSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = CamelCasePropertiesResolver,
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
    });

    /// <summary>camelCase with nulls left out (the database drops them anyway).</summary>
    private static readonly JsonSerializer DefaultSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = CamelCasePropertiesResolver,
        NullValueHandling = NullValueHandling.Ignore,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
    });

    /// <summary>
    /// The object's members as a plain dictionary; a null serializer uses camelCase with nulls
    /// left out. Null in, null out.
    /// </summary>
    public static Dictionary<string, object> ToDictionary(object source, JsonSerializer serializer)
    {
        if (source == null) return null;
        JToken token = JToken.FromObject(source, serializer ?? DefaultSerializer);
        return ToPlain(token) as Dictionary<string, object>;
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
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
            case JTokenType.Integer:
                return Convert.ToInt64(((JValue)token).Value);
            case JTokenType.Float:
                // A float goes through its shortest text so 0.1f is written as 0.1.
                object value = ((JValue)token).Value;
                return value is float f
                    ? double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
                    : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            case JTokenType.Boolean:
            case JTokenType.String:
                return ((JValue)token).Value;
            default:
                return ((JValue)token).Value?.ToString();
        }
    }
}
