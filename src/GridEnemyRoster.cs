using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Host-side combatant roster for multi-enemy fights (design §3.3): one
/// <see cref="CombatantModel"/> per enemy, promoted from a placed
/// <c>characterId</c> <see cref="RoomObject"/> when a fight starts and demoted back to the
/// object at combat end. Promotion means a second enemy next to the first is a second,
/// independently-damaged entity; demotion means anything the roster killed stays dead in the
/// room, and anything that survived simply rejoins the ordinary object flow.
/// </summary>
public class GridEnemyRoster : System.IDisposable
{
    private const string EnemyIdPrefix = "enemy_";

    private readonly StatsService stats;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly IGridCommunicator communicator;

    // id -> RoomObject.id the enemy was promoted from
    private readonly Dictionary<string, string> enemyToObject = new Dictionary<string, string>();

    public GridEnemyRoster(
        StatsService stats,
        GridManager gridManager,
        GridPlayerController playerController,
        IGridCommunicator communicator)
    {
        this.stats = stats;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.communicator = communicator;

        this.stats.OnEntityChanged += HandleEntityChanged;
    }

    /// <summary>One id shape across roster, seats, affinity, and sessions.</summary>
    public static bool IsEnemyId(string entityId)
        => !string.IsNullOrEmpty(entityId)
           && entityId.StartsWith(EnemyIdPrefix, System.StringComparison.Ordinal);

    public static string EnemyIdFor(string objectId)
        => EnemyIdPrefix + objectId;

    public IReadOnlyCollection<string> EnemyIds => enemyToObject.Keys;

    public string ObjectIdFor(string enemyId)
        => enemyToObject.TryGetValue(enemyId, out var oid) ? oid : null;

    public bool IsPromoted(string objectId)
        => enemyToObject.ContainsValue(objectId);

    /// <summary>True while any roster enemy is still alive (stats-registered and alive).</summary>
    public bool HasAliveEnemies
    {
        get
        {
            foreach (var id in enemyToObject.Keys)
            {
                if (stats.IsAlive(id))
                    return true;
            }
            return false;
        }
    }

    public List<string> AliveEnemyIds()
    {
        var alive = new List<string>();
        foreach (var id in enemyToObject.Keys)
        {
            if (stats.IsAlive(id))
                alive.Add(id);
        }
        return alive;
    }

    /// <summary>
    /// Sweeps the current room for hostile placements, promoting each exactly as
    /// <see cref="PromoteNpc"/> would (so a missing characterId, an already-promoted or a
    /// hidden object is skipped identically, never half-promoted).
    /// </summary>
    public List<string> PromoteAllHostilesInRoom()
    {
        var promoted = new List<string>();
        var room = gridManager?.CurrentRoom;
        if (room?.objects == null)
            return promoted;

        foreach (var obj in room.objects)
        {
            if (obj == null || !obj.hostile)
                continue;

            // An object with no characterId, already promoted, hidden or unknown returns null and
            // is left as it is.
            string entityId = PromoteNpc(obj.id);
            if (entityId != null)
                promoted.Add(entityId);
        }

        return promoted;
    }

