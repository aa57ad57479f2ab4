/*
 * Converts quest documents to and from JSON with Newtonsoft.Json. Reads skip unknown members and
 * replace collections that were already filled. Writes go through a resolver that emits only
 * fields, under camelCase names, and skips nulls. Clone chains the write and the read, so a copy
 * carries only what the write side emits.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Syretec
{
    public static class QuestJson
    {
        /// <summary>
        /// Replace swaps a collection the constructor already filled for the JSON one instead of
        /// appending to it.
        /// </summary>
        public static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        /// <summary>
        /// Enums are written as names, which the StringEnumConverter in ReadSettings parses back.
        /// </summary>
        public static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ContractResolver = new AuthoredQuestContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        public static QuestData ParseQuest(string json) =>
            JsonConvert.DeserializeObject<QuestData>(json, ReadSettings);

        public static string SerializeQuest(QuestData quest) =>
            JsonConvert.SerializeObject(quest, WriteSettings);

        /// <summary>
        /// AIChatMessage.role is never written, so a clone does not carry it over from the source.
        /// </summary>
        public static QuestData Clone(QuestData quest) =>
            quest == null ? null : ParseQuest(SerializeQuest(quest));

        private sealed class AuthoredQuestContractResolver : DefaultContractResolver
        {
            public AuthoredQuestContractResolver()
            {
                // OverrideSpecifiedNames also camelCases names set by attributes, while dictionary
                // keys keep their original spelling.
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = true };
            }

            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(System.Type objectType)
            {
                var result = new List<System.Reflection.MemberInfo>();
                foreach (System.Reflection.MemberInfo member in base.GetSerializableMembers(objectType))
                {
                    // Properties are dropped here, so only fields reach the JSON.
                    if (member.MemberType == System.Reflection.MemberTypes.Field) result.Add(member);
                }
                return result;
            }

            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member,
                MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                // InworldVoiceSettings members keep their declared names instead of camelCase.
                if (member.DeclaringType == typeof(InworldVoiceSettings))
                    property.PropertyName = member.Name;
                if (member.DeclaringType == typeof(AIChatMessage) && member.Name == nameof(AIChatMessage.role))
                    property.Ignored = true;
                return property;
            }
        }
    }
}
