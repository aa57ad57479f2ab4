using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon.Save;
using UnityEngine;
using Dungeon = Syretec.Dungeon;
using Labyrinth = Syretec.Labyrinth;

/// <summary>
/// Owns dungeon layout, per-room generation, and namespaced runtime state for one DLC pack.
/// Runtime room restoration uses <see cref="DlcGameManager.StartFromSave"/> with
/// <see cref="DlcGameManager.TryRestoreSaveState"/> and <see cref="DlcGameManager.PrepareResumeRoom"/>.
/// </summary>
public abstract class DlcGameManager
{
    // Rooms already generated this run, keyed by section id.
    private readonly Dictionary<string, Labyrinth.HallwayRoomResult> generatedRooms
        = new Dictionary<string, Labyrinth.HallwayRoomResult>();

    // Persisted per-room object states keyed by section id.
    private readonly Dictionary<string, Dictionary<string, RoomObjectState>> savedRoomObjectStates
        = new Dictionary<string, Dictionary<string, RoomObjectState>>();

    /// <summary>Section whose room the grid is currently displaying.</summary>
    public string CurrentSectionId { get; set; }

    /// <summary>Seeded layout for the current run.</summary>
    public Dungeon.DungeonLayout DungeonLayout { get; internal set; }

    /// <summary>Save slot id for the pack's active run.</summary>
    public string ActiveSaveSlotId { get; set; }

    /// <summary>Supplies the shared skill check memory used to drop already-resolved NPCs from generated rooms.</summary>
    public Func<GridSkillCheckMemory> SkillCheckMemoryProvider { get; set; }

    /// <summary>How many rooms this pack's map generates.</summary>
    protected virtual int RoomCount => 8;

    /// <summary>How many NPCs from <see cref="NpcPool"/> are picked for this pack's map.</summary>
    protected virtual int NpcCount => 20;

    /// <summary>Number of keys to scatter across rooms when generating this pack's map.</summary>
    protected virtual int KeyCount => 0;

    /// <summary>
    /// Room pool available to this pack before map generation; rooms are filtered by
    /// their minimum player count.
    /// </summary>
    protected abstract List<Dungeon.DungeonRoomDef> RoomPool { get; }

    /// <summary>Named NPC definitions available to this pack before map generation.</summary>
    protected abstract List<Dungeon.DungeonNpcDef> NpcPool { get; }

    /// <summary>
    /// Ordered IDs of the pack's map piece items handed to the generator; null when the
    /// pack has none.
    /// </summary>
    public virtual IReadOnlyList<string> MapPieceItemIds => null;

    /// <summary>Width of the pack's dungeon grid.</summary>
    protected virtual int GridWidth => 5;

    /// <summary>Height of the pack's dungeon grid.</summary>
    protected virtual int GridHeight => 4;

    /// <summary>Seals required to escape; null uses the DungeonGenerator default.</summary>
    protected virtual int? RequiredSealCountOverride => null;

    /// <summary>Environment ID shown first for this pack; null leaves the level as-is.</summary>
    public virtual string FirstViewEnvironmentId => null;

    /// <summary>Itemized pack kit; null grants nothing.</summary>
    public virtual IReadOnlyList<ItemEntry> StartingKit => null;

    /// <summary>
    /// Whether this pack creates and uses DLC save slots.
    /// </summary>
    protected virtual bool CreatesSaveSlot => LocalExperimentSettings.Get_enableSaveLoad();

    /// <summary>True when active pack runs create a DLC save slot.</summary>
    public bool SavesEnabled => CreatesSaveSlot;

    /// <summary>
    /// Tag for log lines. Derived from the implementing type's name; override only if
    /// a subclass wants a different identifier (e.g. a shared base used by multiple packs).
    /// </summary>
    protected virtual string LogTag => GetType().Name;