    /// <summary>
    /// Promote one standing placed NPC into a roster enemy. Returns the new enemy id, or
    /// null when objectId is unknown, already promoted, hidden, has no characterId, or its
    /// characterId is not a known character.
    ///
    /// Host is the sole authority: the enemy joins <see cref="StatsService"/>, the movement
    /// registry, and the overworld tiles directly, and its position and combat meta are sent
    /// through the communicator.
    /// </summary>
    public string PromoteNpc(string objectId)
    {
        if (string.IsNullOrEmpty(objectId) || IsPromoted(objectId))
            return null;

        GridLogic logic = gridManager?.Logic;
        if (logic == null || !logic.TryGetObject(objectId, out RoomObjectState state)
            || state.Hidden)
        {
            return null;
        }

        // Position needs at least x and y; a shorter array is skipped before anything is
        // registered.
        if (state.Pos == null || state.Pos.Length < 2)
            return null;

        RoomObject authoring = gridManager.FindRoomObjectById(objectId);
        if (authoring == null || string.IsNullOrEmpty(authoring.characterId))
            return null;

        // Rejected before any state changes, so an unknown character leaves the object untouched.
        if (!System.Enum.TryParse(authoring.characterId, out CharacterId characterId))
        {
            Debug.LogWarning($"[GridEnemyRoster] Unknown characterId '{authoring.characterId}' on '{objectId}' — cannot promote");
            return null;
        }

        string entityId = EnemyIdFor(objectId);
        var model = BuildEnemyModel(entityId, characterId, authoring);
        // Stats are registered before the object is removed, so a changed-event for this id finds
        // an entity.
        stats.RegisterEntity(entityId, model);

        // Logic: room object out, combatant in at the same cell — roster enemies route
        // through the ordinary occupancy/movement paths from here on.
        int x = state.Pos[0];
        int y = state.Pos[1];
        string facing = state.Facing ?? "S";

        // The object leaves logic and the relay before the combatant takes its cell, so the cell
        // never holds both.
        logic.RemoveObject(objectId);
        communicator.RemoveObject(objectId);

        // Multi-cell footprint carries over (design §2.7): the cleared RoomObject rectangle
        // becomes the enemy's blocking footprint, in logic and on the visual.
        int footprintW = state.Size is { Length: >= 1 } ? state.Size[0] : 1;
        int footprintH = state.Size is { Length: >= 2 } ? state.Size[1] : 1;
        bool wasMultiCell = footprintW > 1 || footprintH > 1;
        logic.SetEntityFootprint(entityId, footprintW, footprintH);
        gridManager.CharacterVisuals.SetEntityVisualFootprint(entityId, footprintW, footprintH);
        // A species that flies at placement keeps flying as a combatant.
        logic.SetEntityFlying(entityId, CharacterGridPresence.For(authoring.characterId).Flies);

        logic.SetPlayerPosition(entityId, x, y, facing);
        communicator.SetCharacterPosition(entityId, x, y);

        // Relay shadow data: enough for a client to build a replica of the enemy.
        Syretec.CustomEnemyDefinition customDef;
        Syretec.CustomEnemyRegistry.TryGet(objectId, out customDef);
        // The footprint is sent only when multi-cell; a 1×1 enemy sends null.
        communicator.SetCharacterCombatMeta(entityId, "enemy",
            authoring.characterId, model.hp, model.maxHp, wasMultiCell ? new[] { footprintW, footprintH } : null,
            customDef != null ? customDef.name : null, customDef != null ? customDef.drawingUrl : null);

        // Movement registry + movement budget (speed-scaled), and the old room visual
        // becomes an enemy-role visual of the same instance.
        playerController.RegisterHostEntity(entityId, Mathf.Max(model.baseSpeed, 1));

        GridCharacterVisual visual = gridManager.CharacterVisuals.PromoteRoomCharacterToEntity(objectId, entityId);

        // A disguised creature has no room character visual to re-key, so its reveal
        // spawns a fresh character visual at its cell and promotes that one.
        if (visual == null && authoring.IsDisguisedCreature)
        {
            GridCreaturePoof.AppearAtCell(gridManager.Coordinates, x, y, footprintW, footprintH);
            // The spawned disguise object has done its job — clear it before the visual
            // is recreated below.
            gridManager.RoomObjects.DestroySpawnedObject(objectId);
            if (Syretec.GridPrefabService.Instance != null)
            {
                gridManager.CharacterVisuals.SpawnCharacterVisual(
                    Syretec.GridPrefabService.Instance,
                    objectId,
                    characterId,
                    x,
                    y,
                    true,
                    // The placement's equipment map, rebuilt as player equipment.
                    Syretec.PlayerEquipment.ParseFromStringDictionary(authoring.equipment),
                    // The authored appearance skin of the placement.
                    authoring.authoredLook,
                    facing);
                visual = gridManager.CharacterVisuals.PromoteRoomCharacterToEntity(objectId, entityId);
            }
        }

        if (visual != null)
        {
            visual.BindStats(stats);
            visual.SetCharacterOutline(Color.red);
        }
        else
        {
            // promotion must never orphan combat: the logic model, stats entity, and id
            // mapping stand even if no visual could be promoted
            Debug.LogWarning($"[GridEnemyRoster] No room visual for '{objectId}' — enemy '{entityId}' promoted without a visual");
        }

        // The mapping is stored last, so every early return above leaves IsPromoted false.
        enemyToObject[entityId] = objectId;

        Debug.Log($"[GridEnemyRoster] Promoted '{objectId}' → '{entityId}' ({characterId}, {model.hp}/{model.maxHp} hp)");
        return entityId;
    }

