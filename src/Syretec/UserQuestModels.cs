using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Syretec
{
    /// <summary>
    /// Manifest stored next to the quest inside the quest file wrapper.
    /// </summary>
    [Serializable]
    public class UserQuestManifest
    {
        public string CreatedWithVersion;
        public string AuthorName;
        public DateTime CreatedUtc;
        public DateTime ModifiedUtc;
        public string OriginalQuestId;

        /// <summary>
        /// Decimal string rather than ulong: Newtonsoft throws on a JSON number at or above
        /// 2^63 into a ulong, and Steam file IDs can exceed that.
        /// </summary>
        public string PublishedFileId = "0";

        public ulong PublishedFileIdValue
        {
            // An unparsable, negative or empty value reads as 0, which every caller treats as not
            // uploaded.
            get => ulong.TryParse(PublishedFileId, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) ? id : 0;
        }

        public bool HasBeenUploaded => PublishedFileIdValue != 0;

        public void SetPublishedFileId(ulong publishedFileId)
        {
            // Writes the decimal string so the value survives JSON without the ulong overflow
            // described above.
            PublishedFileId = publishedFileId.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Outcome of parsing a quest file. Errors are surfaced, never applied.</summary>
    public sealed class UserQuestParseResult
    {
        public bool Success;
        public QuestData Quest;
        public UserQuestManifest Manifest;
        public string Error;

        /// <summary>True when the file was a bare QuestData without the compatibility wrapper.</summary>
        public bool WasBareQuestJson;

        /// <summary>
        /// Quest and Manifest stay null on failure; callers must check Success before using them.
        /// </summary>
        public static UserQuestParseResult Failed(string error) => new UserQuestParseResult
        {
            Success = false,
            Error = error,
        };
    }

    /// <summary>A quest together with its sidecar manifest, including local folder metadata.</summary>
    public sealed class UserQuestRecord
    {
        public QuestData Quest;
        public UserQuestManifest Manifest;

        /// <summary>Absolute path of the quest's folder. Null for quests that are not on disk.</summary>
        public string FolderPath;

        public string QuestId => Quest?.QuestId;
    }
}