    /// <summary>
    /// Read-only snapshot of every per-section persisted room object state captured during this run.
    /// Consumed by save persistence so it can serialize the same data the loaders mutate on subsequent visits.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> SavedRoomObjectStatesSnapshot
    {
        get
        {
            // The outer dictionary is new, but each inner dictionary is the live one, so a caller
            // that casts it back can still change this manager's state.
            var snapshot = new Dictionary<string, IReadOnlyDictionary<string, RoomObjectState>>();
            foreach (var kvp in savedRoomObjectStates)
                snapshot[kvp.Key] = kvp.Value;
            return snapshot;
        }
    }

    /// <summary>
    /// Preloads shared pack assets and builds runtime state.
    /// </summary>
    public void Start(EnvironmentManager2D backgroundManager)
    {
        // The upper bound is exclusive, so the seed falls in 0 to int.MaxValue - 1.
        var seed = UnityEngine.Random.Range(0, int.MaxValue);
        // The first layout assumes one player and uses only rooms with MinPlayers <= 1;
        // FinalizeLayoutForPlayerCount may rebuild it later with the same seed.
        GenerateLayout(seed, EligibleRooms(playerCount: 1));

        // The slot id is created before any save happens, so it exists even if the run never
        // writes a file.
        if (CreatesSaveSlot)
            ActiveSaveSlotId = DlcSaveService.CreateNewSlotId();

        // This has to run after GenerateLayout, because it reads the seed from the layout that was
        // just built.
        GridDecorationSeed.Current = DungeonLayout.Seed;
        PreloadSharedAssets(backgroundManager);

        Debug.Log($"[{LogTag}] Started (seed: {seed}, " +
                  $"{DungeonLayout.Rooms.Count()} rooms, " +
                  $"{DungeonLayout.Hallways.Count()} hallways, " +
                  $"slot: {ActiveSaveSlotId})");
    }

    private void GenerateLayout(int seed, List<Dungeon.DungeonRoomDef> roomPool)
    {
        DungeonLayout = BuildLayout(seed, roomPool);
    }

    /// <summary>Builds this pack's layout via the generic generator; override to swap in a different algorithm.</summary>
    protected virtual Dungeon.DungeonLayout BuildLayout(int seed, List<Dungeon.DungeonRoomDef> roomPool)
    {
        var generator = new Dungeon.DungeonGenerator();
        return generator.Generate(
            seed, roomPool, NpcPool,
            RoomCount, NpcCount, KeyCount,
            GridWidth, GridHeight, MapPieceItemIds, RequiredSealCountOverride);
    }

    private List<Dungeon.DungeonRoomDef> EligibleRooms(int playerCount)
    {
        // Null entries are dropped here, so the generator never sees a null room definition.
        return RoomPool
            .Where(r => r != null && r.MinPlayers <= playerCount)
            .ToList();
    }

    /// <summary>
    /// Regenerates the layout with the correct player-count-gated room pool before any
    /// section rooms are actually generated. A no-op once rooms exist.
    /// </summary>
    public void FinalizeLayoutForPlayerCount(int playerCount)
    {
        if (DungeonLayout == null) return;
        // A resumed run sets CurrentSectionId from its save, and rebuilding here would throw away
        // the saved layout.
        if (CurrentSectionId != null) return; // already committed to a run (e.g. resumed from save)
        // Rooms in the cache were built from the current layout's sections, so a new layout would
        // leave them out of step with it.
        if (generatedRooms.Count > 0)
        {
            Debug.LogWarning($"[{LogTag}] FinalizeLayoutForPlayerCount({playerCount}) called " +
                             "after sections were generated; keeping the existing layout.");
            return;
        }

        var eligible = EligibleRooms(playerCount);
        // If this player count gates no rooms out, the rebuild is skipped, because the same seed
        // and pool would give the same layout.
        if (eligible.Count == EligibleRooms(playerCount: 1).Count) return; // no gated rooms to exclude

        // The original seed is reused, so only the room pool differs from the first layout.
        GenerateLayout(DungeonLayout.Seed, eligible);
        Debug.Log($"[{LogTag}] Finalized layout for {playerCount} players " +
                  $"({DungeonLayout.Rooms.Count()} rooms, " +
                  $"{DungeonLayout.Hallways.Count()} hallways)");
    }

