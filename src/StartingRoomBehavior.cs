using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using UnityEngine;

/// <summary>
/// Entrance-hall room behavior. Several concerns live here:
/// - Wires Eloil the librarian's guide dialogue in place of the generic ally exploration stub.
/// - Locks an exit door until its DC10 lockpick succeeds.
/// - Adds a hidden Labyrinth Key and a hidden spike trap, plus a Chest and a disguised Mimic
///   that swap positions deterministically per room.
/// </summary>
public class StartingRoomBehavior : IRoomBehavior, IWorldSuspendingRoomBehavior
{
    public const string StartingHiddenKeyId = "starting_hidden_key";
    public const string StartingHiddenTrapId = "starting_hidden_trap";
    public const string StartingChestId = "starting_chest";
    public const string StartingMimicKegId = "starting_mimic_keg";
    public const string StartingHoleId = "starting_hole";

    /// <summary>Columns of the fire-torch pillars.</summary>
    internal static readonly int[] FirePillarColumns = { 4, 11 };

    /// <summary>Front row of fire torches; the back row is BeggarGridY + 1.</summary>
    internal const int FrontFirePillarRow = 3;

    /// <summary>
    /// Hand-placed party spawn cells that replace the room's Center spawn group.
    /// </summary>
    internal static readonly (int x, int y)[] PartySpawnCells =
    {
        (7, FrontFirePillarRow), (9, FrontFirePillarRow),
        (6, 5), (10, 5),
        (5, FrontFirePillarRow), (12, FrontFirePillarRow),
        (4, 5), (3, FrontFirePillarRow)
    };

    public const string StartingMimicId = "starting_mimic";
    internal const int StartingChestHealth = 5;
    internal const int InvestigateDifficultyClass = 10;
    public const string StartingAllyId = "eloil";
    public const string EloilGuideDialogueId = "eloil_guide_dialogue";
    public const string EloilIntroDoneMemoryKey = "startingRoom:eloilIntroDone";
    public const string EloilAskBackstoryLineKey = "lions-labyrinth.startingRoom.eloil.askBackstory";
    public const string BackstoryPromptKey = "lions-labyrinth.startingRoom.eloil.backstoryPrompt";

    /// <summary>Eloil's line after the party answers his backstory prompt.</summary>
    public const string EloilNiceToMeetYouLineKey = "lions-labyrinth.startingRoom.eloil.niceToMeetYou";

    /// <summary>Eloil's farewell lines after the party defeats him.</summary>
    public const string EloilDefeat1LineKey = "lions-labyrinth.startingRoom.eloil.defeat1";
    public const string EloilDefeat2LineKey = "lions-labyrinth.startingRoom.eloil.defeat2";

    public const string ArrivalTitleKey = "lions-labyrinth.cutscene.title";
    public const string ArrivalSubtitleKey = "lions-labyrinth.startingRoom.cutsceneSubtitle";

    /// <summary>Object id of the entrance-hall beggar.</summary>
    public const string StartingBeggarId = "starting_beggar";
    internal static int BeggarGridX => 12;
    internal static int BeggarGridY => 5;

    /// <summary>Back row of the in-room fire pillars.</summary>
    internal static int BackFirePillarRow => BeggarGridY + 1;

    /// <summary>Entrance-hall pit cell, two columns past the right fire pillar on the back row.</summary>
    internal static (int x, int y) HoleCell => (FirePillarColumns[1] + 2, BackFirePillarRow);

    /// <summary>Memory key marking Eloil as gone from the entrance hall.</summary>
    public static string EloilGoneKey => LabyrinthEloilNpc.GoneFromRoomKey("labyrinth_starting_hallway");

    /// <summary>Enemy id Eloil fights under; its defeat runs his farewell.</summary>
    public static string EloilEnemyId => GridEnemyRoster.EnemyIdFor(StartingAllyId);

    internal LabyrinthBeggarNpc Beggar => beggar;

    /// <summary>Holds world actions while the beggar's shove reaction, the arrival cinematic or
    /// Eloil's farewell plays.</summary>
    public bool SuspendsWorldActions => beggar.IsShoveReactionPlaying || arrivalCinematicPlaying || eloilFarewellPlaying;

