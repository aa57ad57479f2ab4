/*
 * Holds user quests in static maps keyed by quest id, with separate registration paths for local
 * drafts and Workshop items and one change event. Local registration also tracks each draft's
 * uploaded file id, so IsOwnUploadedItem can tell when a Workshop item is one of the user's own
 * uploads. Workshop registration records the install folder instead. Unregister and Clear update
 * all five collections together.
 */
using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// In-memory lookup of user quests (local drafts and Workshop items), kept apart from the
    /// story quest tables.
    /// </summary>
    public static class UserQuestCatalog
    {
        private static readonly Dictionary<string, QuestData> questsById = new Dictionary<string, QuestData>();
        private static readonly Dictionary<string, UserQuestSource> sourceById = new Dictionary<string, UserQuestSource>();
        /// <summary>
        /// Holds the file ids found as values in localUploadedFileIds, for ownership lookups by
        /// file id.
        /// </summary>
        private static readonly HashSet<ulong> ownUploadedFileIds = new HashSet<ulong>();
        /// <summary>
        /// Maps a local quest id to its uploaded file id, so a re-upload under a new id can drop
        /// the old one from the ownership set.
        /// </summary>
        private static readonly Dictionary<string, ulong> localUploadedFileIds = new Dictionary<string, ulong>();
        private static readonly Dictionary<string, string> workshopInstallFolders = new Dictionary<string, string>();

        public static event Action OnChanged;

        /// <summary>Read-only map of the registered quests.</summary>
        public static IReadOnlyDictionary<string, QuestData> Quests => questsById;

        public static void RegisterLocal(UserQuestRecord record)
        {
            // Only user.* ids pass; a Workshop or shipped creator quest sent here is logged and
            // dropped.
            if (record?.Quest == null || !UserQuestIds.IsLocal(record.Quest.QuestId))
            {
                UnityEngine.Debug.LogWarning("[UserQuestCatalog] Ignoring RegisterLocal for a non-local quest.");
                return;
            }

            QuestData quest = record.Quest;
            string qid = quest.QuestId;
            // Id is overwritten with QuestId so both fields agree for anything that looks the
            // quest up.
            quest.Id = qid;
            questsById[qid] = quest;
            sourceById[qid] = UserQuestSource.Local;

            ulong publishedFileId = record.Manifest?.PublishedFileIdValue ?? 0;
            // A changed file id means the old one is no longer owned. Example: first registered
            // with 42, now with 0, so 42 leaves the ownership set and the entry is removed below.
            if (localUploadedFileIds.TryGetValue(qid, out ulong oldPublishedFileId)
                && oldPublishedFileId != publishedFileId)
            {
                ownUploadedFileIds.Remove(oldPublishedFileId);
            }
            if (publishedFileId != 0)
            {
                localUploadedFileIds[qid] = publishedFileId;
                ownUploadedFileIds.Add(publishedFileId);
            }
            else
            {
                localUploadedFileIds.Remove(qid);
            }

            // Fires on every local registration, even when nothing changed.
            OnChanged?.Invoke();
        }

        public static void RegisterWorkshop(QuestData quest, ulong publishedFileId, string installFolder)
        {
            if (quest == null || publishedFileId == 0)
            {
                UnityEngine.Debug.LogWarning("[UserQuestCatalog] Ignoring RegisterWorkshop with missing quest or file id.");
                return;
            }

            // The quest's ids are overwritten with workshop.<fileId>, so it cannot share a key
            // with a user.* draft.
            string qid = UserQuestIds.WorkshopId(publishedFileId);
            quest.QuestId = qid;
            quest.Id = qid;

            questsById[qid] = quest;
            sourceById[qid] = UserQuestSource.Workshop;
            workshopInstallFolders[qid] = installFolder;

            OnChanged?.Invoke();
        }

        public static void Unregister(string questId)
        {
            if (string.IsNullOrEmpty(questId))
            {
                return;
            }

            bool removed = questsById.Remove(questId);
            sourceById.Remove(questId);
            workshopInstallFolders.Remove(questId);
            if (localUploadedFileIds.TryGetValue(questId, out ulong publishedFileId))
            {
                localUploadedFileIds.Remove(questId);
                ownUploadedFileIds.Remove(publishedFileId);
            }

            // The event fires only when a quest entry was actually removed, not when only side
            // entries were cleaned up.
            if (removed)
            {
                OnChanged?.Invoke();
            }
        }

        public static void Clear()
        {
            bool had = questsById.Count > 0;
            questsById.Clear();
            sourceById.Clear();
            workshopInstallFolders.Clear();
            ownUploadedFileIds.Clear();
            localUploadedFileIds.Clear();
            if (had)
            {
                OnChanged?.Invoke();
            }
        }

        public static bool TryGetSource(string questId, out UserQuestSource source)
        {
            // Local is the out value whenever the id is empty or unknown, and the method then
            // returns false.
            source = UserQuestSource.Local;
            return !string.IsNullOrEmpty(questId) && sourceById.TryGetValue(questId, out source);
        }

        /// <summary>True when the file id belongs to a registered local draft that has been uploaded.</summary>
        public static bool IsOwnUploadedItem(ulong publishedFileId)
        {
            return publishedFileId != 0 && ownUploadedFileIds.Contains(publishedFileId);
        }

        public static bool TryGetWorkshopInstallFolder(string questId, out string installFolder)
        {
            // A null id becomes an empty key, which RegisterWorkshop never stores, so the lookup
            // fails instead of throwing.
            return workshopInstallFolders.TryGetValue(questId ?? "", out installFolder);
        }
    }
}
