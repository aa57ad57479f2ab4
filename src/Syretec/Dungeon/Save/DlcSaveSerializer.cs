/*
 * Converts DlcSaveData to and from JSON using cached settings: camelCase names, enums as strings,
 * UTC dates, and nulls and default values left out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Syretec.Dungeon.Save
{
    public static class DlcSaveSerializer
    {
        private static readonly JsonSerializerSettings PrettySettings = BuildSettings(pretty: true);
        private static readonly JsonSerializerSettings CompactSettings = BuildSettings(pretty: false);
        private static readonly JsonSerializerSettings ReadSettings = BuildSettings(pretty: true);

        public static string ToJson(DlcSaveData data, bool pretty = true)
        {
            if (data == null) return null;
            return JsonConvert.SerializeObject(data, pretty ? PrettySettings : CompactSettings);
        }

        public static DlcSaveData FromJson(string json)
        {
            // Blank text and any parse failure both come back as null, so callers cannot tell a
            // corrupt save from an empty one.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<DlcSaveData>(json, ReadSettings);
            }
            catch
            {
                return null;
            }
        }

        private static JsonSerializerSettings BuildSettings(bool pretty)
        {
            // DefaultValueHandling.Ignore omits fields equal to their type default, such as a
            // score of 0 or hp of 0, so they come back as defaults on read.
            var settings = new JsonSerializerSettings
            {
                ContractResolver      = FirebaseDictSerializer.CamelCasePropertiesResolver,
                NullValueHandling     = NullValueHandling.Ignore,
                DefaultValueHandling  = DefaultValueHandling.Ignore,
                Formatting            = pretty ? Formatting.Indented : Formatting.None,
                DateTimeZoneHandling  = DateTimeZoneHandling.Utc,
            };
            // StringEnumConverter writes enum names instead of numbers, so stored saves depend on
            // member names staying the same.
            settings.Converters.Add(new StringEnumConverter());
            return settings;
        }
    }
}
