using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Syretec;
using UnityEngine;

/// <summary>
/// The live session for one LLM quest run - the deltas layered over the authored
/// quests. Authored quests are never touched; this is where visited scenes, object
/// states, invented scenes and cast, the visible roster, deaths and skill-check
/// outcomes accumulate.
/// </summary>
[Serializable]
public class SceneRuntimeState
{
    /// <summary>
    /// Null until the first InitializeForScene; object-state lookups and writes then fall back to
    /// the empty-string key.
    /// </summary>
    public string                                CurrentSceneId;
    public HashSet<string>                       VisitedSceneIds;
    public Dictionary<string, Dictionary<string, EnvironmentObjectState>> ObjectStates;
    public HashSet<string>                       AttemptedSkillCheckIds;
    public HashSet<string>                       FoundItemIds;
    public HashSet<string>                       DeadCharacterIds;
    /// <summary>
    /// Characters the player has actually met this session.
    /// </summary>
    public HashSet<string>                       MetCharacterIds;
    /// <summary>
    /// Replaced wholesale rather than mutated in place, so a list handed out earlier keeps its old
    /// contents.
    /// </summary>
    public List<string>                          CurrentlyVisibleCharacterIds;

    // Runtime scenes — locations the story travels to mid-quest that no quest
    // authors. Two kinds, told apart by their id prefix: an EVENT
    // ("event:<environment>") takes its visual and sound from the environment it
    // names; a PLACE ("place:<slug of the name>") is minted from a free-text name.
    public const string RuntimeIdPrefix = "event:";
    public const string PlaceIdPrefix   = "place:";
    // The longest slug a place's free-text name collapses into.
    const int    MaxPlaceSlugLength = 48;
    // A place carries no warp of its own, so every one leads back to the scene the
    // party came from.
    const string PlaceWayBack = "back the way the party came";
    /// <summary>
    /// Keyed by the full prefixed id; an id already present is returned as is and never rebuilt.
    /// </summary>
    public Dictionary<string, QuestScene>        RuntimeScenes;
    /// <summary>
    /// Insertion order also numbers same-rig characters in AddToCast, so removing a member could
    /// let a later one reuse an id.
    /// </summary>
    public List<RuntimeCastMember>               RuntimeCast;

    // An arrival id is 1 to 32 letters, digits, underscores or hyphens; anything else
    // is not cast.
    static readonly Regex ArrivalIdPattern = new Regex(@"^[A-Za-z0-9_-]{1,32}\z");

    public SceneRuntimeState()
    {
        VisitedSceneIds              = new HashSet<string>();
        ObjectStates                 = new Dictionary<string, Dictionary<string, EnvironmentObjectState>>();
        AttemptedSkillCheckIds       = new HashSet<string>();
        FoundItemIds                 = new HashSet<string>();
        DeadCharacterIds             = new HashSet<string>();
        MetCharacterIds              = new HashSet<string>();
        CurrentlyVisibleCharacterIds = new List<string>();
        RuntimeScenes                = new Dictionary<string, QuestScene>();
        RuntimeCast                  = new List<RuntimeCastMember>();
    }

    /// <summary>
    /// Throws on a null scene; the roster, current id and pins reset on every entry, but object
    /// states are seeded only on the first visit.
    /// </summary>
    public void InitializeForScene(QuestScene scene)
    {
        CurrentSceneId = scene.Id;
        VisitedSceneIds.Add(scene.Id);

        // Seed the initially-visible roster from the scene's intro characters,
        // leaving out anyone already dead.
        CurrentlyVisibleCharacterIds = scene.GetIntroVisibleCharacters()?
            .Where(id => !IsCharacterDead(id)).ToList()
            ?? new List<string>();

        // Entering a scene clears every runtime cast member's pin.
        foreach (RuntimeCastMember member in RuntimeCast) member.Pinned = false;

        // A revisit keeps the object states the player left behind.
        if (ObjectStates.ContainsKey(scene.Id)) return;

        Dictionary<string, EnvironmentObjectState> states = new Dictionary<string, EnvironmentObjectState>();
        foreach (EnvironmentObject obj in scene.Objects ?? Enumerable.Empty<EnvironmentObject>())
        {
            // A repeated object id keeps the last object's initial state.
            if (obj != null && obj.Id != null) states[obj.Id] = obj.InitialState;
        }
        ObjectStates[scene.Id] = states;
    }

