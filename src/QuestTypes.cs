using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Syretec;

/// <summary>
/// Serialized quest definition; scenes link by id through Scenes and each scene's Connections,
/// starting at FirstSceneId.
/// </summary>
[Serializable]
public class QuestData {
    public string Id;
    public string QuestId;
    public string Title; // Display title for quest selection
    public string Description; // Quest Description
    public string FullDetails; // This is the instruction or the quest detail or what you will ever call it.
    public List<QuestCharacter> Characters; // Characters available only within this quest
    public bool Enabled = true;
    public List<CombatEnvironment> CombatEnvironments;

    public string FirstSceneId;
    public SceneTransitionDirection? FirstSceneEnterDirection;
    public Dictionary<string, QuestScene> Scenes;

    /// <summary>
    /// The parameterless constructor exists for deserialization and still seeds the default combat
    /// environment, so CombatEnvironments is never null after construction.
    /// </summary>
    public QuestData() {
        CombatEnvironments = new List<CombatEnvironment> { CombatEnvironment.Default };
    }

    public QuestData(string id, string questId, string title,string description, string fullDetails, List<QuestCharacter> characters = null, List<CombatEnvironment> combatEnvironments = null, string firstSceneId = null, Dictionary<string, QuestScene> scenes = null) {
        Id = id;
        QuestId = questId;
        Title = title;
        Description = description;
        FullDetails = fullDetails;
        Characters = characters;
        CombatEnvironments = combatEnvironments ?? new List<CombatEnvironment> { CombatEnvironment.Default };
        FirstSceneId = firstSceneId;
        Scenes = scenes;
    }

    /// <summary>
    /// A quest counts as scene-based only with a non-empty scene map and a start id; a missing
    /// FirstSceneId key in the map still passes this check.
    /// </summary>
    public bool HasScenes => Scenes != null && Scenes.Count > 0 && !string.IsNullOrEmpty(FirstSceneId);

    public QuestScene GetFirstScene() {
        if (!HasScenes) return null;
        // TryGetValue leaves scene null when FirstSceneId names no entry, so callers must
        // null-check even when HasScenes is true.
        Scenes.TryGetValue(FirstSceneId, out var scene);
        return scene;
    }

    public QuestScene GetScene(string sceneId) {
        if (Scenes == null || string.IsNullOrEmpty(sceneId)) return null;
        Scenes.TryGetValue(sceneId, out var scene);
        return scene;
    }

    /// <summary>
    /// Searches every scene in dictionary order and returns the first hit, so message ids must be
    /// unique across the whole quest, not just within a scene.
    /// </summary>
    public NarrativeMessage FindIntroMessageById(string messageId) {
        if (string.IsNullOrEmpty(messageId) || Scenes == null) return null;
        foreach (var scene in Scenes.Values) {
            var m = scene.GetIntroMessageById(messageId);
            if (m != null) return m;
        }
        return null;
    }


    /// <summary>
    /// Unlike the scene-level version, this follows NextMessageId into any scene, which lets an
    /// intro chain cross scene boundaries.
    /// </summary>
    public NarrativeMessage GetNextIntroMessage(AIChatMessage currentMessage) {
        if (currentMessage == null || !currentMessage.HasNextMessage) return null;
        return FindIntroMessageById(currentMessage.NextMessageId);
    }
}

/// <summary>
/// One location in a quest; every list may be null when the scene was built without it, and the
/// helpers below treat null as empty.
/// </summary>
[Serializable]
public class QuestScene {
    public string Id;
    public string DisplayName;
    public string Description;
    public string EnvironmentId;
    public List<CombatEnvironment> CombatEnvironments;
    public List<NarrativeMessage> IntroMessages;
    public List<QuestCharacter> Characters;
    public List<EnvironmentObject> Objects;

    public bool SetEnvironmentDrawings;

    public Dictionary<string, string> Signs;

    public List<SceneConnection> Connections;

    public QuestScene() { }

    public QuestScene(string id, string displayName, string description, string environmentId = null, List<CombatEnvironment> combatEnvironments = null, List<NarrativeMessage> introMessages = null, List<QuestCharacter> characters = null, List<EnvironmentObject> objects = null, List<SceneConnection> connections = null, bool setEnvironmentDrawings = false) {
        Id = id;
        DisplayName = displayName;
        Description = description;
        EnvironmentId = environmentId;
        CombatEnvironments = combatEnvironments;
        IntroMessages = introMessages;
        Characters = characters;
        Objects = objects;
        Connections = connections;
        SetEnvironmentDrawings = setEnvironmentDrawings;
    }

    public bool HasIntroMessages => IntroMessages != null && IntroMessages.Count > 0;
    public NarrativeMessage GetFirstIntroMessage() => HasIntroMessages ? IntroMessages[0] : null;

