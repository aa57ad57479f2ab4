/*
 * Stages hostile ambushes in eligible rooms and records when one is won. OnRoomEntered resets the
 * victory tracker, checks eligibility, and builds a plan from the game code, section, day and
 * party size. For a plan already marked resolved it only restores the loot piles. Otherwise it
 * sweeps stale encounter objects and starts the SpawnAndStart coroutine for a triggered plan. That
 * coroutine picks spawn cells with a seeded Random, writes a hidden loot pile into room data
 * before each enemy spawns, arms the tracker with the spawned ids and starts combat for each.
 * HandleEnemyDefeated, subscribed in the constructor, marks the encounter done once the tracker
 * reports it finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;
using Random = System.Random;

public class GridRandomEncounterCoordinator
{
    /// <summary>Stock ItemPile prefab: open-chest visuals plus a Pickup action that grants the items.</summary>
    public const string LootPrefab = "Shared/ItemPile";
    /// <summary>
    /// Line key handed to HandleStartCombatOutcome for every ambusher that spawned.
    /// </summary>
    internal const string AmbushLineKey = "gridCombat.ambush";

    private readonly IGridGameContext game;
    private readonly GridManager gridManager;
    private readonly GridCombatCoordinator combatCoordinator;
    private readonly IGridCommunicator gridCommunicator;
    private readonly Func<bool> isCampActive;
    /// <summary>
    /// Holds the section, day and spawned ids of the current ambush; it is reset on every room
    /// entry and after a clear.
    /// </summary>
    private readonly RandomEncounterVictoryTracker victoryTracker = new RandomEncounterVictoryTracker();

    public GridRandomEncounterCoordinator(IGridGameContext game, GridManager gridManager,
        GridCombatCoordinator combatCoordinator, IGridCommunicator gridCommunicator, Func<bool> isCampActive)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.combatCoordinator = combatCoordinator;
        this.gridCommunicator = gridCommunicator;
        this.isCampActive = isCampActive;
        // Defeats are observed only through this subscription, so without a combat coordinator an
        // ambush is never marked done.
        if (this.combatCoordinator != null)
            this.combatCoordinator.OnEnemyDefeated += HandleEnemyDefeated;
    }

    public void OnRoomEntered(IRoomBehavior activeBehavior)
    {
        // Reset comes first, so defeats counted in a previous room cannot resolve this room's
        // encounter.
        victoryTracker.Reset();
        RoomData roomData = gridManager?.CurrentRoom;
        DlcGameManager dlc = game?.DlcGameManager;
        string sectionId = dlc?.CurrentSectionId;
        bool eligible = RandomEncounterEligibility.IsEligible(
            game?.IsDlcPack ?? false,
            isCampActive?.Invoke() ?? false,
            activeBehavior != null,
            dlc?.DungeonLayout,
            sectionId);
        // An ineligible room returns before the sweep, so any encounter objects already in it are
        // left untouched.
        if (!eligible)
            return;
        if (roomData == null)
            return;

        // The day is the number of camps consumed, never below 0. Together with the game code and
        // section, it keys both the plan and the done marker.
        int day = Mathf.Max(0, game.CampsConsumed);
        int partySize = game.Players?.Count ?? 0;
        RandomEncounterPlan plan = RandomEncounterPlanner.Plan(game.GameCode, sectionId, day, partySize);

        // An ambush that was won stays won: re-materialize its loot pile and never re-roll.
        if (game.SkillCheckMemory != null && game.SkillCheckMemory.HasResolved(
                RandomEncounterPlanner.DoneKey(sectionId, day)))
        {
            // This check runs before the sweep because the sweep would also remove the loot piles
            // of a won ambush.
            ReconcileWonEncounter(roomData, plan);
            return;
        }

        // Anything else carrying the reserved id prefix is a stale spawn of a previous room visit: it
        // leaves the grid entirely.
        SweepStaleEncounterObjects(roomData);

        if (!plan.Triggered)
            return;
        // Spawning waits on async tasks, so it runs as a coroutine hosted by the game context.
        game.StartCoroutine(SpawnAndStart(plan, roomData, sectionId, day));
    }

    private IEnumerator SpawnAndStart(RandomEncounterPlan plan, RoomData roomData, string sectionId, int day)
    {
        var logic = gridManager?.Logic;
        var spawner = gridManager?.RoomObjects;
        if (logic == null || spawner == null)
            yield break;
        // The list must exist before loot authoring adds to it below.
        if (roomData.objects == null)
            roomData.objects = new List<RoomObject>();

        var playerCells = new List<(int x, int y)>();
        foreach (var position in logic.AllPlayerPositions.Values)
            playerCells.Add((position.Item1, position.Item2));

        // Every enemy is placed with the largest footprint among them.
        int footprintW = 1;
        // A shared footprint keeps SelectSpawnCells from overlapping any two bodies, at the cost
        // of spacing small enemies as widely as the largest.
        int footprintH = 1;
        foreach (var enemy in plan.Enemies)
        {
            var presence = CharacterGridPresence.For(enemy.CharacterId);
            footprintW = Mathf.Max(footprintW, presence.FootprintWidth);
            footprintH = Mathf.Max(footprintH, presence.FootprintHeight);
        }

        // The seed depends only on the game code, the section and the day, so the same inputs on
        // the same board yield the same placement.
        var rng = new Random(StableStringHash.Hash(game.GameCode + sectionId) + day * 31 + 17);
        // A free cell is walkable and holds no object and no player.
        var cells = RandomEncounterPlacement.SelectSpawnCells(logic.Width, logic.Height,
            (x, y) => logic.IsWalkable(x, y) && !logic.IsOccupiedByObject(x, y) &&
                      !logic.IsOccupiedByPlayer(x, y),
            playerCells, plan.Enemies.Count, rng, footprintW, footprintH);
        // When no cell is found, nothing spawns and the tracker is never armed, so this roll
        // cannot be marked won.
        if (cells.Count == 0)
        {
            Debug.LogWarning($"[GridRandomEncounterCoordinator] No free cell to stage the '{plan.TemplateId}' ambush in '{sectionId}'");
            yield break;
        }

        var spawnedIds = new List<string>();
        // When there are fewer cells than enemies, the extra planned enemies are left out.
        for (int i = 0; i < plan.Enemies.Count && i < cells.Count; i++)
        {
            var enemy = plan.Enemies[i];

            // Author the hidden loot pile before the enemy body, so the room data already holds it.
            if (roomData.GetObject(enemy.LootObjectId) == null)
                roomData.objects.Add(BuildLootAuthoring(enemy, cells[i].x, cells[i].y));

            var spawnTask = spawner.SpawnAuthoredObjectAsync(BuildEnemyObject(enemy, cells[i].x, cells[i].y));
            // Polls once per frame until the async spawn finishes.
            while (!spawnTask.IsCompleted)
                yield return null;
            // If the room changed while waiting, the spawn is abandoned before arming or starting
            // combat.
            if (gridManager?.CurrentRoom != roomData)
                yield break;
            // Only spawns that returned an object join the tracked ids, so a failed spawn cannot
            // block the clear condition.
            if (spawnTask.Result != null)
                spawnedIds.Add(enemy.ObjectId);
        }
        if (spawnedIds.Count == 0)
        {
            Debug.LogWarning($"[GridRandomEncounterCoordinator] Ambush '{plan.TemplateId}' spawned nothing in '{sectionId}'");
            yield break;
        }

        // The tracker is armed before combat starts, so every defeat that follows is counted
        // against this ambush.
        victoryTracker.Arm(sectionId, day, spawnedIds);
        Debug.Log($"[GridRandomEncounterCoordinator] Ambush '{plan.TemplateId}' ({spawnedIds.Count} enemies) in '{sectionId}' day {day}");
        foreach (string enemyId in spawnedIds)
            combatCoordinator.HandleStartCombatOutcome(null, enemyId, AmbushLineKey);
    }

    /// <summary>
    /// Builds a hostile south-facing npc at the anchor, with health from the plan, one attack
    /// action and a drop pointing at the loot id and LootPrefab. ApplyFootprint then sets its grid
    /// footprint from the character.
    /// </summary>
    internal static RoomObject BuildEnemyObject(RandomEncounterPlan.PlannedEnemy enemy, int x, int y)
    {
        var roomObject = new RoomObject
        {
            id = enemy.ObjectId,
            type = "npc",
            characterId = enemy.CharacterId.ToString(),
            hostile = true,
            pos = new[] { x, y },
            facing = "S",
            baseStats = new Dictionary<CharacterStat, int> { [CharacterStat.Health] = enemy.Health },
            actions = new List<RoomObjectAction> { new RoomObjectAction { id = "attack" } },
            drops = new List<RoomObjectDrop>
            {
                new RoomObjectDrop { id = enemy.LootObjectId, type = "pickup", prefab = LootPrefab }
            }
        };
        CharacterGridPresence.ApplyFootprint(roomObject);
        return roomObject;
    }

    /// <summary>
    /// A hidden pickup at the enemy's anchor, holding a fresh list of the planned loot so changes
    /// to the entry leave the plan's list untouched.
    /// </summary>
    internal static RoomObject BuildLootAuthoring(RandomEncounterPlan.PlannedEnemy enemy, int x, int y) => new RoomObject
    {
        id = enemy.LootObjectId,
        type = "pickup",
        prefab = LootPrefab,
        hidden = true,
        pos = new[] { x, y },
        items = new List<ItemEntry>(enemy.Loot),
        actions = new List<RoomObjectAction> { new RoomObjectAction { id = "pickup", focus = false } }
    };

    // Removes every leftover encounter object (enemy bodies, loot piles) from the room data and the grid
    // before a new roll spawns.
    private void SweepStaleEncounterObjects(RoomData roomData)
    {
        // Cleanup runs in layers: authored room data first, then the logic, communicator,
        // character visuals and any spawned GameObject for each id.
        roomData.objects?.RemoveAll(obj => obj != null && RandomEncounterPlanner.IsEncounterObjectId(obj.id));
        var logic = gridManager?.Logic;
        if (logic == null)
            return;
        // Ids are gathered first, so no removal happens while the keys of AllObjects are being
        // enumerated.
        var staleIds = new List<string>();
        foreach (string objectId in logic.AllObjects.Keys)
        {
            if (RandomEncounterPlanner.IsEncounterObjectId(objectId))
                staleIds.Add(objectId);
        }
        foreach (string staleId in staleIds)
        {
            logic.RemoveObject(staleId);
            gridCommunicator?.RemoveObject(staleId);
            gridManager.CharacterVisuals?.DespawnRoomCharacterVisual(staleId);
            if (gridManager.RoomObjects.TryDetachSpawnedObject(staleId, out GameObject leftover)
                && leftover != null)
                SyretecObjectUtil.DestroySafely(leftover);
        }
        if (staleIds.Count > 0)
            Debug.Log($"[GridRandomEncounterCoordinator] Swept {staleIds.Count} stale encounter object(s)");
    }

    private void ReconcileWonEncounter(RoomData roomData, RandomEncounterPlan plan)
    {
        // Enemy bodies are removed from room data, while loot entries stay for the restore below.
        roomData.objects?.RemoveAll(obj => obj != null
            && RandomEncounterPlanner.IsEncounterObjectId(obj.id)
            && !RandomEncounterPlanner.IsEncounterLootId(obj.id));
        if (!plan.Triggered)
            return;
        var logic = gridManager?.Logic;
        if (logic == null)
            return;
        foreach (var enemy in plan.Enemies)
        {
            if (!logic.TryGetObject(enemy.LootObjectId, out RoomObjectState lootState))
                continue;
            // Only loot the logic holds as visible and positioned is restored; hidden or unplaced
            // piles are skipped.
            if (lootState.Hidden || lootState.Pos == null || lootState.Pos.Length < 2)
                continue;
            var entry = roomData.GetObject(enemy.LootObjectId);
            if (entry == null)
            {
                entry = BuildLootAuthoring(enemy, lootState.Pos[0], lootState.Pos[1]);
                roomData.objects?.Add(entry);
            }
            // Position comes from the logic state and items from the plan, overwriting whatever
            // the authored entry held.
            entry.pos = new[] { lootState.Pos[0], lootState.Pos[1] };
            entry.items = new List<ItemEntry>(enemy.Loot);
            // Any existing pile object is destroyed before the respawn, so one pile remains per
            // loot id.
            if (gridManager.RoomObjects.TryDetachSpawnedObject(enemy.LootObjectId, out GameObject pile)
                && pile != null)
                SyretecObjectUtil.DestroySafely(pile);
            gridManager.RoomObjects.SpawnDropObject(enemy.LootObjectId, LootPrefab,
                lootState.Pos[0], lootState.Pos[1]);
        }
    }

    // When the last ambusher falls, the encounter is marked resolved so it never re-rolls.
    private void HandleEnemyDefeated(string enemyId, string sourceObjectId, int xpValue)
    {
        // Returns early unless the tracker reports the armed encounter finished.
        if (!victoryTracker.OnEnemyDefeated(sourceObjectId))
            return;
        // The key is built from the tracker's section and day before Reset clears the tracker.
        string clearKey = RandomEncounterPlanner.DoneKey(victoryTracker.SectionId, victoryTracker.Day);
        game?.SkillCheckMemory?.MarkResolved(clearKey);
        Debug.Log($"[GridRandomEncounterCoordinator] Ambush cleared — marked '{clearKey}'");
        victoryTracker.Reset();
    }
}