    public bool HasVisitedScene(string sceneId)
    {
        return VisitedSceneIds.Contains(sceneId);
    }

    // An event scene with id `event:<environment>` — the environment it takes its
    // visual and sound from. Memoised by id.
    public QuestScene AddRuntimeScene(string environmentId, string displayName, string description, string wayBack)
    {
        // The way back points at the scene current at the first call only, since later calls
        // return the memoised scene.
        return AddScene(RuntimeIdPrefix + environmentId, displayName, description, environmentId, wayBack);
    }

    // A place the storyteller invented mid-quest. Its id is minted from the name, so
    // a second visit to the same place lands on the same scene. Dropped when the
    // name yields no slug.
    public QuestScene AddRuntimePlace(string name, string description, string environmentId)
    {
        // Trims the display name to 80 characters; the id is taken from the untrimmed name, so two
        // names sharing a slug share one scene.
        string id = PlaceId(name);
        return id == null
            ? null
            : AddScene(id, AIPromptConfig.CleanMarkerText(name, 80), description, environmentId, PlaceWayBack);
    }

    // "The Tavern's Lights!" → place:the_tavern_s_lights; "--2ND ROOM--" → place:2nd_room;
    // "" and "  " → null.
    public static string PlaceId(string name)
    {
        if (name == null) return null;

        // Non-letters open at most one underscore, and leading ones are dropped because nothing is
        // appended while the slug is empty.
        System.Text.StringBuilder slug = new System.Text.StringBuilder();
        string lowered = name.ToLowerInvariant();
        for (int i = 0; i < lowered.Length; i++)
        {
            char c = lowered[i];
            if (char.IsLetterOrDigit(c)) slug.Append(c);
            // One underscore per run of any other characters.
            else if (slug.Length > 0 && slug[slug.Length - 1] != '_') slug.Append('_');
        }

        // Cut to 48 first, then trailing underscores trimmed, so a cut landing on an underscore
        // still ends cleanly; the body is at most 48 characters plus the prefix.
        string body = slug.ToString(0, Math.Min(slug.Length, MaxPlaceSlugLength)).TrimEnd('_');
        return body.Length > 0 ? PlaceIdPrefix + body : null;
    }

    QuestScene AddScene(string id, string displayName, string description, string environmentId, string wayBack)
    {
        if (RuntimeScenes.TryGetValue(id, out QuestScene existing)) return existing;

        List<SceneConnection> connections = new List<SceneConnection>();
        // A scene made before any scene is entered has no connections at all.
        if (!string.IsNullOrEmpty(CurrentSceneId))
            connections.Add(new SceneConnection(CurrentSceneId, wayBack));

        QuestScene scene = new QuestScene(
            id, displayName: displayName, description: description, environmentId: environmentId,
            characters: new List<QuestCharacter>(),
            objects:    new List<EnvironmentObject>(),
            connections: connections);
        RuntimeScenes[id] = scene;
        return scene;
    }

    public QuestScene GetRuntimeScene(string sceneId)
    {
        if (string.IsNullOrEmpty(sceneId)) return null;
        RuntimeScenes.TryGetValue(sceneId, out QuestScene scene);
        return scene;
    }

    // A character the story invented mid-run, cast on the given rig and put on stage
    // at once. followsParty makes them quest-wide, so they go wherever the party goes;
    // otherwise they stay in the scene where they were cast.
    public QuestCharacter AddToCast(CharacterId rig, string displayName, string info, bool followsParty)
    {
        // Ordinal counts every earlier member on this rig, arrivals included; the third on a rig
        // ends in 3.
        int ordinal = RuntimeCast.Count(member => member.Character.CharacterId == rig) + 1;
        QuestCharacter character = new QuestCharacter(
            $"{RuntimeIdPrefix}{rig}{ordinal}", characterId: rig,
            displayName: displayName, info: info, type: SceneCharacterType.Canvas)
        { IsQuestWide = followsParty };

        RuntimeCast.Add(new RuntimeCastMember(character, CurrentSceneId, followsParty, pinned: true));
        // Added even past four portraits or when already listed; the four-portrait limit is
        // applied only by StageArrivals and WithPinnedCast.
        CurrentlyVisibleCharacterIds = new List<string>(CurrentlyVisibleCharacterIds) { character.Id };
        return character;
    }