    /// <summary>
    /// Resumes from a loaded save: restores <see cref="DungeonLayout"/>,
    /// <see cref="CurrentSectionId"/>, the slot id and the room object states from
    /// <paramref name="save"/>, then seeds the shared <see cref="GridDecorationSeed"/>
    /// and preloads shared assets. Returns false when the save's layout can't be parsed.
    /// </summary>
    public bool StartFromSave(EnvironmentManager2D backgroundManager, DlcSaveData save)
    {
        // If this fails, the manager's fields stay as they were and nothing gets preloaded.
        if (!TryRestoreSaveState(save))
            return false;

        GridDecorationSeed.Current = DungeonLayout.Seed;
        PreloadSharedAssets(backgroundManager);

        Debug.Log($"[{LogTag}] Resumed from save (seed: {DungeonLayout.Seed}, " +
                  $"section: {CurrentSectionId}, " +
                  $"{savedRoomObjectStates.Count} visited sections, " +
                  $"slot: {ActiveSaveSlotId})");
        return true;
    }

    /// <summary>
    /// Parses <paramref name="save"/>'s layout and copies its section, slot and room object
    /// states into this manager, without touching the scene or playing any sound.
    /// Leaves the manager unchanged when the layout can't be parsed.
    /// </summary>
    internal bool TryRestoreSaveState(DlcSaveData save)
    {
        if (save == null)
            throw new ArgumentNullException(nameof(save));

        // Tolerate malformed JSON so one bad file doesn't break loading.
        Dungeon.DungeonLayout parsedLayout;
        try
        {
            // User room definitions are added to the pack pool so saved layouts that refer to
            // user-made rooms can still be resolved.
            parsedLayout = Dungeon.DungeonLayoutSerializer
                .FromJson(
                    save.dungeonLayoutJson,
                    RoomPool.Concat(Dungeon.UserRoomPool.ResolverDefs()).ToList());
        }
        catch (Newtonsoft.Json.JsonException e)
        {
            Debug.LogError($"[{LogTag}] TryRestoreSaveState: failed to parse layout " +
                             $"(slot '{save.metadata?.slotId}'): {e.Message}");
            return false;
        }

        // A parse that completes without throwing can still return null, so that is treated as a
        // failure too.
        if (parsedLayout == null)
        {
            Debug.LogError($"[{LogTag}] StartFromSave: failed to parse layout " +
                           $"(slot '{save.metadata?.slotId}'); leaving DlcGameManager state unchanged.");
            return false;
        }

        // Nothing is assigned until the parse has succeeded, which keeps a failed restore from
        // leaving the manager half changed.
        DungeonLayout = parsedLayout;
        CurrentSectionId = save.currentSectionId;
        // An older save with no metadata gets a new slot, so later saves don't overwrite a slot
        // with a null id.
        ActiveSaveSlotId = save.metadata?.slotId ?? DlcSaveService.CreateNewSlotId();

        // Rehydrate the per-room object state snapshot so re-entering a previously
        // visited section restores each object to where the player left it.
        savedRoomObjectStates.Clear();
        if (save.savedRoomObjectStates != null)
        {
            // Each inner dictionary is copied, so later changes made during play don't alter the
            // loaded save object.
            foreach (var outer in save.savedRoomObjectStates)
            {
                var inner = new Dictionary<string, RoomObjectState>();
                // A null inner map becomes an empty one, which still marks that section as
                // visited.
                if (outer.Value != null)
                {
                    foreach (var pair in outer.Value)
                        inner[pair.Key] = pair.Value;
                }
                savedRoomObjectStates[outer.Key] = inner;
            }
        }
        return true;
    }

    private void PreloadSharedAssets(EnvironmentManager2D backgroundManager)
    {
        PreloadPackAssets(backgroundManager);

        // Pre-warm SFX handles for every dungeon sound key so the per-event lookups
        // during the run hit the in-memory cache.
        SoundEffectAddressableService.Instance.PreloadKeysAsync(Dungeon.SoundEffectDungeonExtensions.AllKeys);
    }

    /// <summary>Pack-specific environment/music preloads, called once at startup.</summary>
    protected abstract void PreloadPackAssets(EnvironmentManager2D backgroundManager);