    /// <summary>Whether the arrival cinematic is holding the world still.</summary>
    internal bool ArrivalCinematicPlaying => arrivalCinematicPlaying;

    /// <summary>Whether Eloil's farewell is holding the world still.</summary>
    internal bool EloilFarewellPlaying => eloilFarewellPlaying;

    /// <summary>
    /// Locks the first exit when every exit of the section is open, so the run starts with at
    /// least one locked exit.
    /// </summary>
    public static void PrepareSection(DungeonSection section)
    {
        // An open section or one with null Exits is left alone; null exit entries never count as
        // closed.
        if (section?.Exits == null) return;
        // Any non-open exit already satisfies the rule, so nothing is changed.
        foreach (var exit in section.Exits)
            if (exit.Value != null && exit.Value.DoorType != DoorType.Open) return;
        // Locks only the first non-null exit in enumeration order; an all-null map stays
        // unchanged.
        foreach (var exit in section.Exits)
        {
            if (exit.Value == null) continue;
            exit.Value.DoorType = DoorType.Locked;
            return;
        }
    }

    public void ConfigureRoom(RoomData roomData)
    {
        // Rooms with no object list are skipped entirely, so none of the placements below run.
        if (roomData?.objects == null) return;
        // Idempotent: the hidden key marks a room that is already configured.
        if (roomData.objects.Any(o => o.id == StartingHiddenKeyId)) return;
        // The key is placed first because its id is the guard checked above on later calls.
        PlaceHiddenKey(roomData.objects);
        EnsureLockedExit(roomData.objects);
        // The chest and mimic go in before props so the keg can find the mimic and props skip
        // their cells.
        PlaceChestAndMimic(roomData);
        PlaceHiddenTrap(roomData.objects);

        // Entrance-hall pit.
        roomData.objects.Add(GridHoles.Pit(StartingHoleId,
            HoleCell.x, HoleCell.y));

        // Hand-placed party cells replace the Center spawn group.
        HallwayCenterSpawns.Replace(roomData, PartySpawnCells.Select(cell => new SpawnPoint
        {
            x = cell.x,
            y = cell.y,
            facing = "N",
            group = "Center"
        }));
        // Props run after the spawn cells are replaced, so AddProp checks against the hand-placed
        // party cells.
        PlaceSetDressing(roomData);
        PlaceMimicKeg(roomData);

        int x = 8, y = 4;
        // Eloil stands at (8, 5), one row below the named y, between the middle party cells.
        LabyrinthEloilNpc.EnsurePlaced(roomData.objects, x, y + 1, facing: "N");
        // Wiring needs Eloil placed first; it returns quietly if no object carries his id.
        WireEloilGuide(roomData.objects);
        LabyrinthBeggarNpc.EnsurePlaced(roomData.objects, BeggarGridX, BeggarGridY, facing: "W");
        Debug.Log($"[StartingRoomBehavior] Configured starting room tutorial content");
    }

    private static void PlaceSetDressing(RoomData room)
    {
        // Barrels, crates and paper rocks as interactable decoration.
        var barrels = new[] { (1, 1), (14, 1), (1, 7) };
        foreach (var cell in barrels)
            AddProp(room, HallwayPropPlacer.Decoration($"starting_barrel_{cell.Item1}_{cell.Item2}", "Shared/Barrel", cell.Item1, cell.Item2));
        var crates = new (int x, int y, string prefab)[]
        {
            (2, 1, "Shared/Crate"), (14, 2, "Shared/CrateDarkSmall"),
            (2, 7, "Shared/CrateSmall"), (14, 7, "Shared/CrateDark")
        };
        foreach (var spot in crates)
            AddProp(room, HallwayPropPlacer.Decoration($"starting_crate_{spot.x}_{spot.y}", spot.prefab, spot.x, spot.y), spot.prefab == "Shared/CrateDarkSmall");
        var rocks = new[] { (3, 2), (12, 2), (2, 6) };
        foreach (var spot in rocks)
            AddProp(room, HallwayPropPlacer.Decoration($"starting_rocks_{spot.Item1}_{spot.Item2}", "Shared/PaperRocks", spot.Item1, spot.Item2));

        // Fire pillars on the front and back rows; the back row uses the low variant.
        foreach (int lane in new[] { FrontFirePillarRow, BackFirePillarRow })
            foreach (int column in FirePillarColumns)
                AddProp(room, new RoomObject
                {
                    id = $"starting_fire_pillar_{column}_{lane}",
                    type = "obstacle",
                    prefab = "Shared/PaperFirePillar",
                    pos = new[] { column, lane },
                    visualVariants = lane == FrontFirePillarRow ? null : new List<string> { "Shared/PaperFirePillarLow" }
                });
    }