    // A newcomer the teller spells with their own id, homed to the given scene.
    // Returns null for a malformed id or one already cast.
    public QuestCharacter AddArrival(string id, CharacterId rig, AuthoredCharacterLook look,
        string displayName, string info, InworldVoiceSettings voice, string sceneId)
    {
        // The id is the character's identity for the whole run - one arrival isn't
        // an arrival twice.
        string arrivalId = ArrivalId(id);
        // The duplicate check ignores case, so "Bob" blocks a later "bob".
        if (arrivalId == null || RuntimeCast.Any(member => string.Equals(member.Character.Id, arrivalId, StringComparison.OrdinalIgnoreCase)))
            return null;

        QuestCharacter character = new QuestCharacter(
            arrivalId, characterId: rig,
            displayName: displayName, info: info, type: SceneCharacterType.Canvas)
        { AuthoredLook = look, VoiceSettings = voice, ShowsNameplate = true };

        // Not put on the visible roster; StageArrivals must be called to show them.
        RuntimeCast.Add(new RuntimeCastMember(character, sceneId, followsParty: false, pinned: false));
        return character;
    }

    // Only well-formed ids are cast; anything else yields null.
    public static string ArrivalId(string id)
    {
        // Returns the id unchanged: no trimming or case folding.
        return id == null || !ArrivalIdPattern.IsMatch(id) ? null : id;
    }

    // Rehomes the named arrivals from one scene to another. Pinned members and those
    // following the party stay where they are.
    public void MoveArrivals(IEnumerable<string> ids, string fromSceneId, string toSceneId)
    {
        // Moving a scene to itself or with any null argument does nothing.
        if (ids == null || fromSceneId == null || toSceneId == null || fromSceneId == toSceneId) return;

        HashSet<string> moving = new HashSet<string>(ids);
        foreach (RuntimeCastMember member in RuntimeCast)
        {
            // Home scene ids are compared by ordinal equality.
            if (!member.Pinned && !member.FollowsParty && member.HomeSceneId == fromSceneId &&
                moving.Contains(member.Character.Id))
            {
                member.HomeSceneId = toSceneId;
            }
        }
    }

    // Adds the given characters to the visible roster, skipping empty ids, the dead
    // and those already shown, and never past four portraits.
    public void StageArrivals(IEnumerable<string> ids)
    {
        if (ids == null) return;
        List<string> staged = new List<string>(CurrentlyVisibleCharacterIds);
        foreach (string id in ids)
        {
            if (string.IsNullOrEmpty(id) ||
                IsCharacterDead(id) ||
                staged.Contains(id))
                continue;
            // Stops at four, so ids later in the sequence are dropped even if valid.
            if (staged.Count >= 4) break;
            staged.Add(id);
        }
        CurrentlyVisibleCharacterIds = staged;
    }

    // The runtime characters present in a scene: everyone following the party,
    // plus those homed in that scene.
    public IEnumerable<QuestCharacter> RuntimeCastIn(string sceneId)
    {
        return RuntimeCast
            .Where(member => member.FollowsParty || string.Equals(member.HomeSceneId, sceneId, StringComparison.Ordinal))
            .Select(member => member.Character);
    }

    public bool IsPinned(string characterId)
    {
        // A dead character is never pinned even if its pin flag is set.
        return !IsCharacterDead(characterId) && RuntimeCast.Any(member => member.Pinned && member.Character.Id == characterId);
    }