    /// <summary>
    /// Gets or generates the hallway room for a section.
    /// </summary>
    public Labyrinth.HallwayRoomResult GetOrGenerateRoom(string sectionId)
    {
        // A section is generated once per run; later visits get the cached result, including any
        // changes made to it.
        if (generatedRooms.TryGetValue(sectionId, out var cached))
        {
            return cached;
        }

        var section = DungeonLayout.GetSection(sectionId);
        if (section == null)
        {
            Debug.LogError($"[{LogTag}] Section '{sectionId}' not found in layout");
            return null;
        }

        if (section.Type == Dungeon.SectionType.HiddenPassage)
        {
            var passageResult = Labyrinth.HiddenPassageRoomGenerator.Generate(section);
            // The passage result may be null, so its room data is read with a null check.
            RemoveDespawnedNpcs(passageResult?.RoomData);
            generatedRooms[sectionId] = passageResult;
            Debug.Log($"[{LogTag}] Generated hidden passage room for '{sectionId}' " +
                      $"({section.ExitCount} exits" +
                      (section.HasTreasureChamber ? ", treasure chamber" : "") + ")");
            return passageResult;
        }

        // Only the start section gets the starting-room flag, which the log below reports as the
        // room holding the hidden key.
        var isStartingRoom = sectionId == DungeonLayout.StartSectionId;

        var result = Labyrinth.HallwayRoomGenerator.Generate(
            section, NpcPool, isStartingRoom, DungeonLayout);

        // Hallway-based rooms and the final room get their behavior and narration stamped,
        // then their behavior, layout and dressing applied.
        if (section.IsHallwayBasedRoom || section.Type == Dungeon.SectionType.FinalRoom)
        {
            var isFinal = section.Type == Dungeon.SectionType.FinalRoom;
            const string FinalRoomBehaviorId = "labyrinth_final_room";
            // This relies on non-final hallway-based rooms having a RoomDef; without one this line
            // would throw.
            result.RoomData.behaviorId = isFinal ? FinalRoomBehaviorId : section.RoomDef.RoomId;
            result.RoomData.narrationKey = isFinal
                ? "rooms.labyrinth.finalRoom"
                : section.RoomDef.DisplayName;
            // Behavior is configured before layout and dressing are applied, so those two steps
            // work on the objects the behavior set up.
            RoomBehaviorFactory.Create(result.RoomData)?.ConfigureRoom(result.RoomData);
            Labyrinth.LabyrinthRoomLayout.Apply(result.RoomData);
            Labyrinth.LabyrinthRoomDressing.Apply(result.RoomData);
        }

        // NPCs are removed after configuration, so any NPCs the behavior added are filtered as
        // well.
        RemoveDespawnedNpcs(result.RoomData);

        generatedRooms[sectionId] = result;
        Debug.Log($"[{LogTag}] Generated hallway room for '{sectionId}' " +
                  $"({section.ExitCount} exits, {section.KeysAvailable.Count} keys" +
                  (isStartingRoom ? ", starting room with hidden key" : "") + ")");
        return result;
    }

    /// <summary>
    /// Strips NPCs the player has already dealt with from a regenerated room before its
    /// objects are applied, so they are never built as grid objects at all.
    /// Safe to call on any room: it no-ops without the memory provider.
    /// </summary>
    public void RemoveDespawnedNpcs(RoomData roomData)
    {
        // The provider runs on every call, so it always returns the memory as it is at that
        // moment.
        var memory = SkillCheckMemoryProvider?.Invoke();
        if (memory == null || roomData?.objects == null) return;

        // The room scope is computed once, outside the predicate, rather than once per object.
        string roomScope = GridSkillCheckMemory.RoomScopeId(roomData);
        // Objects with no id are kept, because neither gone key can be built for them.
        int removed = roomData.objects.RemoveAll(obj =>
            obj != null && !string.IsNullOrEmpty(obj.id) &&
            (
                // run-wide: one outcome, everywhere
                memory.HasResolved(
                    GridSkillCheckMemory.DialogueNpcGoneKey(obj.id)) ||
                // scoped to this room
                memory.HasResolved(
                    GridSkillCheckMemory.RoomNpcGoneKey(roomScope, obj.id)))
        );

        if (removed > 0)
            Debug.Log($"[{LogTag}] Removed {removed} despawned NPC(s) from regenerated room '{roomData.roomId}'");
    }