    /// <summary>Places an explosive barrel beside the mimic, trying the outer side first.</summary>
    private static void PlaceMimicKeg(RoomData room)
    {
        var mimic = room.objects.FirstOrDefault(o => o.id == StartingMimicId);
        if (mimic?.pos == null) return;
        int mx = mimic.pos[0], my = mimic.pos[1];
        // Mimics left of column 8 put the keg further left, and others put it further right, so
        // "outer" means away from the middle.
        int side = mx < 8 ? -1 : 1;
        int[][] candidates =
        {
            new[] { mx + side, my },       // outer side
            new[] { mx + side, my - 1 },   // outer side, one row up
            new[] { mx - side, my }        // inner side
        };
        foreach (var c in candidates)
        {
            // AddProp may reject a candidate, so this check stops after the first one that lands
            // and tries the next otherwise.
            if (room.objects.Any(o => o.id == StartingMimicKegId)) return; // earlier loop iteration landed it
            AddProp(room, ObjectTemplateCatalog.Instance.Instantiate("explosiveBarrel", StartingMimicKegId, new[] { c[0], c[1] }));
        }
    }

    /// <summary>Append a set-dressing object, skipping existing ids and anything that would land
    /// on an existing object's footprint or, unless allowed, on a spawn cell.</summary>
    private static void AddProp(RoomData room, RoomObject prop, bool allowSpawnOverlap = false)
    {
        // A null prop or a duplicate id is dropped, which keeps repeated placement calls from
        // stacking copies.
        if (prop == null || room.objects.Any(o => o.id == prop.id)) return;
        int px = prop.pos[0], py = prop.pos[1];
        // The crate at (14, 2) passes true and is the only prop allowed onto a spawn cell.
        if (!allowSpawnOverlap && room.spawnPoints != null && room.spawnPoints.Any(s => s.x == px && s.y == py)) return;
        // Footprint test: an object at (3, 2) with size (2, 1) covers (3, 2) and (4, 2); a null
        // size counts as 1x1.
        if (room.objects.Any(o => o.pos != null
            && px >= o.pos[0] && py >= o.pos[1]
            && px < o.pos[0] + (o.size?[0] ?? 1) && py < o.pos[1] + (o.size?[1] ?? 1))) return;
        // Defaults are set only after the prop passes every check, so rejected props stay
        // unchanged.
        prop.size ??= new[] { 1, 1 };
        prop.facing ??= "S";
        room.objects.Add(prop);
    }

    private static void WireEloilGuide(System.Collections.Generic.List<RoomObject> objects)
    {
        // Eloil is looked up by id, so this depends on EnsurePlaced having run earlier in
        // ConfigureRoom.
        var eloil = objects.FirstOrDefault(o => o?.id == StartingAllyId);
        if (eloil == null) return;
        eloil.dialogueId = EloilGuideDialogueId;
        eloil.actions ??= new List<RoomObjectAction>();
        // Eloil's menu offers talk and attack.
        if (!eloil.actions.Exists(a => a?.id == "talk")) eloil.actions.Add(new RoomObjectAction { id = "talk", focus = false });
        if (!eloil.actions.Exists(a => a?.id == "attack")) eloil.actions.Add(new RoomObjectAction { id = "attack" });
    }

