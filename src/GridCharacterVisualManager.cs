using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Owns spawning and lifecycle of GridCharacterVisual instances for players and room characters.
/// </summary>
public class GridCharacterVisualManager
{
    readonly GridCoordinateConverter coordinates;
    readonly Func<Transform> playersContainerProvider;
    readonly Func<Transform> roomContainerProvider;

    Camera billboardCamera;
    public Camera BillboardCamera => billboardCamera;

    /// <summary>Player GridCharacterVisual components, keyed by entity ID (persist across rooms).</summary>
    readonly Dictionary<string, GridCharacterVisual> playerVisuals = new Dictionary<string, GridCharacterVisual>();

    /// <summary>Room-scoped pawns keyed by room object id.</summary>
    readonly Dictionary<string, GridCharacterVisual> roomCharacterVisuals = new Dictionary<string, GridCharacterVisual>();

    /// <summary>Per-entity visual footprint, keyed by entity/room-object id. 1×1 entries are never stored.</summary>
    readonly Dictionary<string, (int width, int height)> visualFootprints = new Dictionary<string, (int, int)>();

    public GridCharacterVisualManager(
        GridCoordinateConverter coordinates,
        Func<Transform> playersContainerProvider,
        Func<Transform> roomContainerProvider)
    {
        this.coordinates = coordinates;
        this.playersContainerProvider = playersContainerProvider;
        this.roomContainerProvider = roomContainerProvider;
    }

    /// <summary>Spawns player visuals using their spawn points from room data.</summary>
    public void SpawnPlayerVisuals(GridPrefabService prefabService, Dictionary<string, CharacterId> players, System.Collections.Generic.IReadOnlyList<SpawnPoint> spawnPoints)
    {
        // Index into spawnPoints follows the dictionary's enumeration order, so which player gets
        // which spawn point is whatever order the dictionary yields.
        int i = 0;
        foreach (KeyValuePair<string, CharacterId> kvp in players)
        {
            // Players beyond the supplied spawn points, or every player when spawnPoints is null,
            // all land on tile (5, 5) and overlap.
            int px = 5, py = 5;
            if (spawnPoints != null && i < spawnPoints.Count)
            {
                px = spawnPoints[i].x;
                py = spawnPoints[i].y;
            }

            SpawnCharacterVisual(prefabService, kvp.Key, kvp.Value, px, py, isRoomScoped: false);
            i++;
        }

        Debug.Log($"[GridCharacterVisualManager] Spawned {players.Count} player visuals");
    }

    /// <summary>Spawns player visuals at explicit entity tile positions.</summary>
    public void SpawnPlayerVisualsAtPositions(
        GridPrefabService prefabService,
        IReadOnlyDictionary<string, Player> players,
        Dictionary<string, (int x, int y, string facing)> positions)
    {
        foreach (KeyValuePair<string, Player> kvp in players)
        {
            // Players with no entry in positions get no visual at all, yet the log below still
            // reports the full players.Count.
            if (positions.TryGetValue(kvp.Key, out var pos))
            {
                SpawnCharacterVisual(prefabService, kvp.Key, kvp.Value.Character, pos.x, pos.y, isRoomScoped: false, equipment: kvp.Value.Equipment);
            }
        }

        Debug.Log($"[GridCharacterVisualManager] Spawned {players.Count} player visuals at explicit positions");
    }

