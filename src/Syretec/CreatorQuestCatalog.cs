/*
 * Lazily loads the shipped sample quests from a folder under the streaming assets path into a
 * static dictionary keyed by quest id, on the first read of Quests or Get. Loading runs once per
 * process: the initialized flag is set even when the folder is missing or the scan throws, so a
 * failed load leaves an empty catalog until Reload is called. Each file is parsed inside its own
 * try, so one bad file skips only itself. LoadForTest swaps in a dictionary directly and marks the
 * catalog loaded, so no disk read follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Shipped creator-sample quests loaded from StreamingAssets/Crossplatform/creatorQuests/*.json.
    /// </summary>
    public static class CreatorQuestCatalog
    {
        private const string CreatorQuestsSubPath = "Crossplatform/creatorQuests";

        private static Dictionary<string, QuestData> questsById;
        private static bool initialized;

        private static void EnsureLoaded()
        {
            if (initialized)
            {
                return;
            }

            // Quests go into a local map that is assigned to questsById only after the scan, so
            // even an outer failure leaves questsById set to a non-null, possibly empty, map.
            var loaded = new Dictionary<string, QuestData>();
            try
            {
                string dir = Path.Combine(Application.streamingAssetsPath, CreatorQuestsSubPath);
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "*.json"))
                    {
                        try
                        {
                            QuestData quest = QuestJson.ParseQuest(File.ReadAllText(file));
                            // A file is kept only when it parsed, its QuestId passes
                            // UserQuestIds.IsShippedCreator, and Id equals QuestId; a file whose
                            // Id and QuestId differ is logged and skipped.
                            if (quest == null || !UserQuestIds.IsShippedCreator(quest.QuestId) || quest.Id != quest.QuestId)
                            {
                                Debug.LogWarning($"[CreatorQuestCatalog] Skipping {Path.GetFileName(file)}: id/questId must match and start with 'creator.'.");
                                continue;
                            }
                            // Two files with the same QuestId do not fail; the one enumerated
                            // later by Directory.GetFiles wins.
                            loaded[quest.QuestId] = quest;
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[CreatorQuestCatalog] Failed to parse {Path.GetFileName(file)}: {e.Message}");
                        }
                    }
                    Debug.Log($"[CreatorQuestCatalog] Loaded {loaded.Count} shipped creator quests from {dir}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[CreatorQuestCatalog] Failed to load creator quests: {e}");
            }

            // Marking loaded here, outside the try, means load errors are not retried on later
            // access.
            questsById = loaded;
            initialized = true;
        }

        /// <summary>All shipped creator quests keyed by id, e.g. "creator.hello_world".</summary>
        public static IReadOnlyDictionary<string, QuestData> Quests
        {
            get
            {
                EnsureLoaded();
                return questsById;
            }
        }

        /// <summary>
        /// A null id or an id not in the catalog returns null instead of throwing.
        /// </summary>
        public static QuestData Get(string questId)
        {
            EnsureLoaded();
            return questId != null && questsById != null && questsById.TryGetValue(questId, out QuestData quest)
                ? quest
                : null;
        }

        /// <summary>Load explicit quests for batch headless tests.</summary>
        public static void LoadForTest(IEnumerable<QuestData> quests)
        {
            // Unlike the file loader, test input skips only null quests and null QuestIds and
            // applies no id-format check; duplicate QuestIds keep the last one.
            questsById = new Dictionary<string, QuestData>();
            if (quests != null)
            {
                foreach (QuestData quest in quests)
                {
                    if (quest != null && quest.QuestId != null)
                    {
                        questsById[quest.QuestId] = quest;
                    }
                }
            }

            initialized = true;
        }

        public static void Reload()
        {
            // Clearing both fields forces EnsureLoaded to rescan the folder, discarding anything
            // set by LoadForTest.
            initialized = false;
            questsById = null;
            EnsureLoaded();
        }
    }
}