    /// <summary>
    /// Eloil's opening lines: the intro, the days/seals line, the seal note when seals are
    /// required, and the backstory question.
    /// </summary>
    internal static List<ScriptedLine> BuildEloilIntroLines(bool unlimitedCamps, int dayCount, int sealCount)
    {
        // With no seals required the seal clauses drop out of the line.
        bool noSeals = sealCount == 0;
        // Four variants: unlimited or day-limited camps, each with or without seals; the no-seal
        // keys take no seal count.
        ScriptedLine sealsLine = noSeals
            ? (unlimitedCamps
                ? ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.introUnlimitedNoSeals")
                : ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.introDaysNoSeals", ("days", dayCount)))
            : unlimitedCamps
                ? ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.introUnlimited", ("seals", sealCount))
                : ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.introDays", ("days", dayCount), ("seals", sealCount));
        var lines = new List<ScriptedLine>
        {
            ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.intro1"),
            sealsLine
        };
        // The seal note follows only when at least one seal is required.
        if (!noSeals)
            lines.Add(ScriptedLine.FromKey("lions-labyrinth.startingRoom.eloil.intro2"));
        lines.Add(ScriptedLine.FromKey(EloilAskBackstoryLineKey));
        return lines;
    }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        ctx = context;
        // The coordinators are kept so OnRoomExit clears the exact instances it subscribed to.
        subscribedPileCoordinator = context.PileCoordinator;
        if (subscribedPileCoordinator != null)
            subscribedPileCoordinator.GiveAcceptor = HandleGiveOffer;
        subscribedCombatCoordinator = context.CombatCoordinator;
        // Eloil's defeat runs the farewell instead of the default defeat handling until this room
        // is left.
        subscribedCombatCoordinator?.RegisterEnemyDefeatOverride(EloilEnemyId, RunEloilFarewell);
        beggar.OnRoomEnter(context);
        // The beggar and the overrides are set up before this check, so they stay active on
        // re-entry after the intro.
        if (partyMemory.IsMarked(context, EloilIntroDoneMemoryKey)) yield break;

        yield return PlayArrivalCinematic(context);
        yield return LabyrinthEloilNpc.PlayLines(context, BuildEloilIntroLines(
            GameSettings.AllowUnlimitedCamps,
            4,
            context.Game?.DlcGameManager?.DungeonLayout?.RequiredSealCount ?? 0));
        // The check passed in lets the round stop early when the room is left and ctx changes.
        yield return PartyAnswersAloudRound.Play(context, Localization.T(BackstoryPromptKey),
            Localization.T("lions-labyrinth.startingRoom.ally.name"), () => ctx == context);
        // Leaving mid-prompt skips the closing line and the memory mark, so the intro plays again
        // on the next entry.
        if (ctx != context) yield break;
        yield return LabyrinthEloilNpc.PlayLineKeys(context, new List<string>
        {
            EloilNiceToMeetYouLineKey
        });
        // The mark is set only after the full intro, so a partial intro is never recorded as done.
        partyMemory.Mark(context, EloilIntroDoneMemoryKey);
    }

    /// <summary>
    /// Plays the arrival title card while holding world actions through
    /// SuspendsWorldActions.
    /// </summary>
    internal IEnumerator PlayArrivalCinematic(GridExplorationContext context)
    {
        arrivalCinematicPlaying = true;
        // The finally block clears the flag even when the coroutine is stopped, so world actions
        // are not held forever.
        try
        {
            yield return GridTitleCardSequence.Play(context,
                Localization.T(ArrivalTitleKey),
                Localization.T(ArrivalSubtitleKey));
        }
        finally { arrivalCinematicPlaying = false; }
    }

    private GridPileCoordinator subscribedPileCoordinator;
    private GridCombatCoordinator subscribedCombatCoordinator;
    private GridExplorationContext ctx;
    private bool arrivalCinematicPlaying;
    private bool eloilFarewellPlaying;
    private int eloilFarewellGeneration;
    private const float EloilFarewellFailsafeRealtimeSeconds = 60f;

    /// <summary>Eloil's farewell line keys, spoken after his defeat while the world is held;
    /// a realtime failsafe releases the hold if the farewell never finishes.</summary>
    internal static System.Collections.Generic.List<string> BuildEloilFarewellLineKeys()
        => new System.Collections.Generic.List<string> { EloilDefeat1LineKey, EloilDefeat2LineKey };