    /// <summary>Spawns a single GridCharacterVisual at a tile position.</summary>
    public GridCharacterVisual SpawnCharacterVisual(GridPrefabService prefabService, string entityId, CharacterId characterId, int gridX, int gridY, bool isRoomScoped = true, PlayerEquipment equipment = null, AuthoredCharacterLook authoredLook = null, string facing = null)
    {
        GameObject prefab = prefabService.GetCharacterVisualPrefab();
        if (prefab == null)
        {
            Debug.LogWarning($"[GridCharacterVisualManager] GridCharacterVisual prefab not available for '{entityId}'");
            return null;
        }

        // The footprint must be recorded before VisualWorldPosition runs, otherwise a multi-cell
        // character would spawn at the single-cell position.
        var presence = CharacterGridPresence.For(characterId);
        // Single-cell presences leave any footprint already stored for this id untouched.
        if (presence.IsMultiCell)
        {
            SetEntityVisualFootprint(entityId, presence.FootprintWidth, presence.FootprintHeight);
        }

        Vector3 spawnPos = VisualWorldPosition(entityId, gridX, gridY);
        Quaternion spawnRot = Quaternion.identity;

        // Spawned at the world position first and reparented with worldPositionStays, so the
        // figure keeps its spot whatever the container's transform is.
        GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPos, spawnRot);
        go.name = $"GridChar_{entityId}";

        if (isRoomScoped)
        {
            MoveToRoomContainer(go);
        }
        else
        {
            // Player visual: move to the players container
            Transform playerContainer = playersContainerProvider?.Invoke();
            // With no players container the visual stays at the scene root and is still tracked.
            if (playerContainer != null)
            {
                go.transform.SetParent(playerContainer, true);
            }
        }

        GridCharacterVisual visual = go.GetComponent<GridCharacterVisual>();
        // A prefab without the component still gets a GameObject, and null is stored under the id;
        // lookups elsewhere skip null entries but the object is never destroyed through them.
        if (visual != null)
        {
            visual.Initialize(entityId, characterId, equipment, authoredLook);
            visual.PlayIdle();
            // Companions read as part of the party, not as other players, so they never get an outline.
            bool outlineEnabled = !isRoomScoped && !CompanionPartyManager.IsCompanionId(entityId);
            visual.SetCharacterOutline(outlineEnabled ? Color.white : Color.clear);
            if (presence.HasShadowOverride)
            {
                visual.SetShadowScale(presence.ShadowCellsWide, presence.ShadowCellsDeep);
            }
            // A visual spawned before SetCamera picks the camera up later when SetCamera loops
            // over the dictionaries.
            if (billboardCamera != null)
                visual.SetBillboardCamera(billboardCamera);
            visual.ApplyAuthoredFacing(facing);
        }

        if (isRoomScoped)
        {
            // Spawning again with an existing id overwrites the entry without destroying the
            // earlier GameObject.
            roomCharacterVisuals[entityId] = visual;
        }
        else
        {
            playerVisuals[entityId] = visual;
        }