    public NarrativeMessage GetIntroMessageById(string messageId) {
        if (string.IsNullOrEmpty(messageId) || IntroMessages == null) return null;
        return IntroMessages.FirstOrDefault(m => m.Id == messageId);
    }

    public NarrativeMessage GetNextIntroMessage(AIChatMessage currentMessage) {
        if (currentMessage == null || !currentMessage.HasNextMessage) return null;
        return GetIntroMessageById(currentMessage.NextMessageId);
    }

    /// <summary>
    /// Returns an empty string rather than null when there are no intro messages.
    /// </summary>
    public string GetFirstNarrative() => HasIntroMessages ? IntroMessages[0].narrative : string.Empty;

    /// <summary>
    /// Scans backward so the latest message that accepts responses wins; with none, falls back to
    /// the first narrative, and a null list yields an empty string.
    /// </summary>
    public string GetLastNarrativeWithResponses() {
        if (IntroMessages == null) return string.Empty;
        for (int i = IntroMessages.Count - 1; i >= 0; i--)
            if (IntroMessages[i].AllowResponses) return IntroMessages[i].narrative;
        return GetFirstNarrative();
    }

    /// <summary>
    /// Returns the visible characters of the last intro message that declares them.
    /// </summary>
    public List<string> GetIntroVisibleCharacters() {
        if (IntroMessages == null) return null;
        // A message with an empty list still counts as declaring its characters and stops the
        // search; only null is skipped.
        for (var i = IntroMessages.Count - 1; i >= 0; i--)
            if (IntroMessages[i].VisibleCharacters != null) return IntroMessages[i].VisibleCharacters;
        return null;
    }

    public SceneConnection GetConnectionTo(string targetSceneId) {
        if (Connections == null || string.IsNullOrEmpty(targetSceneId)) return null;
        // Target ids are matched case-insensitively here, unlike the ordinal lookups in the Scenes
        // dictionary.
        return Connections.FirstOrDefault(connection => string.Equals(connection.TargetSceneId, targetSceneId, StringComparison.OrdinalIgnoreCase));
    }
}

[Serializable]
public class SceneConnection {
    public string TargetSceneId;
    public string SpatialHint;
    public SceneTransitionDirection? ExitDirection;
    public SceneTransitionDirection? EnterDirectionTargetScene;

    public SceneConnection() { }

    public SceneConnection(string targetSceneId, string spatialHint) {
        TargetSceneId = targetSceneId;
        SpatialHint = spatialHint;
    }
}

[Serializable]
public class QuestCharacter {
    public string Id; // Unique identifier used in JSON: "red_slime", "princess", etc.
    public CharacterId CharacterId; // enum, for fast lookups exclusively. Code should use this type where applicable.
    public string DisplayName; // "Red Slime", "Princess", etc.
    public string Info; // LLM knowledge about this character
    /// <summary>
    /// Not serialized, so it is reset on load and only meaningful after
    /// MergeQuestAndSceneCharacters has run.
    /// </summary>
    [NonSerialized]
    public bool IsQuestWide; // True if character appears in all scenes of this quest
    public SceneCharacterType Type;
    public AuthoredCharacterLook AuthoredLook;

    public string AddToPartyOnMessageId;
    public InworldVoiceSettings VoiceSettings;
    /// <summary>Runtime-only: whether the character shows a nameplate.</summary>
    [NonSerialized]
    public bool ShowsNameplate;

    public QuestCharacter() {
    }

    public QuestCharacter(string id, CharacterId characterId, string displayName, string info, SceneCharacterType type = SceneCharacterType.Canvas, string addToPartyOnMessageId = null) {
        Id = id;
        CharacterId = characterId;
        DisplayName = displayName;
        Info = info;
        Type = type;
        AddToPartyOnMessageId = addToPartyOnMessageId;
    }
}

public static class QuestCastBuilder {

    /// <summary>
    /// Quest-wide characters come first, then the scene's characters, then the runtime cast.
    /// Marks each quest and scene character's <c>IsQuestWide</c>; callers that must not
    /// touch the templates should iterate <see cref="EnumerateSceneCast"/>.
    /// </summary>
    public static List<QuestCharacter> MergeQuestAndSceneCharacters(QuestData quest, QuestScene scene, SceneRuntimeState runtimeState = null) {
        // A character object listed both quest-wide and in the scene is added twice, and its flag
        // ends false because the scene pass runs second.
        var characters = new List<QuestCharacter>();

        if (quest?.Characters != null) {
            foreach (var character in quest.Characters) {
                // This writes to the shared template objects, so the flag reflects whichever merge
                // ran last.
                character.IsQuestWide = true;
                characters.Add(character);
            }
        }

        if (scene?.Characters != null) {
            foreach (var character in scene.Characters) {
                character.IsQuestWide = false;
                characters.Add(character);
            }
        }

        if (runtimeState != null)
            characters.AddRange(runtimeState.RuntimeCastIn(scene?.Id));

        return characters;
    }