    /// <summary>
    /// Registers a room generated at runtime so an exit from it resolves like any other
    /// generated section. Kept in memory only.
    /// </summary>
    public void RegisterRuntimeSection(Dungeon.DungeonSection section, Labyrinth.HallwayRoomResult room)
    {
        if (section == null || room?.RoomData == null || DungeonLayout == null)
        {
            Debug.LogWarning($"[{LogTag}] RegisterRuntimeSection: missing section/room/layout");
            return;
        }

        // This adds a new section to the layout or replaces one with the same id, and the
        // generated room cache is updated the same way.
        DungeonLayout.Sections[section.Id] = section;
        generatedRooms[section.Id] = room;
        Debug.Log($"[{LogTag}] Registered runtime section '{section.Id}' ({section.Type})");
    }

    /// <summary>
    /// Returns true if the given section has already had its hallway room generated this run.
    /// Used by runtime spawners (e.g. restocked camp sites) to avoid double-generation.
    /// </summary>
    public bool HasGeneratedRoom(string sectionId)
    {
        return !string.IsNullOrEmpty(sectionId) && generatedRooms.ContainsKey(sectionId);
    }

    /// <summary>
    /// Fixed environment of the pack's starting room.
    /// </summary>
    public string StartingRoomEnvironmentId => "LionsLabyrinthHallway";

    /// <summary>
    /// Prepares the starting room for initial exploration.
    /// </summary>
    public void PrepareStartingRoom(GameManager gameManager)
    {
        // CurrentSectionId is set before generating, so it points at the start section even if
        // generation fails.
        CurrentSectionId = DungeonLayout.StartSectionId;
        var room = GetOrGenerateRoom(CurrentSectionId);
        if (room == null)
        {
            Debug.LogError($"[{LogTag}] Failed to generate starting room");
            return;
        }

        gameManager.gridExplorationPhaseManager.LoadRoomFromData(room.RoomData);
        Debug.Log($"[{LogTag}] Starting room prepared: {CurrentSectionId}");
    }

    /// <summary>
    /// Resume counterpart to <see cref="PrepareStartingRoom"/>: loads the saved section's
    /// own room instead of the fixed starting room, either a generated procedural room or
    /// one loaded from its room definition, without any section entry effects.
    /// </summary>
    public void PrepareResumeRoom(GameManager gameManager)
    {
        if (string.IsNullOrEmpty(CurrentSectionId))
        {
            Debug.LogError($"[{LogTag}] PrepareResumeRoom: no CurrentSectionId; falling back to starting room");
            PrepareStartingRoom(gameManager);
            return;
        }

        var section = DungeonLayout.GetSection(CurrentSectionId);
        if (section == null)
        {
            Debug.LogError($"[{LogTag}] PrepareResumeRoom: section '{CurrentSectionId}' not in layout; falling back to starting room");
            PrepareStartingRoom(gameManager);
            return;
        }

        // These section types are procedural and come from the generator or cache; any other type
        // loads its authored room by id.
        if (section.Type == Dungeon.SectionType.Hallway ||
            section.Type == Dungeon.SectionType.FinalRoom ||
            section.Type == Dungeon.SectionType.HiddenPassage ||
            section.IsHallwayBasedRoom)
        {
            var room = GetOrGenerateRoom(CurrentSectionId);
            if (room == null)
            {
                Debug.LogError($"[{LogTag}] PrepareResumeRoom: failed to generate procedural room '{CurrentSectionId}'");
                // On failure CurrentSectionId stays the same, and nothing falls back to the
                // starting room.
                return;
            }
            gameManager.gridExplorationPhaseManager.LoadRoomFromData(room.RoomData);
        }
        else
        {
            if (section.RoomDef == null || string.IsNullOrEmpty(section.RoomDef.RoomId))
            {
                Debug.LogError($"[{LogTag}] PrepareResumeRoom: section '{CurrentSectionId}' has no RoomDef");
                return;
            }
            gameManager.gridExplorationPhaseManager.LoadRoom(section.RoomDef.RoomId);
        }

        Debug.Log($"[{LogTag}] Resume room prepared: {CurrentSectionId} ({section.Type})");
    }