    // Every pinned, not-killed runtime character enters the visible set; pinned
    // characters and visible newcomers are kept while MakeRoom trims the set to
    // four portraits.
    public List<string> WithPinnedCast(List<string> visibleCharacterIds, IReadOnlyCollection<string> killedCharacterIds,
        IReadOnlyCollection<string> newcomerIds = null)
    {
        List<string> result = new List<string>(visibleCharacterIds);
        HashSet<string> kept = new HashSet<string>();
        foreach (RuntimeCastMember member in RuntimeCast)
        {
            string id = member.Character.Id;
            // Killed this turn still drops a pin before the dead set is updated.
            if (IsPinned(id) && (killedCharacterIds == null || !killedCharacterIds.Contains(id)))
            {
                kept.Add(id);
                if (!result.Contains(id)) result.Add(id);
            }
        }
        // Only newcomers already in the result are kept; others are not added.
        if (newcomerIds != null) kept.UnionWith(newcomerIds.Where(result.Contains));
        return CastVisibilityPlanner.MakeRoom(result, kept, 4);
    }

    // Object states are keyed by scene; the default scene is the current one.
    public EnvironmentObjectState GetObjectState(string objectId, EnvironmentObjectState fallback = EnvironmentObjectState.Closed, string sceneId = null)
    {
        // A null object id, unknown scene or unknown object all yield the fallback, Closed by
        // default.
        if (objectId == null ||
            !ObjectStates.TryGetValue(sceneId ?? CurrentSceneId ?? string.Empty, out Dictionary<string, EnvironmentObjectState> dict) ||
            !dict.TryGetValue(objectId, out EnvironmentObjectState existing))
            return fallback;
        return existing;
    }

    public void SetObjectState(string objectId, EnvironmentObjectState newState)
    {
        if (objectId == null) return;
        // Always writes to the current scene, unlike GetObjectState, which can read any scene.
        string sceneId = CurrentSceneId ?? string.Empty;
        if (!ObjectStates.TryGetValue(sceneId, out Dictionary<string, EnvironmentObjectState> dict))
        {
            dict = new Dictionary<string, EnvironmentObjectState>();
            ObjectStates[sceneId] = dict;
        }
        dict[objectId] = newState;
    }

    // Everyone the story has actually put in front of the player.
    public void MarkMet(IEnumerable<string> characterIds)
    {
        if (characterIds == null) return;
        foreach (string id in characterIds)
            if (!string.IsNullOrEmpty(id))
                MetCharacterIds.Add(id);
    }

    public bool HasMet(string characterId)
    {
        return characterId != null && MetCharacterIds.Contains(characterId);
    }

    public void MarkSkillCheckAttempted(string skillCheckId)
    {
        // A null id throws from the HashSet.
        AttemptedSkillCheckIds.Add(skillCheckId);
    }

    public bool HasAttemptedSkillCheck(string skillCheckId)
    {
        return AttemptedSkillCheckIds.Contains(skillCheckId);
    }

    public void MarkItemFound(string itemId)
    {
        FoundItemIds.Add(itemId);
    }

    public bool HasFoundItem(string itemId)
    {
        return FoundItemIds.Contains(itemId);
    }

    public void MarkCharacterDead(string characterId)
    {
        // Dead ids stay until ReviveCharacter; InitializeForScene and StageArrivals filter by
        // them.
        DeadCharacterIds.Add(characterId);
    }

    public bool IsCharacterDead(string characterId)
    {
        return DeadCharacterIds.Contains(characterId);
    }

    /// <summary>
    /// Clears the dead flag for a character the story brings back.
    /// </summary>
    public void ReviveCharacter(string characterId)
    {
        DeadCharacterIds.Remove(characterId);
    }

    // Skill checks on this object not yet attempted.
    public List<ObjectSkillCheck> GetAvailableSkillChecks(EnvironmentObject obj)
    {
        // Never null, so callers can enumerate straight away.
        if (obj?.SkillChecks == null) return new List<ObjectSkillCheck>();
        return obj.SkillChecks.Where(sc => !AttemptedSkillCheckIds.Contains(sc.Id)).ToList();
    }

    // Searchable contents of this object that have not yet been found.
    public List<SearchableItem> GetUndiscoveredItems(EnvironmentObject obj)
    {
        if (obj?.SearchableItems == null) return new List<SearchableItem>();
        return obj.SearchableItems.Where(si => !FoundItemIds.Contains(si.ItemId)).ToList();
    }
}
