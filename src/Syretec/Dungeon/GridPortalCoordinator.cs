/*
 * Lets each caster keep up to two portal endpoints on the grid, pair them, move players between
 * them and report each caster's pair to the network. TryPlacePortal checks the cell, adds an
 * endpoint to the caster's pair (or replaces a pair that is already linked), spawns its object and
 * links the pair when the second endpoint arrives. HandlePlayerArrivedAtCell teleports within a
 * section, while cross-section travel is left to GridEnterableExitCoordinator. OnRoomLoaded
 * rebuilds endpoints, link flags and runtime links for the loaded section after OnRoomUnloading
 * cleared the links, then plays the arrival reaction recorded by NotifyPendingArrival.
 * pairsByCaster and pendingArrivalCell carry this state between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// The Portal item's network-aware end: places a caster's two portal endpoints,
    /// links them once both exist, teleports players between linked endpoints and
    /// publishes each caster's pair status.
    /// </summary>
    public class GridPortalCoordinator
    {
        /// <summary>RoomObject.Type used for placed portals.</summary>
        public const string PortalType = "portal";

        private readonly GridManager gridManager;
        private readonly IGridCommunicator communicator;
        private readonly GridPlayerController playerController;
        private readonly GridEnterableExitCoordinator enterableCoordinator;
        /// <summary>
        /// Read on every access through CurrentSectionId, so it reflects whichever section is
        /// loaded at that moment.
        /// </summary>
        private readonly Func<string> getCurrentSectionId;
        /// <summary>
        /// Called with (sectionId, objectId) to delete an endpoint that lives in a section other
        /// than the current one; when null, such endpoints are not removed.
        /// </summary>
        private readonly Action<string, string> removeSavedRoomObjectState;

        private class PortalEndpoint
        {
            /// <summary>
            /// Captured from CurrentSectionId at placement, and compared against it later to decide
            /// whether this endpoint is in the loaded room.
            /// </summary>
            public string SectionId;
            public int X, Y;
            public string ObjectId;
            /// <summary>
            /// The state handed to the logic at placement; OnRoomLoaded swaps in whatever the logic
            /// holds under ObjectId, so later IsOpen/Enterable changes target that object.
            /// </summary>
            public RoomObjectState State;
        }

        private class PortalPair
        {
            public readonly List<PortalEndpoint> Endpoints = new List<PortalEndpoint>();
            /// <summary>
            /// A pair is never given a third endpoint, because TryPlacePortal despawns a linked
            /// pair before adding more, so Endpoints[0] is always the first cast and Endpoints[1]
            /// the second.
            /// </summary>
            public bool Linked => Endpoints.Count == 2;
        }

        /// <summary>
        /// One pair per caster id; a missing key means the caster has no portals.
        /// </summary>
        private readonly Dictionary<string, PortalPair> pairsByCaster = new Dictionary<string, PortalPair>();
        /// <summary>
        /// Set by NotifyPendingArrival and cleared the next time OnRoomLoaded runs, whether or not
        /// a portal is found on the cell.
        /// </summary>
        private (int x, int y)? pendingArrivalCell;

        /// <summary>
        /// Ids are deterministic: caster "p1" gets "portal_p1_a" for index 0 and "portal_p1_b" for
        /// any other index, so a re-cast reuses the same ids, which is why the old pair is
        /// despawned before new objects are created.
        /// </summary>
        public static string PortalObjectId(string casterId, int index) => $"portal_{casterId}_{(index == 0 ? "a" : "b")}";

        public GridPortalCoordinator(
            GridManager gridManager,
            IGridCommunicator communicator,
            GridPlayerController playerController,
            GridEnterableExitCoordinator enterableCoordinator,
            Func<string> getCurrentSectionId,
            Action<string, string> removeSavedRoomObjectState = null)
        {
            this.gridManager = gridManager;
            this.communicator = communicator;
            this.playerController = playerController;
            this.enterableCoordinator = enterableCoordinator;
            this.getCurrentSectionId = getCurrentSectionId;
            this.removeSavedRoomObjectState = removeSavedRoomObjectState;
        }

        private string CurrentSectionId => getCurrentSectionId?.Invoke();

        /// <summary>
        /// Returns false with a short reason code on the first failing check; the order of checks
        /// decides which reason is reported.
        /// </summary>
        public bool TryPlacePortal(string casterId, int x, int y, out string failReason)
        {
            failReason = null;
            var logic = gridManager?.Logic;
            string sectionId = CurrentSectionId;
            if (logic == null || string.IsNullOrEmpty(sectionId)) { failReason = "no-room"; return false; }
            // Bounds are tested before walkability, so out-of-range coordinates are never passed
            // to IsWalkable.
            if (!logic.IsInBounds(x, y) || !logic.IsWalkable(x, y)) { failReason = "cell-not-walkable"; return false; }
            // No player on the cell, then no live object on it at all.
            if (logic.IsOccupiedByPlayer(x, y)) { failReason = "cell-occupied"; return false; }
            // Any object blocks placement, including another portal endpoint.
            if (logic.GetObjectsAt(x, y).Count > 0) { failReason = "cell-has-object"; return false; }

            if (!pairsByCaster.TryGetValue(casterId, out var pair))
            {
                pair = new PortalPair();
                pairsByCaster[casterId] = pair;
            }
            // Example: the first two casts create "a" and "b" and link them; a third cast despawns
            // both and starts a fresh pair whose new endpoint is "a" again.
            if (pair.Linked)
            {
                // Re-cast replaces the pair wholesale.
                DespawnPair(casterId, pair);
                pair = new PortalPair();
                pairsByCaster[casterId] = pair;
            }

            // Index is the count before adding: 0 for the first endpoint, 1 for the second.
            int index = pair.Endpoints.Count;
            string portalId = PortalObjectId(casterId, index);
            var state = new RoomObjectState(portalId, PortalType, new[] { x, y}, null, null, 0, 0, false, null);
            logic.SetObject(state);
            // The visual must exist before ApplyPortalTilt and ActivatePortalResponse, which both
            // look up the spawned object and silently do nothing if it is absent.
            gridManager.RoomObjects.SpawnRuntimeObjectVisual(state);
            ApplyPortalTilt(portalId);
            // Appear reaction fires immediately at placement, independent of linked/unlinked.
            ActivatePortalResponse(portalId, "action.appear");

            var endpoint = new PortalEndpoint
            {
                SectionId = sectionId,
                X = x,
                Y = y,
                ObjectId = portalId,
                State = state,
            };
            pair.Endpoints.Add(endpoint);

            // Runs after the Add so Endpoints[1] exists; it sets open/enterable flags on both
            // endpoints' states.
            if (pair.Linked) LinkPair(pair);

            // Sent after LinkPair so the new endpoint's published state already carries the linked
            // flags.
            communicator?.UpdateObject(portalId, RoomObjectState.ToFirebaseDict(state));
            // Published on every placement, so observers see linked=false after the first endpoint
            // and linked=true after the second.
            PublishPairStatus(casterId, pair);
            Debug.Log($"[GridPortalCoordinator] {casterId} placed portal {portalId} at ({x},{y}) in '{sectionId}'"
                + (pair.Linked ? " — pair linked" : " — awaiting second endpoint"));
            return true;
        }

        private void LinkPair(PortalPair pair)
        {
            var a = pair.Endpoints[0];
            var b = pair.Endpoints[1];
            a.State.IsOpen = true;
            b.State.IsOpen = true;

            // In the same section the caller already publishes B, so only A needs an explicit
            // update here.
            if (a.SectionId == b.SectionId)
            {
                communicator?.UpdateObject(a.ObjectId, RoomObjectState.ToFirebaseDict(a.State));
                return;
            }

            // Cross-section: the second endpoint is enterable and leads back to A's cell.
            b.State.Enterable = true;
            // Entering B leads to A's cell in A's section.
            enterableCoordinator?.RegisterRuntimeLink(b.ObjectId, a.SectionId, (a.X, a.Y));
            // A's own outgoing link is not registered here; OnRoomLoaded registers links for
            // cross-section endpoints in whatever section it loads, which includes A's.
            a.State.Enterable = true;
        }

        /// <summary>Called when a player steps onto a cell; acts only when that cell is
        /// the player's destination and holds a portal endpoint.</summary>
        public void HandlePlayerArrivedAtCell(string playerId, int x, int y)
        {
            var logic = gridManager?.Logic;
            if (logic == null) return;
            var destination = playerController?.GetDestination(playerId);
            // Only a cell where the player stops counts: a path crossing a portal at (3,4) on the
            // way to (5,4) does nothing at (3,4).
            if (destination == null || destination.Value != (x, y)) return;

            string sectionId = CurrentSectionId;
            // The loop ends at the first pair with an endpoint on this cell in the current
            // section.
            foreach (var pair in pairsByCaster.Values)
            {
                var landed = pair.Endpoints.Find(e => e.SectionId == sectionId && e.X == x && e.Y == y);
                if (landed == null) continue;

                // A lone endpoint gives feedback only: a failed reaction and floating text, with
                // no movement.
                if (!pair.Linked)
                {
                    ActivatePortalResponse(landed.ObjectId, "reaction.teleportfailed");
                    SpawnUnlinkedPortalFloatingText(landed);
                    return;
                }
                // The other endpoint of the pair is the teleport target.
                var target = pair.Endpoints[0] == landed ? pair.Endpoints[1] : pair.Endpoints[0];
                // Movement across sections is handled by the enterable coordinator; here the enter
                // reaction plays only if that coordinator reports the player inside this portal.
                if (target.SectionId != sectionId)
                {
                    // Cross-section: entry goes through Enterable/LeadsTo.
                    if (enterableCoordinator?.InsideObjectOf(playerId) == landed.ObjectId)
                        ActivatePortalResponse(landed.ObjectId, "action.playerenter");
                    return;
                }
                Teleport(playerId, landed, target, logic);
                return;
            }
        }

        private void SpawnUnlinkedPortalFloatingText(PortalEndpoint endpoint)
        {
            var converter = gridManager?.Coordinates;
            if (converter == null) return;
            // The text is raised above the cell's world position so it floats over the portal.
            Vector3 center = converter.GridToWorld(endpoint.X, endpoint.Y) + new Vector3(0, 1.75f, 0);
            CombatFloatingTextManager.SpawnTextWithBounceInStationaryStyle(
                Localization.T("gridFeedback.portalUnlinked"), center, 50f, new Color(0.55f, 0.9f, 1f), 0.5f, 1.5f, 0.5f);
        }

        private void Teleport(string playerId, PortalEndpoint source, PortalEndpoint target, GridLogic logic)
        {
            var dest = (target.X, target.Y);
            if (logic.IsOccupiedByPlayer(dest.Item1, dest.Item2, playerId))
            {
                // Never stack players: pick the closest walkable neighbor of the far portal instead.
                var alt = logic.FindClosestWalkableAdjacent(target.X, target.Y, target.X, target.Y, playerId);
                // When every neighbour is blocked nothing happens: no reaction plays and the
                // player stays on the source portal.
                if (alt == null)
                {
                    Debug.Log($"[GridPortalCoordinator] Teleport refused for {playerId} — far portal fully blocked");
                    return;
                }
                dest = alt.Value;
            }

            ActivatePortalResponse(source.ObjectId, "action.playerenter");
            // Destination and queued move are dropped so neither applies from the new position
            // after the jump.
            playerController?.ClearDestination(playerId);
            playerController?.ClearMoveSubmission(playerId);
            // The player is placed facing "S" on the chosen cell, which may be a neighbour of the
            // far portal.
            logic.SetPlayerPosition(playerId, dest.Item1, dest.Item2, "S");
            // The logical position changes first, then the network copy, then the avatar, and the
            // exit reaction plays last.
            communicator?.SetCharacterPosition(playerId, dest.Item1, dest.Item2);
            // A teleport must take effect on the avatar this frame.
            gridManager.CharacterVisuals.UpdatePlayerVisualPosition(playerId, dest.Item1, dest.Item2);
            ActivatePortalResponse(target.ObjectId, "action.playerexit");
            Debug.Log($"[GridPortalCoordinator] {playerId} teleported to ({dest.Item1},{dest.Item2})");
        }

        /// <summary>Remembers the cell a player will arrive at; the next OnRoomLoaded
        /// plays the exit reaction of the portal on that cell.</summary>
        public void NotifyPendingArrival((int x, int y) cell) => pendingArrivalCell = cell;

        private void ActivatePortalResponse(string objectId, string responseName)
        {
            // Responses are silently skipped when the object is not spawned or has no
            // ResponseEventsHandler.
            if (string.IsNullOrEmpty(objectId) || gridManager?.RoomObjects == null) return;
            if (!gridManager.RoomObjects.TryGetSpawnedObject(objectId, out var go)) return;
            go.GetComponent<ResponseEventsHandler>()?.ActivateResponse(responseName);
        }

        /// <summary>
        /// Turns the portal to face along the billboard camera's flattened forward
        /// direction, then leans its "[Tilting Target]" child back by the angle
        /// GridBillboardTilt.ComputeAngle gives for its current position.
        /// </summary>
        private void ApplyPortalTilt(string objectId)
        {
            if (string.IsNullOrEmpty(objectId) || gridManager?.RoomObjects == null) return;
            if (!gridManager.RoomObjects.TryGetSpawnedObject(objectId, out var portalGO)) return;

            var cam = gridManager.CharacterVisuals?.BillboardCamera;
            if (cam == null) return;
            Vector3 camFlatForward = cam.transform.forward;
            // Zeroing y keeps only the horizontal heading, so the portal turns about world up
            // without pitching.
            camFlatForward.y = 0f;

            // YAW only — a flat rotation about world up.
            if (camFlatForward.sqrMagnitude >= 0.001f)
                portalGO.transform.rotation = Quaternion.LookRotation(camFlatForward);

            // Passing true also finds inactive children; the result includes the root transform
            // itself.
            Transform[] children = portalGO.GetComponentsInChildren<Transform>(true);
            foreach (var child in children)
            {
                if (child.name != "[Tilting Target]")
                    continue;

                child.localEulerAngles = new Vector3(-GridBillboardTilt.ComputeAngle(child.position, cam, -25f), 0, 0);

                // Only the first child with that name is tilted.
                return;
            }
        }

        public void OnRoomLoaded(string sectionId)
        {
            var logic = gridManager?.Logic;
            if (logic == null || string.IsNullOrEmpty(sectionId)) return;

            // Ids owned by live pairs in this section, used to tell stale portal objects apart.
            var activeObjectIds = new HashSet<string>();
            foreach (var pair in pairsByCaster.Values)
                foreach (var e in pair.Endpoints)
                    if (e.SectionId == sectionId) activeObjectIds.Add(e.ObjectId);

            // A portal-type object in this section that no live pair owns and that is not
            // authored is stale. Selected by Type, not id.
            var stale = new List<string>();
            // Stale ids are gathered first and removed in a second loop, so AllObjects is not
            // modified while it is being enumerated.
            foreach (var kvp in logic.AllObjects)
            {
                if (kvp.Value.Type != PortalType) continue;
                if (activeObjectIds.Contains(kvp.Key)) continue;
                if (gridManager.FindRoomObjectById(kvp.Key) != null) continue; // authored one, not ours to touch
                stale.Add(kvp.Key);
            }
            foreach (var staleId in stale)
            {
                Debug.Log($"[GridPortalCoordinator] Removing stale portal '{staleId}' from '{sectionId}'");
                gridManager.RoomObjects.DestroySpawnedObject(staleId);
                communicator?.RemoveObject(staleId);
            }

            // Any pair endpoint living in this section re-ensures logical state + visual +
            // outgoing link registration.
            foreach (var pair in pairsByCaster.Values)
            {
                foreach (var e in pair.Endpoints)
                {
                    if (e.SectionId != sectionId) continue;
                    // The logic's object is preferred; otherwise the remembered state and its
                    // visual are put back into the room.
                    if (logic.TryGetObject(e.ObjectId, out var existing))
                        e.State = existing;
                    else
                    {
                        logic.SetObject(e.State);
                        gridManager.RoomObjects.SpawnRuntimeObjectVisual(e.State);
                    }
                    ApplyPortalTilt(e.ObjectId);

                    // For Endpoints[0] the peer is Endpoints[1] only when linked; for Endpoints[1]
                    // it is always Endpoints[0], since a second endpoint exists only in a linked
                    // pair.
                    var peer = pair.Endpoints[0] == e ? (pair.Linked ? pair.Endpoints[1] : null) : pair.Endpoints[0];
                    // Flags are recomputed on each load rather than taken from the stored state,
                    // and cross-section links cleared by OnRoomUnloading are registered again
                    // here.
                    e.State.IsOpen = pair.Linked;
                    bool isCrossSectionEndpoint = peer != null && peer.SectionId != e.SectionId;
                    e.State.Enterable = isCrossSectionEndpoint;
                    if (isCrossSectionEndpoint)
                        enterableCoordinator?.RegisterRuntimeLink(e.ObjectId, peer.SectionId, (peer.X, peer.Y));
                    communicator?.UpdateObject(e.ObjectId, RoomObjectState.ToFirebaseDict(e.State));
                }
            }

            // Only the first endpoint found on the pending cell plays its exit reaction.
            if (pendingArrivalCell.HasValue)
            {
                var cell = pendingArrivalCell.Value;
                pendingArrivalCell = null;
                foreach (var pair in pairsByCaster.Values)
                {
                    var landed = pair.Endpoints.Find(e => e.SectionId == sectionId && e.X == cell.Item1 && e.Y == cell.Item2);
                    if (landed != null) { ActivatePortalResponse(landed.ObjectId, "action.playerexit"); return; }
                }
            }
        }

        public void OnRoomUnloading()
        {
            // Runtime links are dropped here and rebuilt by OnRoomLoaded for the next section.
            enterableCoordinator?.ClearRuntimeLinks();
        }

        private void DespawnPair(string casterId, PortalPair pair)
        {
            // Remove each endpoint from wherever it lives: the current section directly,
            // any other section through its saved room state.
            var currentSection = CurrentSectionId;
            foreach (var e in pair.Endpoints)
            {
                // Links are deregistered for every endpoint, whichever section it lives in.
                enterableCoordinator?.DeregisterRuntimeLink(e.ObjectId, true);
                // When CurrentSectionId is null no endpoint matches, so all of them go through
                // removeSavedRoomObjectState.
                if (e.SectionId == currentSection)
                {
                    gridManager?.RoomObjects.DestroySpawnedObject(e.ObjectId);
                    communicator?.RemoveObject(e.ObjectId);
                }
                else
                    removeSavedRoomObjectState?.Invoke(e.SectionId, e.ObjectId);
            }
            // Removing the entry leaves the caster without a pair; TryPlacePortal then stores a
            // new one under the same key.
            pairsByCaster.Remove(casterId);
            // Explicit null-out of the published pair status.
            communicator?.SetPlayerPortalPair(casterId, null);
            Debug.Log($"[GridPortalCoordinator] Despawned {casterId}'s portal pair");
        }

        /// <summary>
        /// Example payload: {"linked": false, "endpoints": [{"sectionId": "s1", "x": 3, "y": 4}]}
        /// after a first cast at (3,4).
        /// </summary>
        private void PublishPairStatus(string casterId, PortalPair pair)
        {
            var endpointsList = new List<object>();
            foreach (var e in pair.Endpoints)
                endpointsList.Add(new Dictionary<string, object>
                {
                    { "sectionId", e.SectionId },
                    { "x", e.X },
                    { "y", e.Y },
                });
            communicator?.SetPlayerPortalPair(casterId, new Dictionary<string, object>
            {
                { "linked", pair.Linked },
                { "endpoints", endpointsList },
            });
        }
    }
}
