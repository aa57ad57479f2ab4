/*
 * Reads and writes the quest file format: a JSON object with a format version, a type marker, a
 * manifest and the quest. Serialize always writes the current version as indented JSON. Parse
 * accepts that wrapper or a bare quest object; it rejects empty, oversize, malformed or
 * newer-format input and rewrites retired character ids before deserializing. Expected read
 * failures come back as a result object rather than an exception. ParseFile adds existence, size
 * and I/O checks in front of Parse.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syretec
{
    /// <summary>
    /// The on-disk quest file: a versioned wrapper holding the manifest and the quest.
    /// </summary>
    public static class UserQuestFile
    {
        public const int CurrentFormatVersion = 1;
        public const string WrapperTypeValue = "renravo-quest";
        public const string FileName = "quest.dbquest.json";
        public const string ExportExtension = ".dbquest.json";

        /// <summary>
        /// 524288 is 512 × 1024. Parse compares it with the character count, and ParseFile compares
        /// it with the file's byte length.
        /// </summary>
        private const long MaxFileLengthChars = 524288L;

        /// <summary>Serialize to the current format. Throws ArgumentNullException if quest is null.</summary>
        public static string Serialize(QuestData quest, UserQuestManifest manifest)
        {
            if (quest == null)
            {
                throw new ArgumentNullException(nameof(quest));
            }

            JsonSerializer serializer = JsonSerializer.Create(QuestJson.WriteSettings);
            JObject wrapper = new JObject
            {
                ["formatVersion"] = CurrentFormatVersion,
                ["type"] = WrapperTypeValue,
                ["manifest"] = manifest != null ? JObject.FromObject(manifest, serializer) : new JObject(),
                ["quest"] = JObject.FromObject(quest, serializer),
            };
            return wrapper.ToString(Formatting.Indented);
        }

        /// <summary>Parse a file body. Unwrapped bare QuestData JSON is auto-wrapped for backward compatibility.</summary>
        public static UserQuestParseResult Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return UserQuestParseResult.Failed("File is empty.");
            }

            // The size check runs before any JSON parsing, so oversized input is never parsed.
            if (json.Length > MaxFileLengthChars)
            {
                return UserQuestParseResult.Failed(
                    $"Quest file is too large ({json.Length} chars; max {MaxFileLengthChars}).");
            }

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (JsonException ex)
            {
                return UserQuestParseResult.Failed("Not valid JSON: " + ex.Message);
            }

            // The rewrite runs on the raw tree before the type check, so bare and wrapped files
            // both get it.
            RetiredCharacterIds.RewriteRetiredIds(root);

            // Only an exact, case-sensitive string match on "type" counts as wrapped; a missing or
            // non-string type is treated as bare.
            bool wrapped = string.Equals((root["type"] as JValue)?.Value as string, WrapperTypeValue, StringComparison.Ordinal);

            JsonSerializer serializer = JsonSerializer.Create(QuestJson.ReadSettings);
            try
            {
                if (!wrapped)
                {
                    // A bare QuestData file. Accept it and wrap it.
                    QuestData bare = root.ToObject<QuestData>(serializer);
                    if (bare == null)
                    {
                        return UserQuestParseResult.Failed("File does not contain a quest.");
                    }
                    return new UserQuestParseResult
                    {
                        Success = true,
                        Quest = bare,
                        Manifest = new UserQuestManifest(),
                        WasBareQuestJson = true,
                    };
                }

                // A missing formatVersion reads as 0 and is accepted; only versions above 1 are
                // rejected.
                int formatVersion = root["formatVersion"]?.Value<int>() ?? 0;
                if (formatVersion > CurrentFormatVersion)
                {
                    return UserQuestParseResult.Failed(
                        $"Quest was made with a newer version of RenraVo (format {formatVersion}; " +
                        $"this build supports up to {CurrentFormatVersion}). Update the game to use it.");
                }

                if (!(root["quest"] is JObject questObject))
                {
                    return UserQuestParseResult.Failed("Wrapper is missing the \"quest\" object.");
                }

                QuestData quest = questObject.ToObject<QuestData>(serializer);
                if (quest == null)
                {
                    return UserQuestParseResult.Failed("Wrapper \"quest\" object could not be read.");
                }

                // A missing or non-object manifest gives a default manifest instead of a failure.
                UserQuestManifest manifest = (root["manifest"] as JObject)?.ToObject<UserQuestManifest>(serializer)
                                             ?? new UserQuestManifest();

                return new UserQuestParseResult
                {
                    Success = true,
                    Quest = quest,
                    Manifest = manifest,
                };
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException
                || ex is InvalidCastException || ex is OverflowException)
            {
                return UserQuestParseResult.Failed("Quest data could not be read: " + ex.Message);
            }
        }

        public static UserQuestParseResult ParseFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    return UserQuestParseResult.Failed("File not found: " + path);
                }
                // This checks the byte length before reading; Parse checks the decoded character
                // count again.
                if (info.Length > MaxFileLengthChars)
                {
                    return UserQuestParseResult.Failed(
                        $"Quest file is too large ({info.Length} bytes; max {MaxFileLengthChars}).");
                }

                return Parse(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return UserQuestParseResult.Failed("Could not read file: " + ex.Message);
            }
        }
    }
}