    /// <summary>
    /// Enemy stat model (design §2.7): the Enemies-team base profile, marked hostile, with
    /// the placement's <c>baseStats</c> applied unless it is a disguised creature. Kit: the
    /// catalog actions up to <see cref="PromotionActionTier"/>, composed with the
    /// placement's equipment. HP starts full.
    /// </summary>
    private CombatantModel BuildEnemyModel(string enemyId, CharacterId characterId, RoomObject authoring)
    {
        // model.hostile is set true, which ColorFor treats as red whatever the id.
        CombatantModel model = CombatantCatalog.GetBase(characterId, Team.Enemies);
        model.Id = enemyId;
        model.hostile = true;

        // A disguised creature keeps the base profile's stats.
        bool seededTodStats = authoring.baseStats != null && !authoring.IsDisguisedCreature;
        if (seededTodStats)
        {
            foreach (var stat in authoring.baseStats)
                model.SetBaseStat(stat.Key, stat.Value);
        }

        var offered = CombatantCatalog.GetActionsThroughLevel(characterId, PromotionActionTier(model));
        model.availableActions = PlayerActionKitService.ComposeCatalogKit(
            characterId, offered, authoring.equipment);

        // HP is set after the stats, so a changed max HP still starts the enemy at full health.
        model.hp = model.maxHp;
        return model;
    }

    /// <summary>
    /// The action tier a promoted enemy gates its catalog on: its strongest stat bonus
    /// across Strength, Speed, Wisdom and Charisma, never below 1.
    /// </summary>
    public static int PromotionActionTier(CombatantModel model)
    {
        if (model == null)
            return 1;

        var coordinates = new[] { CharacterStat.Strength, CharacterStat.Speed,
            CharacterStat.Wisdom, CharacterStat.Charisma };
        int best = 0;
        foreach (var coordinate in coordinates)
            best = System.Math.Max(best, StatBonusCalculator.ComputeStatBonus(model, coordinate));
        // Example: best bonuses of 0, 2, -1 and 1 give tier 2; all non-positive bonuses give tier
        // 1.
        return System.Math.Max(1, best);
    }

    /// <summary>
    /// One enemy out of combat: roster, stats, logic cell, footprint, flying flag,
    /// movement registry, overworld visual and relay copy.
    /// </summary>
    public void RemoveEnemy(string enemyId)
    {
        // Unknown or already-removed ids do nothing, so calling this twice is harmless.
        if (!enemyToObject.Remove(enemyId))
            return;

        gridManager?.Logic?.RemovePlayerPosition(enemyId);
        // Footprint and flying are reset to defaults so a reused id does not inherit them.
        gridManager?.Logic?.SetEntityFootprint(enemyId, 1, 1);
        gridManager?.Logic?.SetEntityFlying(enemyId, false);
        gridManager?.CharacterVisuals?.SetEntityVisualFootprint(enemyId, 1, 1);
        playerController.UnregisterHostEntity(enemyId);
        gridManager?.CharacterVisuals?.DespawnPlayerVisual(enemyId);
        communicator.RemoveCharacter(enemyId);
        // Stats are unregistered last, after every other system has dropped the id.
        stats.UnregisterEntity(enemyId);
    }

    /// <summary>
    /// Demote every surviving enemy back to its placed RoomObject, rebuilt from its
    /// authoring data (ephemeral combat state doesn't survive). Dead enemies stay in the
    /// roster untouched.
    /// </summary>
    public void DemoteSurvivorsToObjects()
    {
        // A copy of the keys is iterated because RemoveEnemy changes the dictionary.
        foreach (var enemyId in new List<string>(enemyToObject.Keys))
        {
            // Dead enemies keep their roster entry and stats, so nothing restores their object and
            // the kill stays.
            if (!stats.IsAlive(enemyId))
                continue;

            string objectId = enemyToObject[enemyId];
            var authoring = gridManager?.FindRoomObjectById(objectId);
            var logic = gridManager?.Logic;
            // Without authoring data or logic the enemy is still removed, just with no object put
            // back.
            if (authoring != null && logic != null)
            {
                logic.SetObject(RoomObjectStateFactory.BuildRoomObjectState(authoring));
                Debug.Log($"[GridEnemyRoster] Demoted surviving enemy '{enemyId}' back to object '{objectId}'");
            }

            RemoveEnemy(enemyId);
        }
    }

    /// <summary>Remove every roster enemy (session-level cleanup).</summary>
    public void Clear()
    {
        foreach (var enemyId in new List<string>(enemyToObject.Keys))
            RemoveEnemy(enemyId);
    }

    private void HandleEntityChanged(string entityId, CombatantModel model, StatsService.ChangeKind kind)
    {
        // Host mirrors roster enemy HP to the relay shadow so the client replica
        // (design §5.2) shows the same HP as the host visual.
        if (kind != StatsService.ChangeKind.HpChanged && kind != StatsService.ChangeKind.MaxHpChanged)
            return;

        // Only roster enemies are mirrored; other entities' HP changes are not sent here.
        if (!enemyToObject.ContainsKey(entityId))
            return;

        communicator.SetCharacterHp(entityId, model.hp, model.maxHp);
    }

    public void Dispose()
    {
        stats.OnEntityChanged -= HandleEntityChanged;
    }
}
