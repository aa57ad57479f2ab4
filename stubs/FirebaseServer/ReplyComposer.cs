// Stand-in for the game's server: the language model behind its AI functions. A reply is made from the
// request's own words (sentences and spans drawn from its messages), and a JSON schema is filled the same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    public sealed class ReplyComposer
    {
        private static readonly HashSet<string> SkippedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "model", "role", "type", "url", "image_url", "responseSchema", "schema", "roomCode", "appVersion",
        };

        private readonly Random random;
        private readonly List<string> sentences = new List<string>();
        private readonly List<string> words = new List<string>();

        /// <summary>Reads the words of a request: what the players and the story said first, then any other text.</summary>
        public ReplyComposer(JToken request, Random random)
        {
            this.random = random;
            var spoken = new List<string>();
            var other = new List<string>();
            Collect(request, null, spoken, other);
            foreach (string text in spoken.Count > 0 ? spoken : other) AddText(text);
        }

        public bool HasWords => words.Count > 0;

        /// <summary>One sentence of about minWords..maxWords words taken from the request.</summary>
        public string Sentence(int minWords = 5, int maxWords = 14)
        {
            if (sentences.Count == 0) return string.Empty;
            // Later text (the newest message) is drawn more often than older text.
            int pick = sentences.Count - 1 - (int)(Math.Pow(random.NextDouble(), 2) * sentences.Count);
            string[] ws = Split(sentences[Math.Max(0, pick)]);
            int length = Math.Min(ws.Length, random.Next(minWords, maxWords + 1));
            int start = ws.Length > length ? random.Next(0, ws.Length - length + 1) : 0;
            string body = string.Join(" ", ws.Skip(start).Take(length)).TrimEnd(',', ';', ':', '-', '.', '!', '?');
            if (body.Length == 0) return string.Empty;
            return char.ToUpper(body[0], CultureInfo.InvariantCulture) + body.Substring(1) + ".";
        }

        /// <summary>A few sentences joined, e.g. for a narration.</summary>
        public string Sentences(int count)
        {
            var parts = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string s = Sentence();
                if (s.Length > 0 && !parts.Contains(s)) parts.Add(s);
            }
            return string.Join(" ", parts);
        }

        /// <summary>A single word of the request (longer words preferred), or null when it has none.</summary>
        public string Word()
        {
            if (words.Count == 0) return null;
            var longer = words.Where(w => w.Length > 3).ToList();
            var from = longer.Count > 0 ? longer : words;
            return from[random.Next(from.Count)];
        }

        public T Pick<T>(IList<T> items) => items.Count == 0 ? default : items[random.Next(items.Count)];

        /// <summary>A value that matches the JSON schema, its text drawn from the request.</summary>
        public JToken Fill(JToken schema) => Fill(schema, schema as JObject, null, 0);

        /// <summary>
        /// Only the keywords read below shape the value. Others that a JSON Schema validator
        /// enforces, such as required, pattern, minLength and format, are ignored, so a filled
        /// value can fail a schema that a validator would check.
        /// </summary>
        private JToken Fill(JToken schemaToken, JObject root, string name, int depth)
        {
            if (!(schemaToken is JObject schema) || depth > 12) return JValue.CreateNull();
            // OpenAI-style wrapper {"name":..,"schema":{..}}.
            if (schema["type"] == null && schema["schema"] is JObject inner) return Fill(inner, inner, name, depth + 1);
            if (schema["$ref"] is JValue reference) return Fill(Resolve(root, (string)reference), root, name, depth + 1);
            if (schema["const"] != null) return schema["const"].DeepClone();
            if (schema["enum"] is JArray choices && choices.Count > 0) return Pick(choices.ToList()).DeepClone();
            foreach (string alternative in new[] { "anyOf", "oneOf" })
            {
                if (schema[alternative] is JArray options && options.Count > 0)
                {
                    var usable = options.Where(o => TypeOf(o as JObject) != "null").ToList();
                    return Fill(usable.Count > 0 ? Pick(usable) : options[0], root, name, depth + 1);
                }
            }
            if (schema["allOf"] is JArray all && all.Count > 0) return Fill(all[0], root, name, depth + 1);

            switch (TypeOf(schema))
            {
                case "object":
                {
                    var result = new JObject();
                    if (schema["properties"] is JObject properties)
                    {
                        foreach (JProperty property in properties.Properties())
                            result[property.Name] = Fill(property.Value, root, property.Name, depth + 1);
                    }
                    return result;
                }
                case "array":
                {
                    int min = (int?)schema["minItems"] ?? 1;
                    int max = (int?)schema["maxItems"] ?? Math.Max(min, 3);
                    int count = random.Next(Math.Max(0, min), Math.Max(min, Math.Min(max, min + 3)) + 1);
                    var array = new JArray();
                    for (int i = 0; i < count; i++) array.Add(Fill(schema["items"], root, name, depth + 1));
                    return array;
                }
                case "integer":
                {
                    long min = (long?)schema["minimum"] ?? 0;
                    long max = (long?)schema["maximum"] ?? Math.Max(min, 20);
                    return new JValue(min + (long)(random.NextDouble() * (max - min + 1)) % (max - min + 1));
                }
                case "number":
                {
                    double min = (double?)schema["minimum"] ?? 0;
                    double max = (double?)schema["maximum"] ?? Math.Max(min, 1);
                    return new JValue(Math.Round(min + random.NextDouble() * (max - min), 3));
                }
                case "boolean":
                    return new JValue(random.Next(2) == 0);
                case "null":
                    return JValue.CreateNull();
                default:
                {
                    // Ids and names get one word; anything else a sentence.
                    bool shortText = name != null && Regex.IsMatch(name, "(id|name|key|type|title|skill|speaker)$", RegexOptions.IgnoreCase);
                    string text = shortText ? Word() : Sentence();
                    return new JValue(string.IsNullOrEmpty(text) ? (name ?? string.Empty) : text);
                }
            }
        }

        private static string TypeOf(JObject schema)
        {
            JToken type = schema?["type"];
            if (type is JArray types)
            {
                var named = types.Select(t => (string)t).Where(t => t != "null").ToList();
                return named.Count > 0 ? named[0] : "null";
            }
            if (type != null) return (string)type;
            if (schema?["properties"] != null) return "object";
            if (schema?["items"] != null) return "array";
            return "string";
        }

        private static JToken Resolve(JObject root, string reference)
        {
            if (root == null || string.IsNullOrEmpty(reference) || !reference.StartsWith("#/", StringComparison.Ordinal)) return null;
            JToken node = root;
            foreach (string part in reference.Substring(2).Split('/')) node = node?[part.Replace("~1", "/").Replace("~0", "~")];
            return node;
        }

        // ---------------- reading the request ----------------

        private static void Collect(JToken token, string key, List<string> spoken, List<string> other)
        {
            switch (token)
            {
                case JObject o:
                    // A chat message: players' and story lines count as spoken, instructions as other text.
                    if (o["content"] != null && o["role"] is JValue role)
                    {
                        string r = (string)role;
                        var into = r == "system" ? other : spoken;
                        CollectStrings(o["content"], into);
                        return;
                    }
                    foreach (JProperty p in o.Properties())
                    {
                        if (SkippedKeys.Contains(p.Name)) continue;
                        Collect(p.Value, p.Name, spoken, other);
                    }
                    break;
                case JArray a:
                    foreach (JToken item in a) Collect(item, key, spoken, other);
                    break;
                case JValue v when v.Type == JTokenType.String:
                    string s = (string)v;
                    if (key != null && Regex.IsMatch(key, "(message|text|goal|prompt|content|narrative|line)", RegexOptions.IgnoreCase))
                        spoken.Add(s);
                    else
                        other.Add(s);
                    break;
            }
        }

        private static void CollectStrings(JToken token, List<string> into)
        {
            switch (token)
            {
                case JValue v when v.Type == JTokenType.String:
                    into.Add((string)v);
                    break;
                case JArray a:
                    foreach (JToken item in a) CollectStrings(item, into);
                    break;
                case JObject o:
                    // Multi-part content: only its text parts.
                    if (o["text"] != null) CollectStrings(o["text"], into);
                    break;
            }
        }

        private void AddText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("data:", StringComparison.Ordinal)) return;
            foreach (string part in Regex.Split(text, @"(?<=[.!?])\s+|[\r\n]+"))
            {
                string[] ws = Split(part);
                // Drop code-like or encoded runs; keep lines of plain words.
                ws = ws.Where(w => w.Length <= 24 && !w.Contains("{") && !w.Contains("}") && !w.Contains("http")).ToArray();
                if (ws.Length == 0) continue;
                words.AddRange(ws.Select(w => w.Trim('.', ',', '!', '?', ';', ':', '"', '\'', '(', ')', '[', ']')).Where(w => w.Length > 0));
                if (ws.Length >= 3) sentences.Add(string.Join(" ", ws));
            }
            if (sentences.Count == 0 && words.Count > 0) sentences.Add(string.Join(" ", words));
        }

        private static string[] Split(string text) =>
            text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
