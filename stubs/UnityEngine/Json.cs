// Stand-in for the Unity engine: JsonUtility (handed on to Newtonsoft.Json with the engine's field rules) and LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        /// <summary>The engine's rules: public fields and [SerializeField] private fields of [Serializable] types; no properties,
        /// no dictionaries, no static/readonly fields; references to engine objects are written as instance ids.</summary>
        private sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                var seen = new HashSet<string>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral) continue;
                        if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true) && !f.IsDefined(typeof(SerializeReference), true)) continue;
                        if (!IsSerializableType(f.FieldType)) continue;
                        if (!seen.Add(f.Name)) continue;
                        members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                Type ft = p.PropertyType;
                if (typeof(Object).IsAssignableFrom(ft)) p.Converter = new EngineObjectRefConverter();
                else if (ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType())) p.ItemConverter = new EngineObjectRefConverter();
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0])) p.ItemConverter = new EngineObjectRefConverter();
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return c;
            }

        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(IDictionary).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                return !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && !e.IsArray && IsSerializableType(e);
            }
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
            if (t.IsGenericType && !t.IsValueType) return t.IsDefined(typeof(SerializableAttribute), false);
            if (t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>Engine objects inside JSON are written as {"instanceID": n} and read back from the live objects.</summary>
        private sealed class EngineObjectRefConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var jo = Newtonsoft.Json.Linq.JObject.Load(reader);
                int id = (int?)jo["instanceID"] ?? 0;
                if (id == 0) return null;
                foreach (Object o in Object.EnumerateLive(typeof(Object), true))
                    if (o.GetInstanceID() == id && objectType.IsInstanceOfType(o)) return o;
                return null;
            }
        }

        private static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MaxDepth = 12,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (s, e) => { e.ErrorContext.Handled = e.CurrentObject != null && e.ErrorContext.Error is JsonSerializationException; },
        };

        private static JsonSerializerSettings Settings(bool pretty)
        {
            var s = new JsonSerializerSettings
            {
                ContractResolver = s_Settings.ContractResolver,
                ReferenceLoopHandling = s_Settings.ReferenceLoopHandling,
                MaxDepth = s_Settings.MaxDepth,
                ObjectCreationHandling = s_Settings.ObjectCreationHandling,
                MissingMemberHandling = s_Settings.MissingMemberHandling,
                Formatting = pretty ? Formatting.Indented : Formatting.None,
            };
            return s;
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            // Arrays, lists, strings, enums and primitives serialize to "{}" because only an
            // object can be the top level of the JSON.
            if (t.IsPrimitive || obj is string || t.IsEnum || t.IsArray || obj is IList) return "{}";
            return JsonConvert.SerializeObject(obj, t, Settings(prettyPrint));
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = type.IsValueType ? Activator.CreateInstance(type) : CreateInstance(type);
            JsonConvert.PopulateObject(json, target, Settings(false));
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite is Object uo && !(uo is MonoBehaviour) && !(uo is ScriptableObject))
                throw new ArgumentException("Engine object of type " + uo.GetType().Name + " can't be overwritten from JSON.");
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings(false));
        }

        private static object CreateInstance(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type); }
        }
    }

    [Serializable]
    public partial struct LayerMask
    {
        private static readonly string[] s_Names = BuildNames();
        private int m_Mask;

        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            // Layers beyond the five built-in ones get names only from the UNITY_LAYERS
            // environment variable, for example "8=Name,9=Other". Unity instead takes them from
            // the project's tag manager settings.
            string extra = Environment.GetEnvironmentVariable("UNITY_LAYERS"); // "8=Name,9=Other"
            if (!string.IsNullOrEmpty(extra))
                foreach (string part in extra.Split(','))
                {
                    string[] kv = part.Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[0], out int i) && i >= 0 && i < 32) n[i] = kv[1];
                }
            return n;
        }

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_Names[i] != null && s_Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }
}
