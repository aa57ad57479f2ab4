/*
 * Builds and classifies quest ids by prefix. Local drafts get "user." plus a GUID, Workshop items
 * get "workshop." plus the decimal file id, and shipped creator quests start with "creator.".
 * Every check is ordinal and case-sensitive, and returns false for null or empty ids.
 */
using System;
using System.Globalization;

namespace Syretec
{
    /// <summary>
    /// Quest id prefixes for local drafts, Workshop items and shipped creator quests.
    /// </summary>
    public static class UserQuestIds
    {
        public const string LocalPrefix = "user.";
        public const string WorkshopPrefix = "workshop.";
        public const string CreatorPrefix = "creator.";

        public static string NewLocalId()
        {
            // Format "N" gives 32 hex digits with no dashes, e.g.
            // user.0f8fad5bd9cb469fa16570867728950e.
            return LocalPrefix + Guid.NewGuid().ToString("N");
        }

        public static string WorkshopId(ulong publishedFileId)
        {
            // Invariant culture keeps the digits plain, so WorkshopId(123) is always
            // "workshop.123".
            return WorkshopPrefix + publishedFileId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsLocal(string questId)
        {
            return !string.IsNullOrEmpty(questId) && questId.StartsWith(LocalPrefix, StringComparison.Ordinal);
        }

        public static bool IsWorkshop(string questId)
        {
            return !string.IsNullOrEmpty(questId) && questId.StartsWith(WorkshopPrefix, StringComparison.Ordinal);
        }

        public static bool IsShippedCreator(string questId)
        {
            return !string.IsNullOrEmpty(questId) && questId.StartsWith(CreatorPrefix, StringComparison.Ordinal);
        }

        public static bool IsUserQuest(string questId)
        {
            return IsLocal(questId) || IsWorkshop(questId) || IsShippedCreator(questId);
        }

        public static bool TryGetPublishedFileId(string questId, out ulong publishedFileId)
        {
            publishedFileId = 0;
            if (!IsWorkshop(questId))
            {
                return false;
            }

            // NumberStyles.None rejects signs, spaces and separators: "workshop.123" gives 123,
            // but "workshop.+123", "workshop." and values past ulong return false.
            return ulong.TryParse(questId.Substring(WorkshopPrefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out publishedFileId);
        }
    }
}