    /// <summary>
    /// Yields the scene cast in merge order: quest-wide template first, then the scene's
    /// authored cast, then the runtime cast. Authored templates are the source — never mutate them while
    /// enumerating; promote in the consuming loop instead.
    /// </summary>
    public static IEnumerable<QuestCharacter> EnumerateSceneCast(QuestData quest, QuestScene scene, SceneRuntimeState runtimeState = null) {
        // Lazy iterator: nothing is read until enumerated, and changes to the lists before or
        // during enumeration are seen.
        if (quest?.Characters != null)
            foreach (var character in quest.Characters)
                yield return character;

        if (scene?.Characters != null)
            foreach (var character in scene.Characters)
                yield return character;

        if (runtimeState != null)
            foreach (var member in runtimeState.RuntimeCastIn(scene?.Id))
                yield return member;
    }
}

/// <summary>
/// How a character sounds. An assigned voice that is not banned is kept; otherwise the
/// character's rig voice is used, or, without one, a stand-in of the banned voice's
/// gender and age. Speed and pitch ride along either way.
/// </summary>
public static class QuestCastVoice {

    /// <param name="character">The quest character to voice. A new settings object is returned rather than mutating the character's own.</param>
    public static InworldVoiceSettings For(QuestCharacter character) {
        var own = character.VoiceSettings;
        var banned = own?.InworldVoiceId;
        // Only an explicitly assigned, non-banned voice is returned as-is; the same instance is
        // handed back, not a copy.
        if (banned.HasValue && !InworldVoiceBans.IsBanned(banned.Value))
            return own;

        var rig = RigVoice(character.CharacterId);
        var voice = rig?.InworldVoiceId ?? (banned.HasValue ? StandIn(character.Id, banned.Value) : (InworldVoice?)null);
        if (voice == null)
            return own ?? InworldVoiceSettings.Defaults;

        return new InworldVoiceSettings {
            InworldVoiceId = voice,
            PlaybackPitch = own?.PlaybackPitch ?? rig?.PlaybackPitch,
            SpeakingRate = own?.SpeakingRate ?? rig?.SpeakingRate,
            Temperature = own?.Temperature ?? rig?.Temperature
        };
    }

    /// <summary>A voice of the banned voice's gender and age.</summary>
    static InworldVoice StandIn(string id, InworldVoice banned) =>
        InworldVoicePicker.Pick(id, InworldVoiceCatalog.GetGender(banned), InworldVoiceCatalog.GetAge(banned), null);

    /// <summary>For a character that joins mid-scene. Returns null — the caller keeps the
    /// rig's voice — when the rig's voice is free and matches the requested gender (or any
    /// gender is accepted); otherwise a free voice of the given gender and age.</summary>
    public static InworldVoiceSettings ForNewcomer(string id, CharacterId rig, InworldVoiceGender gender,
        InworldVoiceAge age, ICollection<InworldVoice> inUse) {
        var pick = RigVoice(rig)?.InworldVoiceId;
        // Unknown gender accepts the rig voice regardless of its gender, but it must still not be
        // in use.
        if (pick != null && (gender == InworldVoiceGender.Unknown
            || InworldVoiceCatalog.GetGender(pick.Value) == gender)
            && !inUse.Contains(pick.Value))
            return null;
        return new InworldVoiceSettings { InworldVoiceId = InworldVoicePicker.Pick(id, gender, age, inUse) };
    }

    static InworldVoiceSettings RigVoice(CharacterId rig) {
        var voice = rig == CharacterId.Narrator ? InworldVoiceSettings.Defaults : CombatantCatalog.GetVoice(rig);
        return voice?.InworldVoiceId == null ? null : voice;
    }
}

[Serializable]
public class QuestDrawingOption {
    public DrawingOptionType Type;
    public string Id;           // trait id or combatant id
    public string Prompt;       // LLM inspiration text
    public List<string> CombatantIds;

    public QuestDrawingOption() {}

    public QuestDrawingOption(DrawingOptionType type, string id, string prompt) {
        Type = type;
        Id = id;
        Prompt = prompt;
        // An enemy option targets its own id as the single combatant; other types carry no
        // combatant list.
        CombatantIds = type == DrawingOptionType.Enemy ? new List<string> { id } : null;
    }

    public QuestDrawingOption(DrawingOptionType type, string id, string prompt, List<string> combatantIds) {
        Type = type;
        Id = id;
        Prompt = prompt;
        CombatantIds = combatantIds;
    }
}