    internal IEnumerator RunEloilFarewell(string enemyId)
    {
        // The context is captured so each later step can bail out once the room is left or
        // re-entered.
        var context = ctx;
        if (context == null) yield break;
        // Wait for combat to wind down.
        while (ctx == context && (subscribedCombatCoordinator?.InCombat ?? false))
            yield return null;
        if (ctx != context) yield break;
        eloilFarewellPlaying = true;
        // Each farewell bumps the generation, so an older failsafe cannot clear a newer farewell's
        // hold.
        eloilFarewellGeneration++;
        // The failsafe runs on the game's own coroutine runner, so it still fires if this
        // coroutine is dropped.
        context.Game?.StartCoroutine(EloilFarewellFailsafe(eloilFarewellGeneration));
        try
        {
            // This is scaled time; the failsafe uses realtime so a paused time scale cannot hold
            // the world past 60 s.
            yield return new WaitForSeconds(1.1f); // let the defeat settle
            if (ctx != context) yield break;
            yield return LabyrinthEloilNpc.PlayEntityLineKeys(context, enemyId,
                BuildEloilFarewellLineKeys());
            if (ctx != context) yield break;
            // Eloil is dismissed only when the lines finish in the same room visit.
            DismissEloil(context);
        }
        finally
        {
            eloilFarewellPlaying = false;
        }
    }

    private System.Collections.IEnumerator EloilFarewellFailsafe(int generation)
    {
        yield return new WaitForSecondsRealtime(EloilFarewellFailsafeRealtimeSeconds);
        // It does nothing once the farewell ends normally or a newer farewell has started.
        if (!eloilFarewellPlaying || eloilFarewellGeneration != generation) yield break;
        Debug.LogWarning("[StartingRoomBehavior] Eloil's farewell never released its world hold — failsafe clearing it");
        eloilFarewellPlaying = false;
    }

