using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Host-side runner for the declarative world effects (room events, portals):
    /// applies a described effect against the live grid. Host-only, mutates
    /// authoritative state.
    ///
    /// Spawned objects get an <c>effect_</c>-prefixed id with a running counter.
    /// </summary>
    public class GridWorldEffectHandler : IGridWorldEffectHandler
    {
        // Maximum ring distance searched around the source for a free cell.
        private const int SpawnSearchRadius = 3;

        private readonly IGridGameContext game;
        private readonly GridManager gridManager;
        private readonly GridEnterableExitCoordinator enterableCoordinator;
        private readonly Func<string, bool> forcePartyTransition;
        private readonly Func<GridPileCoordinator> pileCoordinator;
        private readonly Action<string, string> sayAloud;
        /// <summary>
        /// Only ever incremented, so spawned ids from this handler never repeat for its lifetime;
        /// the first id of a prefix ends in _1 because the increment happens before formatting.
        /// </summary>
        private int spawnCounter;

        public GridWorldEffectHandler(
            IGridGameContext game,
            GridManager gridManager,
            GridEnterableExitCoordinator enterableCoordinator,
            Func<string, bool> forcePartyTransition,
            Func<GridPileCoordinator> pileCoordinator = null,
            Action<string, string> sayAloud = null)
        {
            this.game = game;
            this.gridManager = gridManager;
            this.enterableCoordinator = enterableCoordinator;
            this.forcePartyTransition = forcePartyTransition;
            // May be null; GiveItem then passes a null pile coordinator to the grant service.
            this.pileCoordinator = pileCoordinator;
            // May be null; ForceSay then does nothing for any player but still logs.
            this.sayAloud = sayAloud;
        }

        // ==================== SpawnItem ====================

        /// <summary>
        /// Drops a smashable treasure chest holding the item near the source object.
        /// </summary>
        public void SpawnItem(string itemId, int quantity, string sourceObjectId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                Debug.LogWarning("[GridWorldEffectHandler] SpawnItem with no itemId; skipping");
                return;
            }
            // Checked before any cell search, so an unknown item never consumes a spawn id or
            // places a chest.
            if (ItemCatalog.Get(itemId) == null)
            {
                Debug.LogWarning($"[GridWorldEffectHandler] SpawnItem: unknown item '{itemId}'; skipping");
                return;
            }

            // Event chests may drop on the source cell.
            var cell = FindSpawnCell(sourceObjectId, allowSourceFootprint: true);
            if (cell == null)
            {
                Debug.LogWarning($"[GridWorldEffectHandler] SpawnItem: no free cell near '{sourceObjectId}'");
                return;
            }

            // The quantity is clamped to at least 1, so zero or negative requests still put one
            // item in the chest while the log line below prints the raw quantity.
            var chest = new RoomObject
            {
                id = NextSpawnId("effect_chest"),
                type = "container",
                prefab = "Shared/Chest",
                pos = new[] { cell.Value.x, cell.Value.y },
                facing = "S",
                items = new List<ItemEntry> { new ItemEntry { itemKey = itemId, qty = Math.Max(1, quantity) } },
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "open", focus = false } },
            };
            // Applied before spawning so the spawned chest is created already smashable.
            TreasureChests.MakeSmashable(chest);

            // The result is not awaited, so the chest may not exist in the grid yet when this
            // method returns.
            gridManager.RoomObjects.SpawnAuthoredObjectAsync(chest);
            Debug.Log($"[GridWorldEffectHandler] Spawned chest '{chest.id}' with {quantity}x {itemId} at ({cell.Value.x},{cell.Value.y})");
        }

        // ==================== SpawnNpcs ====================

        /// <summary>
        /// Places <paramref name="count"/> copies of an NPC near the source object. The
        /// characterId must name a CharacterId. Placement stays off the source cell.
        /// </summary>
        public void SpawnNpcs(string characterId, int count, string dialogueId, string sourceObjectId)
        {
            // Only validates the name; the raw string, not the parsed value, is stored on the NPC.
            // A count of zero or less spawns nothing but still logs.
            if (!Enum.TryParse<CharacterId>(characterId, out _))
            {
                Debug.LogWarning($"[GridWorldEffectHandler] SpawnNpcs: unknown characterId '{characterId}'; skipping");
                return;
            }

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Each search runs fresh, so it relies on the previous NPC already occupying its
                // cell; it stops at the first failure, and the log then reports fewer than
                // requested.
                var cell = FindSpawnCell(sourceObjectId, allowSourceFootprint: false);
                if (cell == null) break;

                var npc = new RoomObject
                {
                    id = NextSpawnId("effect_npc"),
                    type = "npc",
                    characterId = characterId,
                    pos = new[] { cell.Value.x, cell.Value.y },
                    facing = "S",
                    dialogueId = string.IsNullOrEmpty(dialogueId) ? null : dialogueId,
                    actions = string.IsNullOrEmpty(dialogueId)
                        ? null
                        : new List<RoomObjectAction> { new RoomObjectAction { id = "talk", focus = false } },
                };
                gridManager.RoomObjects.SpawnAuthoredObjectAsync(npc);
                spawned++;
            }
            Debug.Log($"[GridWorldEffectHandler] Spawned {spawned}/{count} '{characterId}' NPC(s) near '{sourceObjectId}'");
        }

        // ==================== GiveGold / GiveItem / ForceSay ====================

        /// <summary>
        /// Adds gold to each listed player that is present in the game, through
        /// IGridGameContext.PlayerInventory.
        /// </summary>
        public void GiveGold(IReadOnlyList<string> playerIds, int amount)
        {
            // Zero or negative amounts are ignored rather than clamped, unlike item quantities.
            if (playerIds == null || playerIds.Count == 0 || amount <= 0) return;

            int granted = 0;
            foreach (string playerId in playerIds)
            {
                // Ids that are not in the game or map to a null player are skipped silently;
                // duplicate ids in the list are granted again.
                if (game.Players == null || !game.Players.TryGetValue(playerId, out Player player) || player == null) continue;
                game.PlayerInventory.Add(playerId, "Gold", amount, true);
                granted++;
            }
            // Nothing is logged when no listed player was present.
            if (granted == 0) return;
            Debug.Log($"[GridWorldEffectHandler] Granted {amount} gold to {granted} player(s)");
        }

        /// <summary>
        /// Grants the item to each listed player that is present in the game, through
        /// the shared GridItemGrantService.GrantEntry.
        /// </summary>
        public void GiveItem(IReadOnlyList<string> playerIds, string itemId, int quantity)
        {
            if (playerIds == null || playerIds.Count == 0) return;
            if (string.IsNullOrEmpty(itemId) || ItemCatalog.Get(itemId) == null)
            {
                Debug.LogWarning($"[GridWorldEffectHandler] GiveItem: unknown item '{itemId}'; skipping");
                return;
            }

            // One shared entry is passed to every grant, and its quantity is at least 1.
            var entry = new ItemEntry { itemKey = itemId, qty = Math.Max(1, quantity) };
            int granted = 0;
            foreach (string playerId in playerIds)
            {
                if (game.Players == null || !game.Players.TryGetValue(playerId, out Player player) || player == null) continue;
                // The pile coordinator is resolved again for each player, so it may change between
                // grants.
                GridItemGrantService.GrantEntry(game, gridManager, pileCoordinator?.Invoke(), playerId, entry);
                granted++;
            }
            if (granted == 0) return;
            Debug.Log($"[GridWorldEffectHandler] Granted {entry.qty}x {itemId} to {granted} player(s)");
        }

        /// <summary>
        /// Makes each listed player say the text, through the injected say callback.
        /// </summary>
        public void ForceSay(IReadOnlyList<string> playerIds, string text)
        {
            if (playerIds == null || playerIds.Count == 0 || string.IsNullOrWhiteSpace(text)) return;
            foreach (string playerId in playerIds)
                sayAloud?.Invoke(playerId, text);
            // The count is the list length, including players the callback may have ignored.
            Debug.Log($"[GridWorldEffectHandler] ForceSay \"{text}\" for {playerIds.Count} player(s)");
        }

        // ==================== TeleportParty ====================

        /// <summary>
        /// Party hop to another section through the injected party-transition callback.
        /// </summary>
        public void TeleportParty(string targetSectionId)
        {
            if (string.IsNullOrEmpty(targetSectionId))
            {
                Debug.LogWarning("[GridWorldEffectHandler] TeleportParty with no targetSectionId; skipping");
                return;
            }
            // A missing callback counts as failure and is logged the same way as a refused
            // transition.
            if (!(forcePartyTransition?.Invoke(targetSectionId) ?? false))
                Debug.LogWarning($"[GridWorldEffectHandler] TeleportParty to '{targetSectionId}' could not start");
        }

        // ==================== OpenPortal ====================

        /// <summary>
        /// Spawns + opens a portal that puts the party into another section, reusing the
        /// existing portal-exit machinery (Enterable + LeadsTo). arrivalCell, when given,
        /// is registered as the portal's arrival cell in the target section.
        /// </summary>
        public void OpenPortal(string sourceObjectId, string targetSectionId, (int x, int y)? arrivalCell)
        {
            // Anchored at the source object's footprint center (not FindSpawnCell).
            var cell = SourceFootprintCenter(sourceObjectId);
            if (cell == null)
            {
                Debug.LogWarning($"[GridWorldEffectHandler] OpenPortal: source object '{sourceObjectId}' not found");
                return;
            }
            // The id derives from the source object alone, so repeat casts from the same source
            // reopen one portal instead of stacking new ones.
            OpenPortalAtCell(cell.Value, targetSectionId, arrivalCell, "portal_effect_" + sourceObjectId);
        }

        /// <summary>
        /// Cell-shaped core of OpenPortal: opens the portal with the given id at the
        /// cell, spawning it when it does not exist yet.
        /// </summary>
        public void OpenPortalAtCell((int x, int y) cell, string targetSectionId, (int x, int y)? arrivalCell, string portalId)
        {
            if (string.IsNullOrEmpty(targetSectionId) || string.IsNullOrEmpty(portalId))
            {
                Debug.LogWarning("[GridWorldEffectHandler] OpenPortalAtCell with no targetSectionId/portalId; skipping");
                return;
            }

            var logic = gridManager?.Logic;
            // Without grid logic the portal silently does nothing.
            if (logic == null) return;

            // Re-casting the same portalId reopens the existing portal in place.
            if (logic.TryGetObject(portalId, out var existing))
            {
                // A reopened portal keeps its original cell and leadsTo; only the open and
                // enterable flags are set here.
                existing.IsOpen = true;
                existing.Enterable = true;
            }
            else
            {
                // A missing template is tolerated, and the portal then has a null prefab.
                ObjectTemplateCatalog.Instance.TryGetTemplate("portal", out RoomObject template);
                var portal = new RoomObject
                {
                    id = portalId,
                    type = "portal",
                    prefab = template != null ? template.prefab : null,
                    pos = new[] { cell.x, cell.y },
                    enterable = true,
                    leadsTo = targetSectionId,
                };
                gridManager.RoomObjects.SpawnAuthoredObjectAsync(portal);
                // This only takes effect if the spawn registered the object synchronously;
                // otherwise the open state stays as the template defaults.
                if (logic.TryGetObject(portalId, out var state)) // sync template-defaulted open state
                {
                    state.IsOpen = true;
                    state.Enterable = true;
                }
            }

            // An explicit arrival cell overrides the portal's default arrival.
            if (arrivalCell.HasValue)
                enterableCoordinator?.RegisterRuntimeLink(portalId, targetSectionId, arrivalCell.Value);

            Debug.Log($"[GridWorldEffectHandler] Opened portal '{portalId}' -> '{targetSectionId}' at ({cell.x},{cell.y})");
        }

        // ==================== Shared cell search ====================

        private string NextSpawnId(string prefix) => $"{prefix}_{++spawnCounter}";

        /// <summary>The source object's footprint center cell (integer division — for
        /// even sizes the lower-left of the two central cells), or null when unfound.</summary>
        private (int x, int y)? SourceFootprintCenter(string sourceObjectId)
        {
            var logic = gridManager?.Logic;
            if (logic == null || string.IsNullOrEmpty(sourceObjectId)) return null;
            if (!logic.TryGetObject(sourceObjectId, out var source) || source.Pos == null || source.Pos.Length < 2)
                return null;

            int footprintW = source.Size != null && source.Size.Length >= 1 ? Math.Max(1, source.Size[0]) : 1;
            int footprintH = source.Size != null && source.Size.Length >= 2 ? Math.Max(1, source.Size[1]) : 1;
            // Example: pos (4,6) with size 3x2 gives (5,7).
            return (source.Pos[0] + footprintW / 2, source.Pos[1] + footprintH / 2);
        }

        /// <summary>
        /// Spiral outward from the source object's center cell for a walkable cell with
        /// no player and no object on it. allowSourceFootprint: a cell whose only objects
        /// are the source object itself may be returned.
        /// </summary>
        private (int x, int y)? FindSpawnCell(string sourceObjectId, bool allowSourceFootprint)
        {
            var logic = gridManager?.Logic;
            if (logic == null) return null;

            // An unknown or removed source falls back to the room center, so spawns still happen
            // but away from the event.
            var anchor = SourceFootprintCenter(sourceObjectId) ?? FallbackRoomCenter();
            if (anchor == null) return null;

            // Radius 0 checks the anchor cell itself; radius 3 covers at most a 7x7 block (49
            // cells).
            for (int radius = 0; radius <= SpawnSearchRadius; radius++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // Cells with an absolute offset below the radius were already checked on
                        // earlier rings.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius) continue; // ring perimeter only

                        int gx = anchor.Value.x + dx, gy = anchor.Value.y + dy;
                        if (!logic.IsInBounds(gx, gy)) continue;
                        if (!logic.IsWalkable(gx, gy)) continue;
                        if (logic.IsOccupiedByPlayer(gx, gy, null)) continue;

                        bool free = true;
                        foreach (var objAt in logic.GetObjectsAt(gx, gy))
                            if (!allowSourceFootprint || objAt.Id != sourceObjectId) { free = false; break; }
                        if (!free) continue;

                        return (gx, gy);
                    }
                }
            }
            return null;
        }

        private (int x, int y)? FallbackRoomCenter()
        {
            var logic = gridManager?.Logic;
            // Integer halves: a 9x6 room gives (4,3).
            return logic == null ? null : (logic.Width / 2, logic.Height / 2);
        }
    }
}
