/*
 * Checks a quest data graph and collects every problem into one report, splitting hard errors from
 * softer warnings, each tagged with a code, a dotted path such as scenes.cave.objects[2].id, a
 * message key and named values. Validate drives the run: top-level identity and text first, then a
 * quest-wide map of intro message ids, then characters, then each scene with its messages, objects
 * and connections, and finally scene reachability and serialized size. The message id map and the
 * context are built once and passed down, so every later lookup sees ids from all scenes. Nothing
 * here changes the quest; results accumulate only in the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syretec
{
    /// <summary>
    /// Validates a <see cref="QuestData"/> payload before it is shown to a player. Pure validation
    /// only: no Unity scene loading, no network and no mutation of the quest. Returns every error
    /// and warning found, not just the first.
    /// </summary>
    public static class QuestValidator
    {
        /// <summary>
        /// Anchored pattern for every id checked by CheckIdFormat: one to 64 characters drawn from
        /// ASCII letters, digits, underscore, hyphen and dot. For example, "cave_01.door" passes,
        /// while "cave door" fails on the space and a 65-character id fails on length.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9_\-\.]{1,64}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// With no context given, a default one from QuestValidationContext.CreateDefault is used,
        /// so reserved ids, prefixes and environment and combatant lookups always have a source. A
        /// null quest yields one error and nothing more. A quest with no scenes is checked only for
        /// identity and top-level text.
        /// </summary>
        public static QuestValidationReport Validate(QuestData quest,
            QuestValidationContext context = null)
        {
            context ??= QuestValidationContext.CreateDefault();
            var report = new QuestValidationReport();

            if (quest == null)
            {
                report.AddError(QuestValidationCode.MissingQuestId, "quest", "questMissing");
                return report;
            }

            ValidateIdentity(quest, context, report);
            ValidateTopLevelStrings(quest, report);

            // Every later step enumerates quest.Scenes, so an absent or empty scene set stops the
            // run here. Character, message, reachability and size checks are then all skipped.
            if (quest.Scenes == null || quest.Scenes.Count == 0)
            {
                report.AddError(QuestValidationCode.NoScenes, "scenes", "noScenes");
                return report;
            }

            // Exceeding the scene limit is reported, but validation goes on so the remaining
            // problems are still listed. For example, 26 scenes give one tooManyScenes error with
            // count 26 and max 25.
            if (quest.Scenes.Count > 25)
            {
                report.AddError(QuestValidationCode.LimitExceeded, "scenes", "tooManyScenes", ("count", quest.Scenes.Count), ("max", 25));
            }

            if (string.IsNullOrEmpty(quest.FirstSceneId) || !quest.Scenes.ContainsKey(quest.FirstSceneId))
            {
                report.AddError(QuestValidationCode.BadFirstScene, "firstSceneId", "badFirstScene", ("id", quest.FirstSceneId));
            }

            // The map must be built before characters and scenes are checked. Party triggers and
            // nextMessageId links may name a message in any scene, and both are looked up in this
            // map.
            var messageIdMap = BuildMessageIdMap(quest, report);
            ValidateCharacters(quest, messageIdMap, report);

            foreach (var entry in quest.Scenes)
            {
                ValidateScene(quest, entry.Key, entry.Value, messageIdMap, context, report);
            }

            // Runs after the per-scene pass. It only reads connections, so broken targets have
            // already been reported by ValidateConnections.
            ValidateReachability(quest, report);
            ValidateSerializedSize(quest, report);

            return report;
        }

        // ---------------------------------------------------------------------
        // Top level
        // ---------------------------------------------------------------------

        private static void ValidateIdentity(QuestData quest, QuestValidationContext context,
            QuestValidationReport report)
        {
            // Without a quest id, the mismatch, reserved and prefix checks would have nothing to
            // compare, so they are skipped.
            if (string.IsNullOrEmpty(quest.QuestId))
            {
                report.AddError(QuestValidationCode.MissingQuestId, "questId", "noId");
                return;
            }

            // Id and QuestId must match exactly, case included. For example, "syr.intro" against
            // "SYR.intro" is reported as idMismatch.
            if (quest.Id != quest.QuestId)
            {
                report.AddError(QuestValidationCode.IdMismatch, "id", "idMismatch", ("id", quest.Id), ("questId", quest.QuestId));
            }

            if (context.ReservedQuestIds != null && context.ReservedQuestIds.Contains(quest.QuestId))
            {
                report.AddError(QuestValidationCode.ReservedQuestId, "questId", "reservedId", ("id", quest.QuestId));
            }

            // A null prefix list disables this check. An empty list makes Any false, so every id
            // is refused. Matching ignores case, so with the prefix "syr." an id of "SYR.intro"
            // passes.
            if (context.AllowedIdPrefixes != null &&
                !context.AllowedIdPrefixes.Any(prefix => quest.QuestId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                report.AddError(QuestValidationCode.BadIdNamespace, "questId", "badIdNamespace",
                    ("id", quest.QuestId), ("prefixes", string.Join(", ", context.AllowedIdPrefixes)));
            }
        }

        private static void ValidateTopLevelStrings(QuestData quest, QuestValidationReport report)
        {
            // The presence and length checks are independent. A null title gets only noTitle,
            // since CheckLength ignores null, while an 81-character title gets only titleTooLong.
            if (string.IsNullOrWhiteSpace(quest.Title))
            {
                report.AddError(QuestValidationCode.MissingTitle, "title", "noTitle");
            }
            CheckLength(report, quest.Title, 80, "title", "titleTooLong");

            if (string.IsNullOrWhiteSpace(quest.Description))
            {
                report.AddError(QuestValidationCode.MissingDescription, "description", "noDescription");
            }
            CheckLength(report, quest.Description, 300, "description", "descriptionTooLong");

            // Full details are optional, so only the 6000-character limit applies.
            CheckLength(report, quest.FullDetails, 6000, "fullDetails", "fullDetailsTooLong");
        }

        // ---------------------------------------------------------------------
        // Messages
        // ---------------------------------------------------------------------

        /// <summary>Maps every intro message id in the quest to its owning scene id, reporting duplicates.</summary>
        private static Dictionary<string, string> BuildMessageIdMap(QuestData quest,
            QuestValidationReport report)
        {
            // Ids are compared case-sensitively here, so "Intro" and "intro" are two distinct
            // messages.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var pair in quest.Scenes)
            {
                var scene = pair.Value;
                // Null scenes and messages, and messages without an id, are skipped here. Null
                // scenes are reported by ValidateScene instead.
                if (scene?.IntroMessages == null)
                {
                    continue;
                }

                for (int i = 0; i < scene.IntroMessages.Count; i++)
                {
                    var message = scene.IntroMessages[i];
                    var id = message?.Id;
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    var path = $"scenes.{pair.Key}.introMessages[{i}].id";
                    // TryAdd keeps the first owner for a repeated id, so a later duplicate never
                    // overwrites it. Links to that id resolve to whichever scene came first in the
                    // enumeration of quest.Scenes. A duplicate is not format-checked again.
                    if (!map.TryAdd(id, pair.Key))
                    {
                        report.AddError(QuestValidationCode.DuplicateMessageId, path, "duplicateMessageId", ("id", id));
                        continue;
                    }

                    CheckIdFormat(report, QuestValidationCode.BadIdFormat, path, "message", id);
                }
            }

            return map;
        }

        private static void ValidateCharacters(QuestData quest, Dictionary<string, string> messageIdMap,
            QuestValidationReport report)
        {
            // The limit counts quest-level characters plus every scene's own list together. For
            // example, 12 quest characters plus scenes with 5 and 4 give 21, which exceeds 20.
            int total = (quest.Characters?.Count ?? 0)
                      + quest.Scenes.Values.Sum(scene => scene?.Characters?.Count ?? 0);
            if (total > 20)
            {
                report.AddError(QuestValidationCode.LimitExceeded, "characters", "tooManyCharacters", ("count", total), ("max", 20));
            }

            // Only the quest-level list is validated here, with no outer id set. Each scene's list
            // is validated later from ValidateScene, against the ids collected from this list.
            ValidateCharacterList(quest.Characters, "characters", null, messageIdMap, report);
        }

        /// <summary>
        /// Validates a character list and returns the ids it declares.
        /// <paramref name="questWideIds"/> is non null only for scene lists, so a scene cannot
        /// redeclare an id the quest level list already uses.
        /// </summary>
        private static HashSet<string> ValidateCharacterList(List<QuestCharacter> characters, string basePath,
            HashSet<string> questWideIds, Dictionary<string, string> messageIdMap, QuestValidationReport report)
        {
            // Returned to ValidateScene, where it is merged with the quest-level ids to decide
            // which speakers and visible characters are known.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (characters == null)
            {
                return ids;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                var character = characters[i];
                var path = $"{basePath}[{i}]";
                if (character == null)
                {
                    continue;
                }

                // An id enters the set only after it passes the format check, so a malformed id is
                // reported once and never counted as a duplicate. An id that repeats within the
                // list, or that clashes with a quest-level id, is reported as duplicateId.
                if (CheckIdFormat(report, QuestValidationCode.BadIdFormat, path + ".id", "character", character.Id))
                {
                    if (!ids.Add(character.Id) || (questWideIds != null && questWideIds.Contains(character.Id)))
                    {
                        AddDuplicateId(report, path + ".id", "character", character.Id);
                    }
                }

                CheckLength(report, character.DisplayName, 40, path + ".displayName", "characterNameTooLong");
                CheckLength(report, character.Info, 1500, path + ".info", "characterInfoTooLong");

                // An unknown party trigger is a warning, not an error. The lookup uses the
                // quest-wide map, so a message from any scene counts.
                if (!string.IsNullOrEmpty(character.AddToPartyOnMessageId) &&
                    !messageIdMap.ContainsKey(character.AddToPartyOnMessageId))
                {
                    report.AddWarning(QuestValidationCode.UnknownPartyMessage, path + ".addToPartyOnMessageId", "unknownPartyMessage", ("id", character.AddToPartyOnMessageId));
                }

                ValidateVoiceSettings(character.VoiceSettings, path + ".voiceSettings", report);
            }

            return ids;
        }

        private static void ValidateVoiceSettings(InworldVoiceSettings settings, string path,
            QuestValidationReport report)
        {
            if (settings == null)
            {
                return;
            }

            // The pattern matches only when the nullable value is set, so an unset rate is never
            // flagged. The bounds are inclusive: 0.5 and 1.5 pass, while 0.4 warns.
            if (settings.SpeakingRate is float rate && (rate < 0.5f || rate > 1.5f))
            {
                report.AddWarning(QuestValidationCode.BadVoiceSettings, path + ".SpeakingRate", "speakingRateOutOfRange", ("value", rate), ("min", 0.5f), ("max", 1.5f));
            }

            // Zero is excluded but 2 is allowed. For example, a temperature of 0 warns and 2.0
            // passes.
            if (settings.Temperature is float temperature && (temperature <= 0f || temperature > 2f))
            {
                report.AddWarning(QuestValidationCode.BadVoiceSettings, path + ".Temperature", "voiceTemperatureOutOfRange", ("value", temperature), ("min", 0f), ("max", 2f));
            }
        }

        // ---------------------------------------------------------------------
        // Scenes
        // ---------------------------------------------------------------------

        private static void ValidateScene(QuestData quest, string sceneKey, QuestScene scene,
            Dictionary<string, string> messageIdMap, QuestValidationContext context, QuestValidationReport report)
        {
            var path = "scenes." + sceneKey;

            // The dictionary key and the scene's own Id must match exactly. A null scene is
            // reported here as well, with found set to null.
            if (scene == null || !string.Equals(scene.Id, sceneKey, StringComparison.Ordinal))
            {
                report.AddError(QuestValidationCode.SceneKeyMismatch, path, "sceneKeyMismatch",
                    ("sceneId", sceneKey), ("found", scene?.Id));
            }

            // The key's format is checked even when the scene is null, because the key alone is
            // still usable in a path.
            CheckIdFormat(report, QuestValidationCode.BadIdFormat, path, "scene", sceneKey);

            if (scene == null)
            {
                return;
            }

            CheckLength(report, scene.DisplayName, 60, path + ".displayName", "sceneNameTooLong");
            CheckLength(report, scene.Description, 1500, path + ".description", "sceneDescriptionTooLong");

            // A blank environment id is refused before the context is asked, so the lookup only
            // ever sees a non-blank id.
            if (string.IsNullOrWhiteSpace(scene.EnvironmentId) ||
                !context.EnvironmentExists(scene.EnvironmentId))
            {
                report.AddError(QuestValidationCode.BadEnvironmentId, path + ".environmentId", "badEnvironment", ("id", scene.EnvironmentId));
            }

            // The quest-level ids are collected again for each scene. Only ids from the quest list
            // and this scene's own list count as known, so a character declared in another scene
            // triggers unknownSpeaker or unknownCharacter warnings here.
            var questCharacterIds = CollectCharacterIds(quest.Characters);
            var localCharacterIds = ValidateCharacterList(scene.Characters, path + ".characters",
                questCharacterIds, messageIdMap, report);
            var knownCharacterIds = new HashSet<string>(questCharacterIds, StringComparer.Ordinal);
            knownCharacterIds.UnionWith(localCharacterIds);

            ValidateMessages(quest, sceneKey, scene, messageIdMap, knownCharacterIds, context, report);
            ValidateObjects(sceneKey, scene, report);
            ValidateConnections(quest, sceneKey, scene, report);
        }

        /// <summary>
        /// Collects every non-empty quest-level id without any format check, so a malformed id
        /// still counts as an existing character for clash and speaker lookups.
        /// </summary>
        private static HashSet<string> CollectCharacterIds(List<QuestCharacter> characters)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (characters == null)
            {
                return ids;
            }
            foreach (var character in characters)
            {
                if (!string.IsNullOrEmpty(character?.Id))
                {
                    ids.Add(character.Id);
                }
            }
            return ids;
        }

        private static void ValidateMessages(QuestData quest, string sceneKey, QuestScene scene,
            Dictionary<string, string> messageIdMap, HashSet<string> knownCharacterIds,
            QuestValidationContext context, QuestValidationReport report)
        {
            var scenePath = "scenes." + sceneKey;

            // A scene with no intro list returns here and skips cycle detection, since there is no
            // chain to walk.
            if (scene.IntroMessages == null)
            {
                return;
            }

            // Going over 40 messages is reported, but each message is still checked.
            if (scene.IntroMessages.Count > 40)
            {
                report.AddError(QuestValidationCode.LimitExceeded, scenePath + ".introMessages", "tooManyMessages", ("count", scene.IntroMessages.Count), ("max", 40));
            }

            for (int i = 0; i < scene.IntroMessages.Count; i++)
            {
                var message = scene.IntroMessages[i];
                var messagePath = $"{scenePath}.introMessages[{i}]";
                if (message == null)
                {
                    continue;
                }

                ValidateDialogueLines(message, messagePath, knownCharacterIds, report);

                if (!string.IsNullOrEmpty(message.NextMessageId))
                {
                    // A target that no scene declares is an error. A target declared in another
                    // scene is only a warning. The scene comparison uses the owner recorded in the
                    // map, which is the first declaring scene when an id repeats.
                    if (!messageIdMap.TryGetValue(message.NextMessageId, out string targetScene))
                    {
                        report.AddError(QuestValidationCode.BrokenMessageChain, messagePath + ".nextMessageId", "brokenMessageChain", ("id", message.NextMessageId));
                    }
                    else if (!string.Equals(targetScene, sceneKey, StringComparison.Ordinal))
                    {
                        report.AddWarning(QuestValidationCode.CrossSceneMessageJump, messagePath + ".nextMessageId", "crossSceneMessageJump", ("id", message.NextMessageId), ("scene", targetScene));
                    }
                }

                if (message.VisibleCharacters != null)
                {
                    for (int j = 0; j < message.VisibleCharacters.Count; j++)
                    {
                        var characterId = message.VisibleCharacters[j];
                        if (!string.IsNullOrEmpty(characterId) && !knownCharacterIds.Contains(characterId))
                        {
                            report.AddWarning(QuestValidationCode.UnknownVisibleCharacter, $"{messagePath}.visibleCharacters[{j}]", "unknownCharacter", ("id", characterId));
                        }
                    }
                }

                // Any non-empty room id produces the roomIdIgnored warning, whatever its value.
                if (!string.IsNullOrEmpty(message.RoomId))
                {
                    report.AddWarning(QuestValidationCode.RoomIdIgnored, messagePath + ".roomId", "roomIdIgnored");
                }

                ValidateDrawingOptions(message, messagePath, context, report);
            }

            // Runs after every message is checked, so broken links are already reported as errors
            // before the chain is walked.
            DetectMessageChainCycle(quest, sceneKey, scene, report);
        }

        private static void ValidateDialogueLines(NarrativeMessage message, string messagePath,
            HashSet<string> knownCharacterIds, QuestValidationReport report)
        {
            if (message.DialogueLines == null)
            {
                return;
            }

            // More than 12 lines is an error, but each line is still checked for length and
            // speaker.
            if (message.DialogueLines.Count > 12)
            {
                report.AddError(QuestValidationCode.LimitExceeded, messagePath + ".dialogueLines", "tooManyDialogueLines", ("count", message.DialogueLines.Count), ("max", 12));
            }

            for (int i = 0; i < message.DialogueLines.Count; i++)
            {
                var line = message.DialogueLines[i];
                if (line == null)
                {
                    continue;
                }
                CheckLength(report, line.text, 500, $"{messagePath}.dialogueLines[{i}].text", "dialogueLineTooLong");

                // An empty speaker is accepted. Only a named speaker outside the quest and scene
                // character sets warns.
                if (!string.IsNullOrEmpty(line.speaker) && !knownCharacterIds.Contains(line.speaker))
                {
                    report.AddWarning(QuestValidationCode.UnknownSpeaker, $"{messagePath}.dialogueLines[{i}].speaker", "unknownSpeaker", ("id", line.speaker));
                }
            }
        }

        private static void ValidateDrawingOptions(NarrativeMessage message, string messagePath,
            QuestValidationContext context, QuestValidationReport report)
        {
            // An empty option list counts the same as none, so playersDraw with zero options is an
            // error.
            bool hasOptions = message.DrawingOptions != null && message.DrawingOptions.Count > 0;

            if (message.PlayersDraw && !hasOptions)
            {
                report.AddError(QuestValidationCode.BadDrawingOption, messagePath + ".playersDraw", "playersDrawWithoutOptions");
            }

            if (!hasOptions)
            {
                return;
            }

            if (message.DrawingOptions.Count > 10)
            {
                report.AddError(QuestValidationCode.LimitExceeded, messagePath + ".drawingOptions", "tooManyDrawingOptions", ("count", message.DrawingOptions.Count), ("max", 10));
            }

            for (int i = 0; i < message.DrawingOptions.Count; i++)
            {
                var option = message.DrawingOptions[i];
                var optionPath = $"{messagePath}.drawingOptions[{i}]";
                if (option == null)
                {
                    continue;
                }

                // Option ids are reported under BadDrawingOption rather than BadIdFormat, so their
                // format problems are grouped with the other drawing option errors.
                CheckIdFormat(report, QuestValidationCode.BadDrawingOption, optionPath + ".id", "drawing", option.Id);

                if (string.IsNullOrWhiteSpace(option.Prompt))
                {
                    report.AddError(QuestValidationCode.BadDrawingOption, optionPath + ".prompt", "drawingOptionNoPrompt");
                }
                CheckLength(report, option.Prompt, 200, optionPath + ".prompt", "drawingPromptTooLong");

                // Enemy options must name at least one combatant, and the context must know each
                // one. Every other type gets the namedDrawingSlotHint warning instead, regardless
                // of its id.
                if (option.Type == DrawingOptionType.Enemy)
                {
                    if (option.CombatantIds == null || option.CombatantIds.Count == 0)
                    {
                        report.AddError(QuestValidationCode.BadDrawingOption, optionPath + ".combatantIds", "enemyDrawingNoCombatants");
                    }
                    else
                    {
                        for (int j = 0; j < option.CombatantIds.Count; j++)
                        {
                            var combatantId = option.CombatantIds[j];
                            // An empty combatant id is refused without asking the context, and it
                            // is reported with its empty value.
                            if (string.IsNullOrEmpty(combatantId) || !context.CombatantExists(combatantId))
                            {
                                report.AddError(QuestValidationCode.BadCombatantId, $"{optionPath}.combatantIds[{j}]", "badCombatant", ("id", combatantId));
                            }
                        }
                    }
                }
                else
                {
                    report.AddWarning(QuestValidationCode.NamedDrawingSlotHint, optionPath + ".id", "namedDrawingSlotHint", ("id", option.Id));
                }
            }
        }

        private static void DetectMessageChainCycle(QuestData quest, string sceneKey, QuestScene scene,
            QuestValidationReport report)
        {
            // Messages are tracked by object, not by id. The walk starts at the scene's first
            // intro message and follows nextMessageId through quest.FindIntroMessageById, which
            // can lead into other scenes. Seeing the same message object twice means the chain
            // loops, so one cycle error is added and the walk stops. For example, A to B to A
            // fails when A is visited a second time.
            var visited = new HashSet<NarrativeMessage>();
            var current = scene.GetFirstIntroMessage();
            while (current != null)
            {
                if (!visited.Add(current))
                {
                    report.AddError(QuestValidationCode.MessageChainCycle,
                        "scenes." + sceneKey + ".introMessages",
                        "messageChainCycle", ("scene", sceneKey));
                    return;
                }

                // An empty nextMessageId ends the chain normally.
                current = string.IsNullOrEmpty(current.NextMessageId)
                    ? null
                    : quest.FindIntroMessageById(current.NextMessageId);
            }
        }

        // ---------------------------------------------------------------------
        // Objects and searchable items
        // ---------------------------------------------------------------------

        private static void ValidateObjects(string sceneKey, QuestScene scene, QuestValidationReport report)
        {
            var scenePath = "scenes." + sceneKey;
            if (scene.Objects == null)
            {
                return;
            }

            // Going over 30 objects is reported, but each object is still checked.
            if (scene.Objects.Count > 30)
            {
                report.AddError(QuestValidationCode.LimitExceeded, scenePath + ".objects", "tooManyObjects", ("count", scene.Objects.Count), ("max", 30));
            }

            var seenObjectIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < scene.Objects.Count; i++)
            {
                var obj = scene.Objects[i];
                var objectPath = $"{scenePath}.objects[{i}]";
                if (obj == null)
                {
                    continue;
                }

                // Object ids need to be unique only within this scene. The same object id in two
                // scenes is allowed.
                if (CheckIdFormat(report, QuestValidationCode.BadIdFormat, objectPath + ".id", "object", obj.Id) &&
                    !seenObjectIds.Add(obj.Id))
                {
                    AddDuplicateId(report, objectPath + ".id", "object", obj.Id);
                }

                CheckLength(report, obj.DisplayName, 60, objectPath + ".displayName", "objectNameTooLong");
                CheckLength(report, obj.Description, 500, objectPath + ".description", "objectDescriptionTooLong");

                WarnOnOddInitialState(obj, objectPath, report);
                ValidateSkillChecks(obj, objectPath, report);
                ValidateSearchableItems(obj, objectPath, report);
            }
        }

        private static void WarnOnOddInitialState(EnvironmentObject obj, string objectPath,
            QuestValidationReport report)
        {
            // Only two object types are checked. A BusyDesk flags Unsearched or Searched. A
            // Searchable flags any state other than Unsearched, Searched or Hidden. Every other
            // type is never flagged, and a flag is only a warning.
            bool suspicious = obj.Type switch
            {
                EnvironmentObjectType.BusyDesk => obj.InitialState == EnvironmentObjectState.Unsearched
                                               || obj.InitialState == EnvironmentObjectState.Searched,
                EnvironmentObjectType.Searchable => obj.InitialState != EnvironmentObjectState.Unsearched
                                                 && obj.InitialState != EnvironmentObjectState.Searched
                                                 && obj.InitialState != EnvironmentObjectState.Hidden,
                _ => false,
            };
            if (suspicious)
            {
                report.AddWarning(QuestValidationCode.SuspiciousInitialState, objectPath + ".initialState", "suspiciousInitialState", ("state", obj.InitialState), ("type", obj.Type));
            }
        }

        private static void ValidateSkillChecks(EnvironmentObject obj, string objectPath,
            QuestValidationReport report)
        {
            if (obj.SkillChecks == null)
            {
                return;
            }

            // Going over 8 skill checks is reported, and each check is still validated. Skill
            // check ids must be unique only within one object.
            if (obj.SkillChecks.Count > 8)
            {
                report.AddError(QuestValidationCode.LimitExceeded, objectPath + ".skillChecks", "tooManySkillChecks", ("count", obj.SkillChecks.Count), ("max", 8));
            }

            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < obj.SkillChecks.Count; i++)
            {
                var check = obj.SkillChecks[i];
                var path = $"{objectPath}.skillChecks[{i}]";
                if (check == null)
                {
                    continue;
                }

                if (CheckIdFormat(report, QuestValidationCode.BadIdFormat, path + ".id", "skillCheck", check.Id) &&
                    !seenIds.Add(check.Id))
                {
                    AddDuplicateId(report, path + ".id", "skillCheck", check.Id);
                }

                if (!IsKnownSkill(check.Skill))
                {
                    report.AddError(QuestValidationCode.BadSkill, path + ".skill", "badSkill", ("skill", check.Skill));
                }

                // Difficulty classes outside 1 to 30 inclusive give a warning only. For example, 0
                // or 35 warn, while 1 and 30 pass.
                if (check.DifficultyClass < 1 || check.DifficultyClass > 30)
                {
                    report.AddWarning(QuestValidationCode.SuspiciousDifficultyClass, path + ".difficultyClass", "suspiciousDifficultyClass", ("dc", check.DifficultyClass), ("min", 1), ("max", 30));
                }

                CheckLength(report, check.Description, 300, path + ".description", "skillCheckDescriptionTooLong");
            }
        }

        private static void ValidateSearchableItems(EnvironmentObject obj, string objectPath,
            QuestValidationReport report)
        {
            if (obj.SearchableItems == null)
            {
                return;
            }

            // Going over 12 items is reported, and each item is still validated. Duplicate item
            // ids are tracked per object.
            if (obj.SearchableItems.Count > 12)
            {
                report.AddError(QuestValidationCode.LimitExceeded, objectPath + ".searchableItems", "tooManyHiddenItems", ("count", obj.SearchableItems.Count), ("max", 12));
            }

            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < obj.SearchableItems.Count; i++)
            {
                var item = obj.SearchableItems[i];
                var path = $"{objectPath}.searchableItems[{i}]";
                if (item == null)
                {
                    continue;
                }

                if (CheckIdFormat(report, QuestValidationCode.BadIdFormat, path + ".itemId", "hiddenItem", item.ItemId) &&
                    !seenIds.Add(item.ItemId))
                {
                    AddDuplicateId(report, path + ".itemId", "hiddenItem", item.ItemId);
                }

                CheckLength(report, item.DisplayName, 300, path + ".displayName", "itemNameTooLong");
                CheckLength(report, item.Description, 300, path + ".description", "itemDescriptionTooLong");
                CheckLength(report, item.Effect, 300, path + ".effect", "itemEffectTooLong");

                // Uses the same inclusive 1 to 30 band as the skill checks, also as a warning
                // only.
                if (item.PerceptionDC < 1 || item.PerceptionDC > 30)
                {
                    report.AddWarning(QuestValidationCode.SuspiciousDifficultyClass, path + ".perceptionDC", "suspiciousPerceptionDc", ("dc", item.PerceptionDC), ("min", 1), ("max", 30));
                }
            }
        }

        // ---------------------------------------------------------------------
        // Connections and reachability
        // ---------------------------------------------------------------------

        private static void ValidateConnections(QuestData quest, string sceneKey, QuestScene scene,
            QuestValidationReport report)
        {
            var scenePath = "scenes." + sceneKey;
            if (scene.Connections == null)
            {
                return;
            }

            // Going over 8 connections is reported, but each connection is still checked.
            if (scene.Connections.Count > 8)
            {
                report.AddError(QuestValidationCode.LimitExceeded, scenePath + ".connections", "tooManyConnections", ("count", scene.Connections.Count), ("max", 8));
            }

            for (int i = 0; i < scene.Connections.Count; i++)
            {
                var connection = scene.Connections[i];
                var path = $"{scenePath}.connections[{i}]";
                if (connection == null)
                {
                    continue;
                }

                // A target must be a key of quest.Scenes. A missing or unknown target is an error
                // here, while ValidateReachability skips such targets.
                if (string.IsNullOrEmpty(connection.TargetSceneId) ||
                    !quest.Scenes.ContainsKey(connection.TargetSceneId))
                {
                    report.AddError(QuestValidationCode.BadConnectionTarget, path + ".targetSceneId", "badConnectionTarget", ("id", connection.TargetSceneId));
                }

                CheckLength(report, connection.SpatialHint, 200, path + ".spatialHint", "spatialHintTooLong");
            }
        }

        private static void ValidateReachability(QuestData quest, QuestValidationReport report)
        {
            // A bad first scene was already reported in Validate, so there is no start point and
            // no reachability errors are added.
            if (string.IsNullOrEmpty(quest.FirstSceneId) || !quest.Scenes.ContainsKey(quest.FirstSceneId))
            {
                return;
            }

            // Breadth-first walk from the first scene. Add returns true only for a new id, so each
            // target is enqueued at most once and loops between scenes end. The set ignores case,
            // so a connection to "Cave" marks a scene keyed "cave" as reached.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<string>();
            pending.Enqueue(quest.FirstSceneId);
            visited.Add(quest.FirstSceneId);

            while (pending.Count > 0)
            {
                // An enqueued id may name no scene, since unknown targets are enqueued too. A null
                // result or a scene without connections is simply skipped.
                var scene = quest.GetScene(pending.Dequeue());
                if (scene?.Connections == null)
                {
                    continue;
                }
                foreach (var connection in scene.Connections)
                {
                    if (!string.IsNullOrEmpty(connection?.TargetSceneId) && visited.Add(connection.TargetSceneId))
                    {
                        pending.Enqueue(connection.TargetSceneId);
                    }
                }
            }

            // Each scene key that the walk did not reach gets its own unreachableScene error.
            foreach (var sceneId in quest.Scenes.Keys)
            {
                if (!visited.Contains(sceneId))
                {
                    report.AddError(QuestValidationCode.UnreachableScene, "scenes." + sceneId, "unreachableScene", ("id", sceneId));
                }
            }
        }

        private static void ValidateSerializedSize(QuestData quest, QuestValidationReport report)
        {
            try
            {
                // The limit is tested against the Length of the serialized result, 524288. Any
                // exception raised by serialization is turned into the notSerializable error below
                // instead.
                var json = QuestJson.SerializeQuest(quest);
                if (json.Length > 524288L)
                {
                    report.AddError(QuestValidationCode.QuestTooLarge, "quest", "tooLarge", ("count", json.Length), ("max", 524288L));
                }
            }
            catch (Exception ex)
            {
                // Serialisation failures surface as a validation error rather than throwing into the caller.
                report.AddError(QuestValidationCode.QuestTooLarge, "quest", "notSerializable", ("detail", ex.Message));
            }
        }

        // ---------------------------------------------------------------------
        // Shared checks
        // ---------------------------------------------------------------------

        private static bool IsKnownSkill(string skill)
        {
            // A leading digit is refused because Enum.TryParse also accepts numeric strings,
            // including values that name no member. For example, "3" would otherwise parse. Names
            // match without regard to case, so "stealth" and "Stealth" are both accepted when
            // Stealth is a member of Skill.
            return !string.IsNullOrWhiteSpace(skill)
                && !char.IsDigit(skill[0])
                && Enum.TryParse<Skill>(skill, ignoreCase: true, out _);
        }

        private static void CheckLength(QuestValidationReport report, string value, int max, string path,
            string messageKey)
        {
            // A null value passes, so required fields need their own presence check. The length
            // counts UTF-16 code units, and the limit is inclusive: exactly max characters passes.
            if (value != null && value.Length > max)
            {
                report.AddError(QuestValidationCode.StringTooLong, path, messageKey, ("count", value.Length), ("max", max));
            }
        }

        /// <summary>
        /// Checks an id against the shared pattern. An empty or malformed id is reported under
        /// the given code and returns false.
        /// </summary>
        private static bool CheckIdFormat(QuestValidationReport report, QuestValidationCode code,
            string path, string kind, string id)
        {
            // Callers use the false result to keep a missing or malformed id out of their
            // duplicate sets, so each bad id is reported once, here.
            if (string.IsNullOrEmpty(id))
            {
                report.AddError(code, path, "missingId", ("kind", kind));
                return false;
            }
            if (!IdPattern.IsMatch(id))
            {
                report.AddError(code, path, "badId", ("kind", kind), ("id", id), ("max", 64));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Duplicates are reported under one shared code. The kind value tells which collection the
        /// repeated id came from.
        /// </summary>
        private static void AddDuplicateId(QuestValidationReport report, string path, string kind, string id)
        {
            report.AddError(QuestValidationCode.DuplicateId, path, "duplicateId", ("kind", kind), ("id", id));
        }
    }
}