    /// <summary>
    /// Restores the stock of every inventory-holding NPC in every visited room from its
    /// room definition. Containers are left alone. Only the persisted snapshot is written back.
    /// </summary>
    /// <param name="skillCheckMemory">
    /// Shared memory; when supplied, the pickpocket memory for each restocked NPC is forgotten.
    /// </param>
    /// <param name="clearExhaustedAction">
    /// Called for each forgotten per-NPC pickpocket check with (npcId, roomId, objectId, actionId).
    /// </param>
    public void RestockNpcInventories(
        GridSkillCheckMemory skillCheckMemory = null,
        Action<string, string, string, string> clearExhaustedAction = null)
    {
        int restocked = 0;
        foreach (var entry in savedRoomObjectStates)
        {
            string sectionId = entry.Key;
            var states = entry.Value;
            // Only sections with a snapshot are restocked, so rooms the player never visited are
            // never generated here.
            if (states == null) continue;

            var section = DungeonLayout?.GetSection(sectionId);
            if (section == null) continue;

            RoomData roomData;
            if (section.Type == Dungeon.SectionType.Room &&
                !section.IsHallwayBasedRoom)
            {
                // The authored room is read fresh from its definition, so its item lists are the
                // original stock.
                roomData = section.RoomDef != null && !string.IsNullOrEmpty(section.RoomDef.RoomId)
                    ? RoomDataLoader.LoadRoomData(section.RoomDef.RoomId)
                    : null;
            }
            else
            {
                // This uses the cached generated room, so its objects are the ones from when it
                // was first generated.
                roomData = GetOrGenerateRoom(sectionId)?.RoomData;
            }
            if (roomData?.objects == null) continue;

            foreach (var obj in roomData.objects)
            {
                if (obj == null || !obj.hasInventory || string.IsNullOrEmpty(obj.id)) continue;
                // Objects missing from the snapshot are skipped, which includes NPCs that were
                // removed or despawned.
                if (!states.TryGetValue(obj.id, out var state) || state.Container) continue;

                // Only the item map in the snapshot is replaced; the room definition and the live
                // grid are not changed.
                state.Items = RoomObjectStateFactory.BuildInventoryMap(obj.items);
                restocked++;

                if (skillCheckMemory != null)
                {
                    // This is the key for a party-wide pickpocket check; per-NPC variants are
                    // recognized by parsing the key below.
                    string partyKey = GridSkillCheckMemory.ObjectActionKey(
                        roomData.roomId, obj.id, "pickpocket");

                    // Only pickpocket keys for this exact room and object are forgotten, so other
                    // actions keep their outcomes.
                    skillCheckMemory.Forget(key =>
                    {
                        if (key == partyKey) return true;
                        if (GridSkillCheckMemory.TryParseActionSkillCheckKey(
                                key, out var keyRoom, out var keyObject, out var keyAction, out var keyNpcId)
                            && keyRoom == roomData.roomId && keyObject == obj.id
                            && keyAction == "pickpocket")
                        {
                            clearExhaustedAction?.Invoke(keyNpcId, keyRoom, keyObject, keyAction);
                            return true;
                        }
                        return false;
                    });
                }
            }
        }

        if (restocked > 0)
            Debug.Log($"[{LogTag}] Restocked {restocked} NPC inventories after camp sleep");
    }