        return visual;
    }

    /// <summary>
    /// Records the footprint for an entity's visual.
    /// Sizes of 1×1 are the grid default and fall back to the single-cell layout.
    /// </summary>
    public void SetEntityVisualFootprint(string entityId, int width, int height)
    {
        if (string.IsNullOrEmpty(entityId))
            return;

        // Any size with both sides at most 1 (including 0 or negative) counts as single-cell and
        // clears the stored footprint.
        if (width <= 1 && height <= 1)
        {
            visualFootprints.Remove(entityId);
            return;
        }

        visualFootprints[entityId] = (width, height);
    }

    Vector3 VisualWorldPosition(string entityId, int x, int y)
    {
        if (visualFootprints.TryGetValue(entityId, out var footprint))
            return coordinates.GridToWorldObject(x, y, footprint.width, footprint.height) + Vector3.up * GridWorldLayout.CharacterVisualOffset.y;
        return coordinates.GridToWorldCharacter(x, y);
    }

    /// <summary>Updates a player visual's world position (snap, no animation).</summary>
    public void UpdatePlayerVisualPosition(string playerId, int x, int y)
    {
        if (!playerVisuals.TryGetValue(playerId, out GridCharacterVisual visual) || visual == null)
            return;

        visual.SetWorldPosition(VisualWorldPosition(playerId, x, y));
    }

    /// <summary>Animates a player visual toward its logical grid position (visual catches up).</summary>
    public void AnimatePlayerVisualPosition(string playerId, int x, int y, float duration, int speed, bool playIdleOnArrival)
    {
        if (!playerVisuals.TryGetValue(playerId, out GridCharacterVisual visual) || visual == null)
            return;

        visual.MoveTo(VisualWorldPosition(playerId, x, y), duration, speed, playIdleOnArrival);
    }

    /// <summary>Orients a player visual towards a tile about to be entered (face turn).</summary>
    public void SetPlayerFacingTowardsGridPosition(string playerId, int x, int y)
    {
        if (!playerVisuals.TryGetValue(playerId, out GridCharacterVisual visual) || visual == null)
            return;

        // Facing always aims at the single-cell character position, even for multi-cell visuals.
        visual.SetFacingDirectionTowardsTargetPosition(coordinates.GridToWorldCharacter(x, y));
    }

    /// <summary>Returns a player visual to idle when it stands still.</summary>
    public void PlayPlayerIdle(string playerId)
    {
        if (!playerVisuals.TryGetValue(playerId, out GridCharacterVisual visual) || visual == null)
            return;

        visual.StopMove();
        visual.PlayIdle();
    }

    /// <summary>
    /// Re-asserts idle after the destination snap.
    /// </summary>
    public void SettlePlayerIdle(string playerId)
    {
        if (!playerVisuals.TryGetValue(playerId, out GridCharacterVisual visual) || visual == null)
            return;

        visual.PlayIdle();
    }

    /// <summary>Sets billboard camera on all active character visuals.</summary>
    public void SetCamera(Camera cam)
    {
        billboardCamera = cam;

        foreach (var kvp in playerVisuals)
        {
            if (kvp.Value != null)
                kvp.Value.SetBillboardCamera(cam);
        }

        foreach (var kvp in roomCharacterVisuals)
        {
            if (kvp.Value != null)
                kvp.Value.SetBillboardCamera(cam);
        }
    }

    /// <summary>Despawns a room-scoped character visual.</summary>
    public void DespawnRoomCharacterVisual(string roomObjectId)
    {
        if (!roomCharacterVisuals.TryGetValue(roomObjectId, out GridCharacterVisual visual))
            return;

        // The entry is removed even when the Unity object is already destroyed, so stale keys do
        // not linger.
        roomCharacterVisuals.Remove(roomObjectId);

        if (visual != null)
        {
            SyretecObjectUtil.DestroySafely(visual.gameObject);
        }
    }

    /// <summary>Gets a room-scoped NPC character visual by room object ID.</summary>
    public bool TryGetRoomCharacterVisual(string roomObjectId, out GridCharacterVisual visual)
    {
        if (roomCharacterVisuals.TryGetValue(roomObjectId, out visual) && visual != null)
            return true;

        visual = null;
        return false;
    }

    /// <summary>
    /// Moves a room pawn onto an entity key, in place, carrying its footprint along.
    /// Returns null when absent, otherwise the visual for optional repositioning.
    /// </summary>
    public GridCharacterVisual PromoteRoomCharacterToEntity(string roomObjectId, string entityId)
    {
        if (!roomCharacterVisuals.TryGetValue(roomObjectId, out GridCharacterVisual visual) || visual == null)
            return null;

        // The pawn leaves the room dictionary, so ClearRoomScoped no longer forgets it; it is
        // still parented under the room container unless the caller reparents it.
        roomCharacterVisuals.Remove(roomObjectId);
        // Only a stored footprint moves; a 1×1 pawn leaves no entry to carry.
        if (visualFootprints.TryGetValue(roomObjectId, out var footprint))
        {
            visualFootprints.Remove(roomObjectId);
            visualFootprints[entityId] = footprint;
        }
        visual.SetEntityId(entityId);
        playerVisuals[entityId] = visual;
        return visual;
    }

    /// <summary>Tests-only: inject a player visual without spawning a prefab.</summary>
    internal void RegisterPlayerVisualForTests(string playerId, GridCharacterVisual visual) => playerVisuals[playerId] = visual;

    /// <summary>Tests-only: inject a room pawn visual without spawning a prefab.</summary>
    internal void RegisterRoomCharacterVisualForTests(string roomObjectId, GridCharacterVisual visual) => roomCharacterVisuals[roomObjectId] = visual;

    /// <summary>Gets a player visual by player ID.</summary>
    public bool TryGetPlayerVisual(string playerId, out GridCharacterVisual visual)
    {
        if (playerVisuals.TryGetValue(playerId, out visual) && visual != null)
            return true;

        visual = null;
        return false;
    }

    /// <summary>
    /// Resolves a speaker key to a live visual. Room-object ids are tried first, then
    /// player entity ids; empty or unknown keys resolve to nothing.
    /// </summary>
    public bool TryGetSpeakerVisual(string speakerId, out GridCharacterVisual visual)
    {
        visual = null;
        if (string.IsNullOrEmpty(speakerId))
            return false;
        // When an id exists in both dictionaries, the room pawn wins.
        return TryGetRoomCharacterVisual(speakerId, out visual) || TryGetPlayerVisual(speakerId, out visual);
    }

    /// <summary>Speaker keys with a live room or player visual (room-object ids first).</summary>
    public List<string> SpeakerIds()
    {
        var ids = new List<string>(roomCharacterVisuals.Count + playerVisuals.Count);
        foreach (var kvp in roomCharacterVisuals)
        {
            if (kvp.Value != null) ids.Add(kvp.Key);
        }
        foreach (var kvp in playerVisuals)
        {
            if (kvp.Value != null) ids.Add(kvp.Key);
        }
        return ids;
    }

    /// <summary>
    /// Collects live player visuals for batch effects, in the given order; entity ids
    /// without a visual are skipped.
    /// </summary>
    public List<GridCharacterVisual> GetPlayerVisuals(IEnumerable<string> entityIds)
    {
        var visuals = new List<GridCharacterVisual>();
        if (entityIds == null)
            return visuals;

        foreach (string entityId in entityIds)
        {
            if (TryGetPlayerVisual(entityId, out GridCharacterVisual visual))
                visuals.Add(visual);
        }
        return visuals;
    }

    /// <summary>Enables or disables the crouch pose on a player visual.</summary>
    public void SetCharacterSneaking(string entityId, bool sneaking)
    {
        if (TryGetPlayerVisual(entityId, out GridCharacterVisual visual))
            visual.SetSneaking(sneaking, 0.25f);
    }

    /// <summary>Applies equipped items to a player visual; unknown ids are ignored.</summary>
    public void RefreshCosmetics(string playerId, PlayerEquipment equipment)
    {
        if (TryGetPlayerVisual(playerId, out GridCharacterVisual visual))
            visual.RefreshCosmetics(equipment);
    }

    /// <summary>Rebinds a player's visual to the current run stats.</summary>
    public void RefreshStatsBinding(string playerId, StatsService stats)
    {
        if (TryGetPlayerVisual(playerId, out GridCharacterVisual visual))
            visual.BindStats(stats);
    }

    /// <summary>Gets a snapshot of current player visual world positions (for animating together).</summary>
    public Dictionary<string, Vector3> GetPlayerVisualWorldPositions()
    {
        var positions = new Dictionary<string, Vector3>();
        foreach (var kvp in playerVisuals)
        {
            if (kvp.Value != null)
                positions[kvp.Key] = kvp.Value.transform.position;
        }
        return positions;
    }

    /// <summary>Animates player visuals to target world positions simultaneously. ledgeFor, when given, may return a ledge for a hop; such a hop is lengthened by the ledge time and shaped by the ledge.</summary>
    public void AnimatePlayerVisualsTo(Dictionary<string, Vector3> targets, float duration, bool playIdleOnArrival, System.Func<Vector3, Vector3, GridStepArc.Ledge?> ledgeFor = null)
    {
        foreach (var kvp in targets)
        {
            if (playerVisuals.TryGetValue(kvp.Key, out GridCharacterVisual visual) && visual != null)
            {
                Vector3 from = visual.transform.position;
                GridStepArc.Ledge? ledge = ledgeFor?.Invoke(from, kvp.Value);
                // Only hops that get a ledge are lengthened; the extra time comes from the height
                // difference between start and target.
                float climbRead = ledge.HasValue ? GridStepArc.LedgeSeconds(from.y, kvp.Value.y) : 0f;
                visual.MoveTo(kvp.Value, duration + climbRead, speed: 1, playIdleOnArrival: playIdleOnArrival, ledge: ledge);
            }
        }
    }

    /// <summary>Immediately snaps player visuals to their logical world positions.</summary>
    public void ForceSnapPlayerVisuals(Dictionary<string, Vector3> targets, bool playIdleAnimation = true)
    {
        foreach (var kvp in targets)
        {
            if (playerVisuals.TryGetValue(kvp.Key, out GridCharacterVisual visual) && visual != null)
            {
                visual.SetWorldPosition(kvp.Value);
                if (playIdleAnimation)
                    visual.PlayIdle();
            }
        }
    }

    /// <summary>True when all player visuals have finished their movement animation.</summary>
    public bool AreAllPlayerVisualsIdle()
    {
        foreach (var kvp in playerVisuals)
        {
            // Destroyed or null entries count as idle, so an empty dictionary reports true.
            if (kvp.Value != null && kvp.Value.IsMoving)
                return false;
        }
        return true;
    }

    /// <summary>Forgets all room-scoped visuals when map changes.</summary>
    public void ClearRoomScoped()
    {
        // Footprints recorded for room object ids are not cleared here and stay keyed by those
        // ids.
        roomCharacterVisuals.Clear();
        // Room-scoped visuals are children of the room container and go with it,
        // so they are not destroyed here.
    }

    /// <summary>
    /// Shows or hides a player visual; hiding first lands any in-flight step.
    /// </summary>
    public void SetPlayerVisualHidden(string entityId, bool hidden)
    {
        if (!playerVisuals.TryGetValue(entityId, out GridCharacterVisual visual) || visual == null)
            return;

        // A held mid-step pose drops with the body that is about to vanish.
        if (hidden)
            visual.LandInFlightStep();

        visual.gameObject.SetActive(!hidden);
    }

    /// <summary>
    /// Moves a player visual from one entity key to another.
    /// </summary>
    public void RekeyPlayerVisual(string oldEntityId, string newEntityId)
    {
        // An existing visual under newEntityId is overwritten without being destroyed; a stored
        // footprint moves along with the visual.
        if (string.IsNullOrEmpty(oldEntityId) || string.IsNullOrEmpty(newEntityId) || !playerVisuals.TryGetValue(oldEntityId, out GridCharacterVisual visual)) return;
        playerVisuals.Remove(oldEntityId);
        playerVisuals[newEntityId] = visual;
        if (visualFootprints.TryGetValue(oldEntityId, out var footprint))
        {
            visualFootprints.Remove(oldEntityId);
            visualFootprints[newEntityId] = footprint;
        }
    }

    /// <summary>Despawns one player's visual; the others stay in the world.</summary>
    public void DespawnPlayerVisual(string entityId)
    {
        if (!playerVisuals.TryGetValue(entityId, out GridCharacterVisual visual))
            return;

        playerVisuals.Remove(entityId);
        if (visual != null)
        {
            SyretecObjectUtil.DestroySafely(visual.gameObject);
        }
    }

    /// <summary>Despawns all player visuals.</summary>
    public void DespawnPlayers()
    {
        foreach (var kvp in playerVisuals)
        {
            if (kvp.Value != null)
            {
                SyretecObjectUtil.DestroySafely(kvp.Value.gameObject);
            }
        }
        // Cleared after the loop, because removing entries while enumerating the dictionary would
        // throw.
        playerVisuals.Clear();
    }

    void MoveToRoomContainer(GameObject go)
    {
        Transform container = roomContainerProvider?.Invoke();
        if (container != null)
        {
            go.transform.SetParent(container, true);
        }
    }
}
