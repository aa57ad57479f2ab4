using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Syretec
{
    // ------------------------------------------------------------------
    // JSON boundary
    // ------------------------------------------------------------------

    public static class RoomJson
    {
        /// <summary>
        /// Reads rooms from anywhere — arena files, bundled files, and user
        /// room files alike. Unknown properties are ignored (never echoed back),
        /// missing properties keep their defaults, and enums are string names.
        /// </summary>
        public static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// Writes the authored-room format: camelCase field names, indented
        /// output, enums as string names, and nulls omitted.
        /// </summary>
        public static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            ContractResolver = new AuthoredRoomContractResolver(),
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Backward-compatible raw-room API. New callers should use the exact
        /// <see cref="UserRoomDocument"/> API below.
        /// </summary>
        public static RoomData ParseRoom(string json)
        {
            return JsonConvert.DeserializeObject<RoomData>(json, ReadSettings);
        }

        /// <summary>Backward-compatible raw-room serialization API.</summary>
        public static string SerializeRoom(RoomData room)
        {
            return JsonConvert.SerializeObject(room, WriteSettings);
        }

        public static UserRoomDocument ParseDocument(string json)
        {
            return JsonConvert.DeserializeObject<UserRoomDocument>(json, ReadSettings);
        }

        public static string SerializeDocument(UserRoomDocument document)
        {
            return JsonConvert.SerializeObject(document, WriteSettings);
        }

        public static UserRoomDocument Clone(UserRoomDocument document)
        {
            // A deep copy made by round-tripping. It goes through WriteSettings, so only schema
            // fields survive and nulls come back as defaults.
            return document == null ? null : ParseDocument(SerializeDocument(document));
        }

        private sealed class AuthoredRoomContractResolver : DefaultContractResolver
        {
            public AuthoredRoomContractResolver()
            {
                CamelCaseNamingStrategy naming = new CamelCaseNamingStrategy();
                // Do not rename user dictionary keys (for example character/template
                // ids), but apply updated model member names to existing files.
                naming.ProcessDictionaryKeys = false;
                // OverrideSpecifiedNames applies camelCase even to members that carry an explicit
                // JsonProperty name.
                naming.OverrideSpecifiedNames = true;
                NamingStrategy = naming;
            }

            protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(System.Type objectType)
            {
                // The schema has fields only. Never serialize CLR properties such as
                // RoomWorldBounds.size, and do not leak any non-schema members.
                return base.GetSerializableMembers(objectType)
                    .Where(member => member.MemberType == MemberTypes.Field)
                    .ToList();
            }
        }
    }
}