    /// <summary>Eloil leaves the entrance hall for the rest of the run.</summary>
    private void DismissEloil(GridExplorationContext context)
    {
        LabyrinthEloilNpc.LeaveRoomForRun(context,
            null,
            "labyrinth_starting_hallway");
        Debug.Log("[StartingRoomBehavior] Eloil concedes the fight and leaves the entrance hall for the run");
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }
    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context) { }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.GiveAcceptor = null;
            subscribedPileCoordinator = null;
        }
        if (subscribedCombatCoordinator != null)
        {
            subscribedCombatCoordinator.ClearEnemyDefeatOverride(EloilEnemyId);
            subscribedCombatCoordinator = null;
        }
        beggar.OnRoomExit(context);
        // The farewell hold is cleared directly because the farewell coroutine may never reach its
        // finally.
        eloilFarewellPlaying = false;
        // A null ctx makes pending intro and farewell coroutines stop at their next check.
        ctx = null;
        Debug.Log($"[StartingRoomBehavior] Room exit");
    }

    /// <summary>
    /// Give offers in this room are accepted only where the beggar accepts them.
    /// </summary>
    internal bool HandleGiveOffer(string playerId, string objectId, string itemId, int qty)
        => LabyrinthBeggarNpc.AcceptsOffer(objectId);

    private readonly RoomBehaviorMemory partyMemory = new RoomBehaviorMemory();
    private readonly LabyrinthBeggarNpc beggar = new LabyrinthBeggarNpc();

    private void PlaceHiddenKey(System.Collections.Generic.List<RoomObject> objects)
    {
        // The key sits at (7, 1), two cells from the trap at (9, 1), each revealed within one
        // cell.
        int x = 7, y = 1;
        objects.Add(new RoomObject
        {
            id = StartingHiddenKeyId,
            type = "pickup",
            prefab = "Shared/Key",
            pos = new[] { x, y },
            hidden = true,
            // Flat DC 0 Perception reveal within one cell.
            revealCheck = new RevealCheck { skill = "Perception", difficultyClass = 0 },
            perceptionRadius = 1,
            items = new List<ItemEntry> { new ItemEntry { itemKey = "LabyrinthKey" } },
            actions = new List<RoomObjectAction> { new RoomObjectAction { id = "pickup", focus = false } }
        });
    }

    /// <summary>
    /// Locks the first door with a lockpick check unless some door is already locked.
    /// </summary>
    private void EnsureLockedExit(System.Collections.Generic.List<RoomObject> objects)
    {
        RoomObject firstDoor = null;
        bool alreadyLocked = false;
        foreach (var o in objects)
        {
            if (o.type != "door") continue;
            firstDoor ??= o;
            // If any door is already locked, no door is changed, including the first.
            if (o.locked) { alreadyLocked = true; break; }
        }
        if (alreadyLocked || firstDoor == null) return;
        // The locked door's actions are replaced with a DC 10 lockpick and an open action.
        firstDoor.locked = true;
        // The door colour is cleared here; the shown code does not say what a null colour means.
        firstDoor.doorColor = null;
        firstDoor.actions = new List<RoomObjectAction>
        {
            new RoomObjectAction { id = "lockpick", focus = true, skillCheck = new SkillCheckData { skill = Skill.Lockpicking.ToString(), difficultyClass = InvestigateDifficultyClass, manual = true } },
            new RoomObjectAction { id = "open", focus = false },
        };
    }

    /// <summary>
    /// Hidden spike trap that deals 1 damage to whoever steps on it.
    /// </summary>
    private void PlaceHiddenTrap(System.Collections.Generic.List<RoomObject> objects)
    {
        int x = 9, y = 1;
        objects.Add(new RoomObject
        {
            id = StartingHiddenTrapId,
            type = "trap",
            prefab = "Shared/SpikeTrap",
            pos = new[] { x, y },
            hidden = true,
            revealCheck = new RevealCheck { skill = "Perception", difficultyClass = 12 },
            perceptionRadius = 1,
            onStep = new List<EventEffect>
            {
                new EventEffect { effect = EventEffectKind.Damage, amount = 1, target = EventEffectTarget.Stepper, once = false }
            }
        });
    }

    private void PlaceChestAndMimic(RoomData roomData)
    {
        int y = 7;
        int[] left = { 5, y };
        int[] right = { 13, y };
        int saltCount = 2;
        // A null roomId salts with an empty string, giving every such room the same layout.
        object[] saltParts = { GridDecorationSeed.Salt(roomData?.roomId ?? ""), "chestMimicSwap" };
        // The same room id always picks the same side; index 1 of 2 puts the mimic on the left at
        // (5, 7).
        bool mimicOnRight = GridDeterministicSelection.Index(saltCount, saltParts) == 1;
        roomData.objects.Add(BuildStartingChest(mimicOnRight ? right : left));
        roomData.objects.Add(BuildStartingMimic(mimicOnRight ? left : right));
    }

    private static RoomObject BuildStartingChest(int[] pos)
    {
        return BuildChestShapedObject(
            StartingChestId,
            pos,
            characterId: null,
            locked: true,
            items: new List<ItemEntry> { new ItemEntry { itemKey = "HealthPotion" } },
            entryAction: new RoomObjectAction
            {
                id = "lockpick",
                focus = false,
                skillCheck = new SkillCheckData { skill = Skill.Lockpicking.ToString(), difficultyClass = InvestigateDifficultyClass, manual = true }
            });
    }

    private static RoomObject BuildStartingMimic(int[] pos)
    {
        return BuildChestShapedObject(
            StartingMimicId,
            pos,
            characterId: CharacterId.Mimic.ToString(),
            // Unlocked: opening it reveals the mimic.
            locked: false,
            items: new List<ItemEntry> { new ItemEntry { itemKey = "HealthPotion" } },
            entryAction: new RoomObjectAction { id = "open", focus = false });
    }

    private static RoomObject BuildChestShapedObject(
        string id,
        int[] pos,
        string characterId,
        bool locked,
        List<ItemEntry> items,
        RoomObjectAction entryAction)
    {
        var obj = new RoomObject
        {
            id = id,
            type = "container",
            prefab = "Shared/Chest",
            characterId = characterId,
            pos = pos,
            facing = "S",
            locked = locked,
            opensOnUnlock = locked,
            items = items,
            actions = new List<RoomObjectAction>
            {
                entryAction,
                new RoomObjectAction
                {
                    id = "investigate",
                    focus = false,
                    skillCheck = new SkillCheckData { skill = Skill.Investigation.ToString(), difficultyClass = InvestigateDifficultyClass, manual = true, perPlayer = true }
                }
            }
        };
        // Both the chest and the mimic are made smashable, so breaking one open is also possible.
        TreasureChests.MakeSmashable(obj);
        return obj;
    }

}