    /// <summary>
    /// Captures the grid's current object states into the active room's section snapshot
    /// so re-entering the same section restores the player's progress (opened chests,
    /// looted sites) instead of regenerating the room from scratch.
    /// </summary>
    /// <param name="logic">Live grid states.</param>
    /// <param name="liveRoomId">
    /// Id of the room the grid is actually displaying, or null to skip the cross-check.
    /// When it differs from the room the current section loads, nothing is captured.
    /// </param>
    public void SnapshotCurrentRoomFromGrid(GridLogic logic, string liveRoomId)
    {
        if (logic == null || string.IsNullOrEmpty(CurrentSectionId)) return;

        // The room id that is expected comes from the layout, not from the grid.
        string expectedRoomId = RoomIdLoadedFor(CurrentSectionId);
        // If either id is missing the cross-check is skipped and the states are captured anyway.
        if (!string.IsNullOrEmpty(liveRoomId) && !string.IsNullOrEmpty(expectedRoomId)
            && liveRoomId != expectedRoomId)
        {
            Debug.LogWarning($"[{LogTag}] Not snapshotting room '{liveRoomId}' under section " +
                             $"'{CurrentSectionId}', which loads '{expectedRoomId}': the grid still holds another room");
            return;
        }

        var states = new Dictionary<string, RoomObjectState>();
        // The state objects are copied by reference, so later changes on the grid also show up in
        // this snapshot.
        foreach (var kvp in logic.AllObjects)
        {
            states[kvp.Key] = kvp.Value;
        }
        SaveRoomObjectStates(CurrentSectionId, states);
    }

    /// <summary>
    /// Which room id a section loads: the room definition's id for plain rooms, otherwise
    /// the section id of the generated room.
    /// </summary>
    public string RoomIdLoadedFor(string sectionId)
    {
        var section = DungeonLayout?.GetSection(sectionId);
        if (section == null) return null;
        if (section.Type == Dungeon.SectionType.Room && !section.IsHallwayBasedRoom)
            return string.IsNullOrEmpty(section.RoomDef?.RoomId) ? null : section.RoomDef.RoomId;
        return sectionId;
    }

    /// <summary>
    /// Stores a copy of a section's per-room object state snapshot.
    /// </summary>
    public void SaveRoomObjectStates(string sectionId, Dictionary<string, RoomObjectState> states)
    {
        // Only the dictionary is copied; the RoomObjectState values inside it are still shared
        // with the caller.
        savedRoomObjectStates[sectionId] = new Dictionary<string, RoomObjectState>(states);
    }

    /// <summary>Returns the persisted snapshot for a section, or null if the section hasn't been visited.</summary>
    public Dictionary<string, RoomObjectState> GetSavedRoomObjectStates(string sectionId)
    {
        return savedRoomObjectStates.TryGetValue(sectionId, out var states) ? states : null;
    }

    /// <summary>
    /// Removes one object's persisted state from its section's snapshot.
    /// </summary>
    public void RemoveSavedRoomObjectState(string sectionId, string objectId)
    {
        // Empty ids are ignored, and a section with no snapshot is left as it is.
        if (string.IsNullOrEmpty(sectionId) || string.IsNullOrEmpty(objectId)) return;
        if (savedRoomObjectStates.TryGetValue(sectionId, out var states))
            states.Remove(objectId);
    }

    /// <summary>
    /// Gets the room offset based on exit direction (for debug/compatibility).
    /// </summary>
    public Vector3 GetRoomOffset(Dungeon.Direction exitDirection, float cellSize = 1f)
    {
        var cellOffset = GetRoomCellOffset(exitDirection);
        // The grid's y maps to world z, with x and z scaled by cellSize; for example East with a
        // cell size of 2 gives (32, 0, 0) if East maps to (1, 0).
        return new Vector3(cellOffset.x * cellSize, 0f, cellOffset.y * cellSize);
    }

    /// <summary>
    /// Gets the room offset into the neighboring doorway position.
    /// </summary>
    public static Vector2Int GetRoomCellOffset(Dungeon.Direction exitDirection)
    {
        // One room step is 16 cells on x and 9 on z, so the offset is (dirX * 16, dirZ * 9).
        var (dirX, dirZ) = Dungeon.DirectionHelper.ToOffset(exitDirection);

        return new Vector2Int(
            dirX * 16,
            dirZ * 9
        );
    }
}
