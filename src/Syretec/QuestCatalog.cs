/*
 * Reads every JSON file in the quests folder under StreamingAssets, keeps the raw text of each one
 * whose questId is present in QuestId.All, and serves QuestData whose player-facing strings are
 * swapped for localized ones. EnsureLoaded runs on first access, stores the raw text, calls
 * BuildResolved, and then subscribes BuildResolved to Localization.OnLocaleChanged. BuildResolved
 * deserializes fresh objects from that raw text on every run, so strings from one locale never
 * carry over into another. The Resolve helpers walk the quest, scene, character, object, message
 * and connection fields, building one key per field and keeping the JSON text when no translation
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Central registry for quest definitions.
    ///
    /// Quests load lazily from StreamingAssets/Crossplatform/quests/*.json.
    /// Localizable fields are resolved against the active locale here, at
    /// load time and again whenever the locale changes.
    /// </summary>
    public static class QuestCatalog
    {
        private const string QuestsSubPath = "Crossplatform/quests";

        // Set of known valid QuestIDs for validation
        private static readonly HashSet<string> KnownQuestIds = new HashSet<string>(QuestId.All);

        // Raw, untranslated JSON per quest — kept so locale changes can
        // re-resolve every quest from a clean slate without touching disk.
        private static Dictionary<string, string> rawJsonById;

        /// <summary>
        /// BuildResolved swaps in a new dictionary rather than editing this one, so a caller
        /// holding an older dictionary or its QuestData objects keeps the previous locale's
        /// strings.
        /// </summary>
        private static Dictionary<string, QuestData> questsById;
        /// <summary>
        /// This is set even when loading fails, so a missing folder or a thrown exception leaves an
        /// empty catalog, and disk is not read again until Reload.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// The validation parse and the resolving parse use the same settings, so a file that
        /// passes the questId check is read the same way on every rebuild.
        /// </summary>
        private static JsonSerializerSettings DeserializeSettings => QuestJson.ReadSettings;

        private static void EnsureLoaded()
        {
            if (initialized) return;

            try
            {
                rawJsonById = new Dictionary<string, string>();
                string questDir = Path.Combine(Application.streamingAssetsPath, QuestsSubPath);

                if (!Directory.Exists(questDir))
                {
                    Debug.LogError($"[QuestCatalog] Quests directory not found at: {questDir}");
                    questsById = new Dictionary<string, QuestData>();
                    initialized = true;
                    return;
                }

                string[] questFiles = Directory.GetFiles(questDir, "*.json");

                foreach (string filePath in questFiles)
                {
                    try
                    {
                        string jsonText = File.ReadAllText(filePath);
                        // This first parse only checks the questId. The object is then discarded
                        // and the raw text kept instead, because ResolveQuest overwrites fields in
                        // place.
                        QuestData quest = JsonConvert.DeserializeObject<QuestData>(jsonText, DeserializeSettings);

                        if (quest == null || string.IsNullOrEmpty(quest.QuestId) || !KnownQuestIds.Contains(quest.QuestId))
                        {
                            Debug.LogWarning($"[QuestCatalog] Skipping {Path.GetFileName(filePath)}: missing or unknown questId.");
                            continue;
                        }

                        // When two files carry the same questId, whichever is read last silently
                        // replaces the earlier one.
                        rawJsonById[quest.QuestId] = jsonText;
                    }
                    catch (System.Exception ex)
                    {
                        // A file that fails to parse is logged and skipped, and the rest of the
                        // folder still loads.
                        Debug.LogError($"[QuestCatalog] Failed to parse {Path.GetFileName(filePath)}: {ex.Message}");
                    }
                }

                BuildResolved();
                Debug.Log($"[QuestCatalog] Loaded {questsById.Count} quests from {questDir}");
                initialized = true;
                // The handler is attached only after a successful build. If the outer catch runs,
                // nothing is subscribed, and locale changes leave the empty catalog alone.
                Localization.OnLocaleChanged += BuildResolved;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[QuestCatalog] Failed to load quests: {ex}");
                // Raw text gathered before the failure is kept, while questsById is reset to
                // empty.
                rawJsonById ??= new Dictionary<string, string>();
                questsById = new Dictionary<string, QuestData>();
                initialized = true;
            }
        }

        /// <summary>
        /// Rebuild every parsed quest from its raw JSON, resolving localized
        /// fields against the active locale. Runs at load and on locale change.
        /// </summary>
        private static void BuildResolved()
        {
            if (rawJsonById == null) return;

            // The catalog is built into a new dictionary and assigned at the end, so readers never
            // see it half resolved. A quest that fails here is dropped from the new set.
            var resolved = new Dictionary<string, QuestData>();
            foreach (var kvp in rawJsonById)
            {
                try
                {
                    var quest = JsonConvert.DeserializeObject<QuestData>(kvp.Value, DeserializeSettings);
                    if (quest == null) continue;
                    ResolveQuest(quest);
                    resolved[kvp.Key] = quest;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[QuestCatalog] Failed to resolve quest {kvp.Key}: {ex.Message}");
                }
            }
            questsById = resolved;
        }

        /// <summary>
        /// Locale-resolve one localizable field: the localization key
        /// first, then the inline JSON value as fallback.
        /// </summary>
        private static string Resolve(string key, string inlineFallback)
        {
            // Empty or null inline text is returned as-is with no lookup, so a field left blank in
            // the JSON stays blank even if a translation exists.
            if (string.IsNullOrEmpty(inlineFallback)) return inlineFallback;
            string s = Localization.T(key);
            // A key returned unchanged counts as a missing translation. For example, if the key
            // Q.title has no entry, T returns Q.title itself, and the inline text is kept.
            return s == key ? inlineFallback : s;
        }

        private static void ResolveQuest(QuestData quest)
        {
            // Every key for this quest extends this prefix, for example prefix.title or
            // prefix.scene.SCENEID.object.OBJECTID.check.CHECKID.description.
            string prefix = QuestLocalizationKey.Quest(quest.QuestId);
            quest.Title = Resolve(prefix + ".title", quest.Title);
            quest.Description = Resolve(prefix + ".description", quest.Description);
            quest.FullDetails = Resolve(prefix + ".fullDetails", quest.FullDetails);
            ResolveCharacters(quest.Characters, prefix);

            if (quest.Scenes != null)
            {
                // The key segment comes from the scene's own Id field, not from its key in the
                // Scenes dictionary.
                foreach (var scene in quest.Scenes.Values)
                    ResolveScene(scene, prefix + ".scene." + scene.Id);
            }
        }

        private static void ResolveScene(QuestScene scene, string prefix)
        {
            if (scene == null) return;
            scene.DisplayName = Resolve(prefix + ".displayName", scene.DisplayName);
            scene.Description = Resolve(prefix + ".description", scene.Description);
            ResolveCharacters(scene.Characters, prefix);

            if (scene.Signs != null)
            {
                // The keys are copied into a list first so the dictionary can be written to while
                // the loop runs over them.
                foreach (string signKey in new List<string>(scene.Signs.Keys))
                    scene.Signs[signKey] = Resolve(QuestLocalizationKey.Sign(prefix, signKey), scene.Signs[signKey]);
            }

            if (scene.Objects != null)
            {
                foreach (var obj in scene.Objects)
                    ResolveObject(obj, prefix + ".object." + obj.Id);
            }

            if (scene.IntroMessages != null)
            {
                // Each message's position j is passed to MessageSegment along with its Id to form
                // the message's key segment.
                for (int j = 0; j < scene.IntroMessages.Count; j++)
                    ResolveMessage(scene.IntroMessages[j], prefix, j);
            }

            if (scene.Connections != null)
            {
                foreach (var conn in scene.Connections)
                {
                    if (conn == null) continue;
                    // Connections are keyed by TargetSceneId, so two connections from one scene to
                    // the same target share a key and get the same hint.
                    conn.SpatialHint = Resolve(
                        prefix + ".connection." + conn.TargetSceneId + ".spatialHint", conn.SpatialHint);
                }
            }
        }

        private static void ResolveCharacters(List<QuestCharacter> characters, string prefix)
        {
            if (characters == null) return;
            foreach (var c in characters)
            {
                if (c == null) continue;
                // Characters are keyed by Id under whatever prefix is passed in, so a quest-level
                // character and a scene-level character with the same Id get different keys.
                string charPrefix = prefix + ".character." + c.Id;
                c.DisplayName = Resolve(charPrefix + ".displayName", c.DisplayName);
                c.Info = Resolve(charPrefix + ".info", c.Info);
            }
        }

        private static void ResolveObject(EnvironmentObject obj, string prefix)
        {
            if (obj == null) return;
            obj.DisplayName = Resolve(prefix + ".displayName", obj.DisplayName);
            obj.Description = Resolve(prefix + ".description", obj.Description);

            if (obj.SkillChecks != null)
            {
                foreach (var check in obj.SkillChecks)
                {
                    if (check == null) continue;
                    check.Description = Resolve(
                        prefix + ".check." + check.Id + ".description", check.Description);
                }
            }

            if (obj.SearchableItems != null)
            {
                foreach (var item in obj.SearchableItems)
                {
                    if (item == null) continue;
                    // Items are keyed by ItemId under the object's path, so the same item placed
                    // in two objects is resolved separately for each.
                    string itemPrefix = prefix + ".item." + item.ItemId;
                    item.DisplayName = Resolve(itemPrefix + ".displayName", item.DisplayName);
                    item.Description = Resolve(itemPrefix + ".description", item.Description);
                    item.Effect = Resolve(itemPrefix + ".effect", item.Effect);
                }
            }
        }

        private static void ResolveMessage(NarrativeMessage msg, string scenePrefix, int messageIndex)
        {
            if (msg == null) return;
            string msgPrefix = scenePrefix + ".message." + QuestLocalizationKey.MessageSegment(msg.Id, messageIndex);

            if (msg.DialogueLines != null)
            {
                for (int k = 0; k < msg.DialogueLines.Count; k++)
                {
                    var line = msg.DialogueLines[k];
                    if (line == null) continue;
                    // Dialogue lines are keyed by their position k, so inserting or reordering
                    // lines in the JSON shifts which translation each line receives.
                    line.text = Resolve($"{msgPrefix}.line.{k}", line.text);
                }
            }

            if (msg.DrawingOptions != null)
            {
                for (int k = 0; k < msg.DrawingOptions.Count; k++)
                {
                    var drawing = msg.DrawingOptions[k];
                    if (drawing == null) continue;
                    // Drawing prompts are keyed by position as well; the third option, for
                    // example, uses drawing.2.prompt.
                    drawing.Prompt = Resolve($"{msgPrefix}.drawing.{k}.prompt", drawing.Prompt);
                }
            }
        }

        public static IReadOnlyDictionary<string, QuestData> Quests
        {
            // The first access triggers the lazy load. The live dictionary is returned, and
            // BuildResolved replaces it on each locale change.
            get { EnsureLoaded(); return questsById; }
        }

        public static QuestData Get(string questId)
        {
            EnsureLoaded();
            // An unknown id returns null rather than throwing.
            return questsById != null && questsById.TryGetValue(questId, out var q) ? q : null;
        }

        public static void Reload()
        {
            // Unsubscribing first keeps the subscription that EnsureLoaded adds from becoming a
            // second copy of the handler. Removing a handler that is not attached does nothing.
            Localization.OnLocaleChanged -= BuildResolved;
            initialized = false;
            rawJsonById = null;
            questsById = null;
            EnsureLoaded();
        }

        public static void LoadForTest(IEnumerable<QuestData> quests)
        {
            // Test quests are stored as objects with no raw text, and the locale handler is
            // detached. They are therefore never re-resolved and keep the strings they were given.
            Localization.OnLocaleChanged -= BuildResolved;
            rawJsonById = new Dictionary<string, string>();
            questsById = new Dictionary<string, QuestData>();
            if (quests != null)
            {
                foreach (var quest in quests)
                {
                    // Entries with a null QuestId are skipped, and for a repeated QuestId the last
                    // entry wins.
                    if (quest == null || quest.QuestId == null) continue;
                    questsById[quest.QuestId] = quest;
                }
            }
            // Marking the catalog as loaded stops the next access from reading the quests folder
            // and replacing the test data.
            initialized = true;
        }
    }
}
