using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Authority-side coordinator for the entry/exit cycle of Enterable doors.
    /// </summary>
    /// <remarks>
    /// State machine: <c>STANDING -> GRID_MOVING -> INSIDE_OBJECT -> GRID_MOVING -> STANDING</c>.
    /// INSIDE_OBJECT is represented by <see cref="GridEnterableExitOccupancy"/> holding the player under a
    /// doorway key (the player is absent from the grid's normal player-position map while inside). The
    /// cycle must be re-enterable indefinitely, so every return path here funnels through
    /// <see cref="TryLeave"/> with a freshly read walkable landing cell.
    /// </remarks>
    public class GridEnterableExitCoordinator
    {
        private readonly GridManager gridManager;
        private readonly GridPlayerController playerController;
        private readonly IGridCommunicator communicator;

        /// <summary>"Busy transition" gate: while it returns true, no entry starts.</summary>
        private readonly Func<bool> isEnterBlocked;

        /// <summary>Player health query: downed (knocked out) players can't start a new enter.</summary>
        private readonly Func<string, bool> isPlayerDowned;

        /// <summary>Player health query: dead players can't start a new enter.</summary>
        private readonly Func<string, bool> isPlayerDead;

        private readonly GridEnterableExitOccupancy occupancy = new GridEnterableExitOccupancy();

        /// <summary>
        /// Runtime Enterable links: doorways registered during play, as a dictionary overlay
        /// consulted BEFORE the static room-object leadsTo resolution.
        /// </summary>
        private readonly Dictionary<string, (string targetSectionId, (int x, int y) arrivalCell)>
            runtimeLinks = new Dictionary<string, (string, (int, int))>();

        /// <summary>First argument is the changed door (Enterable) object id, second is the new
        /// occupant count (0 = vacated).</summary>
        public event Action<string, int> OnOccupancyChanged;

        public GridEnterableExitCoordinator(
            GridManager gridManager,
            GridPlayerController playerController,
            IGridCommunicator communicator,
            Func<bool> isEnterBlocked,
            Func<string, bool> isPlayerDowned = null,
            Func<string, bool> isPlayerDead = null)
        {
            this.gridManager = gridManager;
            this.playerController = playerController;
            this.communicator = communicator;
            this.isEnterBlocked = isEnterBlocked;
            this.isPlayerDowned = isPlayerDowned;
            this.isPlayerDead = isPlayerDead;
        }

        public GridEnterableExitOccupancy Occupancy => occupancy;

        /// <summary>Doorway id a player is currently inside, or null.</summary>
        public string InsideObjectOf(string playerId) => occupancy.InsideObjectOf(playerId);

        /// <summary>
        /// Registers a runtime doorway: <paramref name="objectId"/> leads to
        /// <paramref name="targetSectionId"/>, arriving at <paramref name="arrivalCell"/>.
        /// Takes precedence over static leadsTo resolution.
        /// </summary>
        public void RegisterRuntimeLink(string objectId, string targetSectionId, (int x, int y) arrivalCell)
        {
            if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(targetSectionId)) return;
            runtimeLinks[objectId] = (targetSectionId, arrivalCell);
        }

        /// <summary>
        /// Removes one runtime doorway link. When <paramref name="ejectOccupants"/> is set, any
        /// player currently inside it is ejected to a landing cell first, so nobody stays
        /// stranded inside a door that is gone.
        /// </summary>
        public void DeregisterRuntimeLink(string objectId, bool ejectOccupants)
        {
            if (string.IsNullOrEmpty(objectId)) return;
            if (ejectOccupants && occupancy.OccupantsOf(objectId) is { } occupants)
            {
                // OccupantsOf returns a new list, so TryLeave removing records does not disturb
                // this loop.
                foreach (string pid in occupants)
                    TryLeave(pid);
            }
            // The link is removed after ejecting, so there are no occupants left to vote or
            // resolve through a missing link.
            runtimeLinks.Remove(objectId);
        }

        /// <summary>Drops all runtime links; occupants are not ejected here.</summary>
        public void ClearRuntimeLinks()
        {
            // Players still inside a cleared runtime doorway keep their occupancy records. Only
            // ResolveLeadsTo stops finding the link's target.
            runtimeLinks.Clear();
        }

        /// <summary>The runtime leadsTo override for a doorway, or null.</summary>
        public string RuntimeLeadsTo(string objectId)
        {
            return !string.IsNullOrEmpty(objectId) &&
                   runtimeLinks.TryGetValue(objectId, out var link)
                ? link.targetSectionId
                : null;
        }

        /// <summary>
        /// The registered arrival cell for a runtime doorway, or null when none.
        /// </summary>
        public (int x, int y)? RuntimeArrivalCell(string objectId)
        {
            return !string.IsNullOrEmpty(objectId) && runtimeLinks.TryGetValue(objectId, out var link)
                ? link.arrivalCell
                : ((int x, int y)?)null;
        }

        // ---- entry ---------------------------------------------------------

        /// <summary>
        /// Call from the authority side when a player's committed move settles at
        /// <c>(x, y)</c>: if that cell holds a non-hidden, non-locked Enterable object with a
        /// <c>leadsTo</c>, the player enters it. Entry is refused while the busy gate is set or
        /// the player is downed, dead or already inside something.
        /// </summary>
        public void HandlePlayerArrivedAtCell(string playerId, int x, int y)
        {
            var logic = gridManager?.Logic;
            if (logic == null) return;
            if (isEnterBlocked != null && isEnterBlocked()) return;
            if (isPlayerDowned != null && isPlayerDowned(playerId)) return;
            if (isPlayerDead != null && isPlayerDead(playerId)) return;
            if (occupancy.InsideObjectOf(playerId) != null) return;

            // Only an explicit, deliberate presence: this arrival must be the entity's own
            // current destination at this exact cell. Walking PAST / THROUGH an enterable
            // cell doesn't open it.
            var destination = playerController?.GetDestination(playerId);
            // Walking through this cell toward somewhere else fails this check, so the doorway
            // stays closed.
            if (destination == null || destination.Value.x != x || destination.Value.y != y) return;

            foreach (var obj in logic.GetObjectsAt(x, y))
            {
                // Only the first object on the cell that qualifies is entered, in the order
                // GetObjectsAt returns them.
                if (obj == null || !obj.Enterable || obj.Hidden || obj.Locked) continue;
                if (string.IsNullOrEmpty(ResolveLeadsTo(obj.Id))) continue;
                Enter(playerId, obj.Id, (x, y));
                return;
            }
        }

        private void Enter(string playerId, string objectId, (int x, int y) cell)
        {
            // If TryEnter refuses (already inside, or an empty id), nothing is hidden or removed,
            // so the player stays on the grid.
            if (!occupancy.TryEnter(playerId, objectId, cell)) return;

            // Hide: remove from the player-position map (so it contributes no grid blocking), cancel any
            // still-pending movement, hide the visual, and mark the character as inside the object.
            gridManager?.Logic?.RemovePlayerPosition(playerId);
            playerController?.CancelPendingMovement(playerId);
            gridManager?.CharacterVisuals.SetPlayerVisualHidden(playerId, true);
            communicator?.SetCharacterInsideObject(playerId, objectId);
            OnOccupancyChanged?.Invoke(objectId, occupancy.OccupantsOf(objectId).Count);
        }

        /// <summary>
        /// Clears the still-pending move submission through the registered player API.
        /// Skipped for ids that aren't registered players.
        /// </summary>
        private void ClearStandingMove(string playerId)
        {
            if (playerController?.IsRegisteredPlayer(playerId) != true) return;
            playerController.ClearMoveSubmission(playerId);
        }

        // ---- exit ----------------------------------------------------------

        /// <summary>
        /// Places the player back on a freshly-evaluated walkable landing cell and makes them
        /// targetable again. Returns false if the player wasn't inside anything.
        /// </summary>
        /// <remarks>
        /// The return cell is not cached as standable: <see cref="FindLandingCell"/> reads live
        /// occupancy, so the cell is re-validated on every single exit.
        /// </remarks>
        public bool TryLeave(string playerId)
        {
            // Occupancy is removed first, so OccupantsOf below already leaves this player out of
            // the count.
            if (!occupancy.TryExit(playerId, out string objectId, out var returnCell)) return false;

            // The request that triggered this exit (or the pending walk to this very spot) is stale now.
            ClearStandingMove(playerId);

            var logic = gridManager?.Logic;
            // Without Logic the player is still unhidden and the inside marker is cleared, but no
            // position is set.
            if (logic != null)
            {
                // Other players may have moved onto the return cell while this one was inside, so
                // it is checked again on every exit.
                var landing = FindLandingCell(logic, returnCell);
                logic.SetPlayerPosition(playerId, landing.x, landing.y, "S");
                communicator?.SetCharacterPosition(playerId, landing.x, landing.y);
                gridManager.CharacterVisuals.UpdatePlayerVisualPosition(playerId, landing.x, landing.y);
            }

            gridManager?.CharacterVisuals.SetPlayerVisualHidden(playerId, false);
            communicator?.SetCharacterInsideObject(playerId, null);
            OnOccupancyChanged?.Invoke(objectId, occupancy.OccupantsOf(objectId).Count);
            return true;
        }

        /// <summary>
        /// Ejects every current occupant to its landing cell, logging the reason. Does nothing
        /// when occupancy is empty.
        /// </summary>
        public void EjectAll(string reason)
        {
            // The keys are copied first, because TryLeave removes entries from the dictionary
            // being walked.
            var occupants = new List<string>(occupancy.PlayersInsideByObject.Keys);
            if (occupants.Count == 0) return;
            Debug.Log($"[GridEnterableExitCoordinator] Ejecting {occupants.Count} occupant(s): {reason}");
            foreach (var playerId in occupants)
                TryLeave(playerId);
        }

        /// <summary>
        /// Drops every occupancy record, unhiding each occupant's visual and clearing its inside
        /// marker without searching for a landing cell (the room is about to be rebuilt), then
        /// reports every touched doorway as vacated.
        /// </summary>
        public void ClearForTransition()
        {
            // These are only visual and marker changes. Positions are not restored here, so
            // players stay off the position map until the rebuilt room places them.
            foreach (var kvp in occupancy.PlayersInsideByObject)
            {
                gridManager?.CharacterVisuals.SetPlayerVisualHidden(kvp.Key, false);
                communicator?.SetCharacterInsideObject(kvp.Key, null);
            }
            // Doorway ids are collected before Clear and deduplicated, so each doorway reports
            // vacated once, even with several occupants.
            var touchedObjects = new HashSet<string>(occupancy.PlayersInsideByObject.Values);
            occupancy.Clear();
            foreach (var objectId in touchedObjects)
                OnOccupancyChanged?.Invoke(objectId, 0);
        }

        /// <summary>
        /// Reconnect rebind: moves an occupancy record from the old player id to the new one
        /// (<see cref="GridEnterableExitOccupancy.Rekey"/>).
        /// </summary>
        public void RekeyPlayer(string oldPlayerId, string newPlayerId)
        {
            occupancy.Rekey(oldPlayerId, newPlayerId);
        }

        /// <summary>
        /// The runtime link target of <paramref name="objectId"/> if any, otherwise the static
        /// <c>leadsTo</c> of that room object, or null.
        /// </summary>
        public string ResolveLeadsTo(string objectId)
        {
            // Runtime Enterables are matched FIRST: a runtime-id doorway has no room object
            // state, so the static lookup alone would reject it.
            string runtime = RuntimeLeadsTo(objectId);
            if (!string.IsNullOrEmpty(runtime)) return runtime;
            return gridManager?.FindRoomObjectById(objectId)?.leadsTo;
        }

        /// <summary>
        /// Resolves a walkable, currently-unoccupied landing cell for an exit: the saved return
        /// cell if still standable, otherwise the nearest adjacent cell (via
        /// <see cref="GridArrivalPlacement"/>' walkability-predicate search).
        /// </summary>
        private (int x, int y) FindLandingCell(GridLogic logic, (int x, int y) returnCell)
        {
            bool isStandable(int x, int y) => logic.IsWalkable(x, y) && !logic.IsOccupiedByPlayer(x, y);

            if (isStandable(returnCell.x, returnCell.y)) return returnCell;

            var result = GridArrivalPlacement.PlaceAround(
                returnCell,
                new[] { "landing" },
                logic.Width,
                logic.Height,
                isStandable);
            // When no cell is found nearby, the return cell is used even though it is occupied or
            // unwalkable.
            return result.TryGetValue("landing", out var placed) ? placed : returnCell;
        }
    }

    /// <summary>
    /// Player-id to Enterable-doorway-id occupancy map. Pure data structure with no Unity dependency.
    /// </summary>
    public class GridEnterableExitOccupancy
    {
        /// <summary>Player id -> id of the Enterable doorway they are currently inside.</summary>
        public IReadOnlyDictionary<string, string> PlayersInsideByObject => insideObjectByPlayer;

        private readonly Dictionary<string, string> insideObjectByPlayer = new Dictionary<string, string>();
        private readonly Dictionary<string, (int x, int y)> returnCellByPlayer = new Dictionary<string, (int, int)>();

        /// <summary>
        /// Records that <paramref name="playerId"/> entered Enterable doorway <paramref name="objectId"/>,
        /// remembering <paramref name="returnCell"/> to exit into. Returns false (no change) if the player
        /// is already inside something -- nesting is not allowed.
        /// </summary>
        public bool TryEnter(string playerId, string objectId, (int x, int y) returnCell)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId)) return false;
            // A player can be inside only one doorway, so a second entry is refused rather than
            // overwriting the return cell.
            if (insideObjectByPlayer.ContainsKey(playerId)) return false;

            insideObjectByPlayer[playerId] = objectId;
            returnCellByPlayer[playerId] = returnCell;
            return true;
        }

        /// <summary>
        /// Removes a player from whatever they were inside and returns that doorway id plus their remembered
        /// return cell. Returns false (nothing removed) if the player was not inside anything.
        /// </summary>
        public bool TryExit(string playerId, out string objectId, out (int x, int y) returnCell)
        {
            objectId = null;
            returnCell = default;

            if (string.IsNullOrEmpty(playerId)) return false;
            if (!insideObjectByPlayer.TryGetValue(playerId, out objectId)) return false;

            // Both dictionaries are always written together, so the default cell is only a
            // fallback.
            returnCell = returnCellByPlayer.TryGetValue(playerId, out var cell) ? cell : default;
            insideObjectByPlayer.Remove(playerId);
            returnCellByPlayer.Remove(playerId);
            return true;
        }

        /// <summary>Doorway id this player is inside, or null.</summary>
        public string InsideObjectOf(string playerId)
        {
            return !string.IsNullOrEmpty(playerId) && insideObjectByPlayer.TryGetValue(playerId, out var objectId)
                ? objectId
                : null;
        }

        /// <summary>All player ids currently inside the given doorway.</summary>
        public List<string> OccupantsOf(string objectId)
        {
            var occupants = new List<string>();
            if (string.IsNullOrEmpty(objectId)) return occupants;

            foreach (var kvp in insideObjectByPlayer)
            {
                if (kvp.Value == objectId) occupants.Add(kvp.Key);
            }
            return occupants;
        }

        /// <summary>Number of players currently inside any doorway.</summary>
        public int Count => insideObjectByPlayer.Count;

        /// <summary>
        /// Move an occupancy record from one player id to another (reconnect: same actor, fresh
        /// session id). No-op when the old id has no record.
        /// </summary>
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId)) return;
            if (!insideObjectByPlayer.TryGetValue(oldPlayerId, out var objectId)) return;

            insideObjectByPlayer.Remove(oldPlayerId);
            // If newPlayerId already had a record, it is overwritten by the old id's doorway.
            insideObjectByPlayer[newPlayerId] = objectId;
            if (returnCellByPlayer.TryGetValue(oldPlayerId, out var returnCell))
            {
                returnCellByPlayer.Remove(oldPlayerId);
                returnCellByPlayer[newPlayerId] = returnCell;
            }
        }

        public void Clear()
        {
            insideObjectByPlayer.Clear();
            returnCellByPlayer.Clear();
        }
    }

    /// <summary>
    /// Pure helpers for round-exit resolution. No class state, no logging.
    /// </summary>
    public static class GridExitResolver
    {
        /// <summary>
        /// Resolves the host-owned round-end exit from every player position.
        /// Returns true and fills <paramref name="targetSectionId"/> when a strict majority of the
        /// <b>living party</b> votes for the same section; otherwise false so the caller can start a new round.
        /// </summary>
        /// <remarks>
        /// Living-party denominator: only non-enemy, non-companion, non-dead players count
        /// toward the threshold (<c>floor(n/2)+1</c>).
        /// With 2 living players {a,b}: both must match. With 3 living players
        /// {a,b,c}: any two match. A bare 1 is never accepted as a multi-player majority.
        /// </remarks>
        public static bool TryResolveMajorityExit(
            IReadOnlyDictionary<string, (int x, int y, string dir)> playerPositions,
            Func<int, int, IReadOnlyList<RoomObjectState>> getObjectsAt,
            Func<string, string> getLeadsTo,
            int width,
            int height,
            out string targetSectionId,
            out Direction exitDirection,
            Func<string, bool> isPlayerDead = null)
            => TryResolveMajorityExit(
                playerPositions, null, getObjectsAt, null, getLeadsTo, width, height,
                out targetSectionId, out exitDirection, out _, isPlayerDead);

        /// <summary>
        /// Full-voter overload: occupants INSIDE an Enterable (in
        /// <paramref name="playersInside"/> but with NO position-map entry) vote with their
        /// containing Enterable's leadsTo. <paramref name="playersInside"/> and
        /// <paramref name="getStateById"/> are optional.
        /// </summary>
        public static bool TryResolveMajorityExit(
            IReadOnlyDictionary<string, (int x, int y, string dir)> playerPositions,
            IReadOnlyDictionary<string, string> playersInside,
            Func<int, int, IReadOnlyList<RoomObjectState>> getObjectsAt,
            Func<string, RoomObjectState> getStateById,
            Func<string, string> getLeadsTo,
            int width,
            int height,
            out string targetSectionId,
            out Direction exitDirection,
            out bool viaEnterable,
            Func<string, bool> isPlayerDead = null)
        {
            targetSectionId = null;
            exitDirection = Direction.North;
            viaEnterable = false;

            if (playerPositions == null || getObjectsAt == null || getLeadsTo == null)
                return false;

            var votes = new Dictionary<string, int>();
            var directions = new Dictionary<string, Direction>();
            var enterableVoted = new HashSet<string>();
            int livingPlayers = 0;

            foreach (var kvp in playerPositions)
            {
                string playerId = kvp.Key;
                var pos = kvp.Value;

                // Excluded players never count toward the living-party denominator and never vote —
                // otherwise the threshold stops being reachable with one player dead.
                if (IsNonVotingEntity(playerId)) continue;
                if (isPlayerDead != null && isPlayerDead(playerId)) continue;

                // The player is counted before their objects are checked, so standing off every
                // exit still raises the threshold.
                livingPlayers++;

                var objects = getObjectsAt(pos.x, pos.y);
                if (objects == null) continue;

                var encounteredTargets = new HashSet<string>();
                foreach (var obj in objects)
                {
                    if (obj == null || obj.Hidden) continue;
                    if (obj.Type != "exit") continue;

                    string target = getLeadsTo(obj.Id);
                    // A locked exit is skipped only after its target is read, so it casts no vote.
                    // The player still counts as living.
                    if (string.IsNullOrEmpty(target) || obj.Locked) continue;
                    // One player standing on several exits with the same target adds only one vote
                    // for that target.
                    if (!encounteredTargets.Add(target)) continue;

                    votes.TryGetValue(target, out int count);
                    votes[target] = count + 1;

                    // Pick the first direction we see for this target.
                    if (!directions.ContainsKey(target))
                    {
                        directions[target] = InferExitDirection(pos.x, pos.y, width, height);
                    }
                }
            }

            // Occupants INSIDE an Enterable (no position-map entry) vote with their containing
            // Enterable's leadsTo. Hidden or locked doorways don't vote. Votes add under the SAME
            // key as exit-door votes.
            if (playersInside != null)
            {
                foreach (var kvp in playersInside)
                {
                    string playerId = kvp.Key;
                    if (IsNonVotingEntity(playerId)) continue;
                    if (isPlayerDead != null && isPlayerDead(playerId)) continue;
                    // Anyone who has a position-map entry was already counted in the first loop.
                    // Skipping them keeps a player from being counted twice in the denominator or
                    // voting twice.
                    if (playerPositions.ContainsKey(playerId)) continue; // already walked above

                    // An inside occupant counts toward the denominator even when its doorway can't
                    // vote below. A hidden or locked doorway therefore raises the threshold
                    // without adding a vote.
                    livingPlayers++;
                    string objectId = kvp.Value;
                    if (string.IsNullOrEmpty(objectId)) continue;
                    // No getStateById -> assume voting-eligible occupants.
                    var obj = getStateById != null ? getStateById(objectId) : null;
                    // When getStateById is given, a missing, hidden or locked doorway casts no
                    // vote. When it is null, every occupant votes.
                    if (getStateById != null && (obj == null || obj.Hidden || obj.Locked)) continue;

                    string target = getLeadsTo(objectId);
                    if (string.IsNullOrEmpty(target)) continue;

                    votes.TryGetValue(target, out int count);
                    votes[target] = count + 1;
                    // A state whose Type is "exit" is a plain exit door, so the win is not marked
                    // as via an Enterable.
                    if (obj == null || obj.Type != "exit") enterableVoted.Add(target);
                    if (!directions.ContainsKey(target))
                        directions[target] = obj?.Pos != null && obj.Pos.Length >= 2
                            ? InferExitDirection(obj.Pos[0], obj.Pos[1], width, height)
                            : Direction.North;
                }
            }

            // With no living voters there is no majority. Without this return, threshold 1 would
            // accept any single vote.
            if (livingPlayers == 0) return false;

            int threshold = MajorityThreshold(livingPlayers);
            foreach (var kvp in votes)
            {
                // Iteration follows Dictionary order, but a strict majority can only be held by
                // one target. At most one entry can pass.
                if (kvp.Value >= threshold)
                {
                    targetSectionId = kvp.Key;
                    // directions always has a key for every voted target, because both loops add
                    // one the first time a target gets a vote.
                    exitDirection = directions[kvp.Key];
                    viaEnterable = enterableVoted.Contains(kvp.Key);
                    return true;
                }
            }

            return false;
        }

        /// <summary>Strict majority of the living party: floor(n/2) + 1, with 1 for n &lt;= 0.</summary>
        /// <remarks>
        /// For n &gt;= 2 the result is always &gt;= 2. The value 1 only arises for n &lt;= 0
        /// (no living players), which the caller guards against, or for n == 1.
        /// </remarks>
        public static int MajorityThreshold(int livingPlayers)
        {
            if (livingPlayers <= 0) return 1;
            // Examples: n=1 gives 1, n=2 gives 2, n=3 gives 2, n=4 gives 3.
            return (livingPlayers / 2) + 1;
        }

        /// <summary>How many players would vote in a round-exit resolution (living party, capable of voting).</summary>
        public static int CountLivingVoters(
            IReadOnlyDictionary<string, (int x, int y, string dir)> playerPositions,
            IReadOnlyDictionary<string, string> playersInside,
            Func<string, bool> isPlayerDead = null)
        {
            int livingPlayers = 0;
            if (playerPositions != null)
            {
                foreach (var kvp in playerPositions)
                {
                    if (IsNonVotingEntity(kvp.Key)) continue;
                    if (isPlayerDead != null && isPlayerDead(kvp.Key)) continue;
                    livingPlayers++;
                }
            }

            if (playersInside != null)
            {
                foreach (var kvp in playersInside)
                {
                    if (IsNonVotingEntity(kvp.Key)) continue;
                    if (isPlayerDead != null && isPlayerDead(kvp.Key)) continue;
                    if (playerPositions != null && playerPositions.ContainsKey(kvp.Key)) continue; // counted above
                    livingPlayers++;
                }
            }
            return livingPlayers;
        }

        /// <summary>Non-player round occupants are excluded from party-exit voters only.</summary>
        private static bool IsNonVotingEntity(string entityId)
        {
            return GridEnemyRoster.IsEnemyId(entityId) || CompanionPartyManager.IsCompanionId(entityId);
        }

        /// <summary>
        /// Pick a direction for an exit based on which map edge the cell lies within two
        /// cells of; North when none.
        /// </summary>
        public static Direction InferExitDirection(int x, int y, int width, int height)
        {
            // Check order: N > S > E > W when two edges are equally close (e.g. corners).
            if (y >= height - 2) return Direction.North;
            // A cell near both the top and bottom edges (height 4 or less) always resolves North,
            // because that check runs first.
            if (y < 2) return Direction.South;
            if (x >= width - 2) return Direction.East;
            if (x < 2) return Direction.West;
            return Direction.North;
        }
    }

    /// <summary>
    /// Pure spawn-point selection by group, side-effect free.
    /// </summary>
    public static class GridSpawnPointSelector
    {
        /// <summary>
        /// Selects the spawn points for an arriving group: those tagged with
        /// <paramref name="group"/> (Center when none is given), falling back to the
        /// whole spawn-point list when none are tagged.
        /// </summary>
        /// <remarks>
        /// Returns null when roomData has no spawn points at all.
        /// </remarks>
        public static System.Collections.Generic.List<SpawnPoint> SelectForGroup(
            RoomData roomData, string group, out bool usedFallback)
        {
            usedFallback = false;
            if (roomData?.spawnPoints == null || roomData.spawnPoints.Count == 0)
                return null;

            // A null or empty group means the Center group.
            string tag = string.IsNullOrEmpty(group) ? "Center" : group;
            var tagged = new System.Collections.Generic.List<SpawnPoint>();
            foreach (var sp in roomData.spawnPoints)
                if (sp.group == tag) tagged.Add(sp);

            usedFallback = tagged.Count == 0;
            // On fallback the returned list is roomData's own list, so callers that change it
            // change the room data.
            return usedFallback ? roomData.spawnPoints : tagged;
        }
    }

    /// <summary>
    /// Watches a player's Roaring Seal stock for ANY increase and fires a callback once per
    /// increase. Delta-based, not path-enumeration: every writer of the stock flows through
    /// <see cref="PartyInventory.OnChanged"/>, so one subscriber catches every gain.
    /// </summary>
    /// <remarks>
    /// The callback receives the new stock count and the currently-required seal count.
    /// No callback fires when the stock already held at least the required count before the gain.
    /// </remarks>
    public class RoaringSealGainWatcher : IDisposable
    {
        private readonly PartyInventory inventory;
        private readonly System.Func<int> requiredSealCount;
        private readonly System.Action<int, int> onSealGained;
        private int lastKnownCount;
        private int suppressDepth;

        public RoaringSealGainWatcher(
            PartyInventory inventory,
            System.Func<int> requiredSealCount,
            System.Action<int, int> onSealGained)
        {
            this.inventory = inventory;
            this.requiredSealCount = requiredSealCount;
            this.onSealGained = onSealGained;
            if (this.inventory != null)
            {
                // The baseline is read before subscribing, so the stock held at construction never
                // counts as a gain.
                lastKnownCount = this.inventory.GetCount("RoaringSeal");
                this.inventory.OnChanged += HandleInventoryChanged;
            }
        }

        /// <summary>Last observed stock count (test seam).</summary>
        public int LastKnownCount => lastKnownCount;

        /// <summary>
        /// Re-reads the stock WITHOUT firing the callback.
        /// </summary>
        public void Rebaseline()
        {
            lastKnownCount = inventory?.GetCount("RoaringSeal") ?? 0;
        }

        /// <summary>
        /// Runs a stock mutation with gain-watching SUPPRESSED, so an operator-forced set is
        /// not taken as a toll. The rebaseline afterwards is unconditional. Gameplay increases
        /// OUTSIDE this scope are never suppressed.
        /// </summary>
        public void ApplyWithoutPopup(System.Action mutation)
        {
            // This is a depth counter rather than a flag, so nested ApplyWithoutPopup calls stay
            // suppressed until the outermost one returns.
            suppressDepth++;
            try { mutation?.Invoke(); }
            finally
            {
                suppressDepth--;
                // This runs in finally, so a mutation that throws still leaves the baseline
                // matching the stock. Otherwise its partial change would later count as a gain.
                Rebaseline();
            }
        }

        /// <summary>Null-safe convenience: runs the mutation directly when no watcher is alive.</summary>
        public static void ApplyWithoutPopup(RoaringSealGainWatcher watcher, System.Action mutation)
        {
            if (watcher == null) { mutation?.Invoke(); return; }
            watcher.ApplyWithoutPopup(mutation);
        }

        public void Dispose()
        {
            if (inventory != null) inventory.OnChanged -= HandleInventoryChanged;
        }

        private void HandleInventoryChanged()
        {
            int current = inventory?.GetCount("RoaringSeal") ?? 0;
            int previous = lastKnownCount;
            lastKnownCount = current;
            // lastKnownCount is updated before the suppress check, so a forced set inside
            // ApplyWithoutPopup still moves the baseline. The next real gain is then measured from
            // the forced value.
            if (suppressDepth > 0) return;        // operator-forced set: not a toll
            if (current <= previous) return;      // no gain
            int requiredNow = requiredSealCount?.Invoke() ?? 0;
            // Gains that start at or above the requirement are ignored. A gain that crosses it
            // still fires, for example previous 2, required 3, current 3. When requiredNow is 0 or
            // less, every gain fires.
            if (requiredNow > 0 && previous >= requiredNow) return; // requirement was already met
            onSealGained?.Invoke(current, requiredNow);
        }
    }

    /// <summary>
    /// Ballistic throw math shared by dice landing prediction and targeting correction.
    /// Pure static helpers (no Unity lifecycle), so edit-mode tests can pin the math.
    /// </summary>
    public static class GridDiceBallistics
    {
        /// <summary>Floor on flight time: shorter flights are left uncorrected.</summary>
        private const float MinFlightTime = 0.05f;

        /// <summary>
        /// Time until a ballistic die (y' = y + vy*t - 0.5*g*t^2) reaches floorY, taking the
        /// later (descending) root. Degenerate inputs (no gravity, already on/below the floor
        /// with no upward push) return 0.
        /// </summary>
        public static float TimeToReachFloor(float y0, float vy, float g, float floorY = 0f)
        {
            if (g <= 0f) return 0f;
            float drop = y0 - floorY;
            // A die at or below the floor with no upward speed has no future crossing, so it
            // counts as already landed.
            if (drop <= 0f && vy <= 0f) return 0f;
            float disc = vy * vy + 2f * g * UnityEngine.Mathf.Max(0f, drop);
            // This takes the larger root of 0.5*g*t^2 - vy*t - drop = 0, the descending crossing.
            // Example: y0=1, vy=0, g=9.81 gives sqrt(19.62)/9.81, about 0.45 s. A negative drop is
            // clamped to 0, so a die below the floor that is thrown upward lands after 2*vy/g.
            return (vy + UnityEngine.Mathf.Sqrt(disc)) / g;
        }

        /// <summary>Where the die will be on the X/Z plane at its landing moment.</summary>
        public static UnityEngine.Vector2 PredictLandingXZ(
            UnityEngine.Vector3 spawn, UnityEngine.Vector3 velocity, float g, float floorY = 0f)
        {
            float t = TimeToReachFloor(spawn.y, velocity.y, g, floorY);
            return new UnityEngine.Vector2(spawn.x + velocity.x * t, spawn.z + velocity.z * t);
        }

        /// <summary>
        /// Returns a ballistic velocity that lands the die at the rect's nearest in-rect
        /// point. The velocity is returned unchanged when the flight is too short or the
        /// landing already lies in the rect.
        ///
        /// When the needed horizontal speed at the current flight time is within
        /// comfortHorizontalSpeed, only the horizontal velocity changes. Otherwise the vertical
        /// speed is raised (never lowered, clamped to maxLoftVerticalSpeed) for a higher arc,
        /// and the horizontal speed over that longer flight is clamped to hardMaxHorizontalSpeed.
        /// </summary>
        public static UnityEngine.Vector3 CorrectVelocityTowardRect(
            UnityEngine.Vector3 spawn, UnityEngine.Vector3 velocity, float g,
            UnityEngine.Rect targetRectXZ, float comfortHorizontalSpeed,
            float maxLoftVerticalSpeed, float hardMaxHorizontalSpeed)
        {
            float t = TimeToReachFloor(spawn.y, velocity.y, g);
            // Flights shorter than MinFlightTime would make distance/t explode, so they are left
            // as thrown.
            if (t < MinFlightTime) return velocity;

            var landing = new UnityEngine.Vector2(
                spawn.x + velocity.x * t, spawn.z + velocity.z * t);
            if (targetRectXZ.Contains(landing)) return velocity;

            var spawnXZ = new UnityEngine.Vector2(spawn.x, spawn.z);
            // The target is the nearest point of the rect to the predicted landing, not the rect's
            // centre. The die is moved only as far as needed to land on the edge.
            var nearest = new UnityEngine.Vector2(
                UnityEngine.Mathf.Clamp(landing.x, targetRectXZ.xMin, targetRectXZ.xMax),
                UnityEngine.Mathf.Clamp(landing.y, targetRectXZ.yMin, targetRectXZ.yMax));
            float distance = UnityEngine.Vector2.Distance(spawnXZ, nearest);
            // horizontal speed needed at the CURRENT vertical speed's flight time
            if (distance / t <= comfortHorizontalSpeed)
            {
                // short throw: current flight time already delivers on comfort pace
                var directSpeed = (nearest - spawnXZ) / t;
                return new UnityEngine.Vector3(directSpeed.x, velocity.y, directSpeed.y);
            }

            // Long throw: translation at comfort takes distance/comfort seconds; pick the
            // vertical speed that keeps the die in the air about that long.
            float flightAtComfort = distance / comfortHorizontalSpeed;
            // Vertical speed that keeps the die airborne for flightAtComfort seconds from height
            // spawn.y: solving 0 = y + vy*T - 0.5*g*T^2 for vy gives g*T/2 - y/T. Example: g=9.81,
            // y=1, T=1 gives about 3.9.
            float apexWanted = (g * flightAtComfort * 0.5f) - spawn.y / flightAtComfort;
            // The lower clamp bound is the current vertical speed, so the arc is only ever raised.
            // If velocity.y exceeds maxLoftVerticalSpeed, Mathf.Clamp returns the max, which is
            // the lower value.
            float loftVy = UnityEngine.Mathf.Clamp(apexWanted, velocity.y, maxLoftVerticalSpeed);

            // translate over THIS flight time
            float T = TimeToReachFloor(spawn.y, loftVy, g);
            if (T < MinFlightTime) return velocity; // degenerate guard
            var loftedSpeed = (nearest - spawnXZ) / T;
            // absolute horizontal ceiling: clamp the XZ speed magnitude back to hard max
            loftedSpeed = UnityEngine.Vector2.ClampMagnitude(loftedSpeed, hardMaxHorizontalSpeed);
            return new UnityEngine.Vector3(loftedSpeed.x, loftVy, loftedSpeed.y);
        }
    }

    /// <summary>
    /// Fallback for dice that fall below the map. When Y drops below the threshold, the die is
    /// repositioned a touch above its anchor with zeroed linear velocity and a random spin, so
    /// it lands near where it belongs instead of falling forever.
    /// </summary>
    public class GridDiceFallRescue : UnityEngine.MonoBehaviour
    {
        private const float FallRescueY = -2f;
        private const float RescueDropHeight = 1.2f;
        private const float RescueAngularSpeed = 6f;
        private const float RescueJitterRadius = 0.15f; // don't stack dice on one spot

        private UnityEngine.Rigidbody body;
        private System.Func<UnityEngine.Vector3> anchorProvider;

        /// <summary>
        /// Bounded rescue count: a die that keeps falling below the map gets
        /// <see cref="MaxRescues"/> rescue attempts, then is left alone.
        /// </summary>
        private const int MaxRescues = 2;
        private int rescuesUsed;

        public void Initialize(UnityEngine.Rigidbody body, System.Func<UnityEngine.Vector3> anchorProvider)
        {
            this.body = body;
            this.anchorProvider = anchorProvider;
        }

        private void Update()
        {
            TryRescue();
        }

        /// <summary>Public-to-assembly for tests: lift the die when it's fallen too far.</summary>
        internal bool TryRescue()
        {
            if (body == null || anchorProvider == null) return false;
            // After MaxRescues the die is no longer moved, even if it keeps falling.
            if (rescuesUsed >= MaxRescues) return false;
            // The rescue only fires once the die has dropped past FallRescueY, which is below the
            // floor.
            if (transform.position.y >= FallRescueY) return false;

            rescuesUsed++;
            var anchor = anchorProvider();
            var jitter = UnityEngine.Random.insideUnitCircle * RescueJitterRadius;
            // The height is set directly to RescueDropHeight and the anchor's own Y is ignored.
            // Jitter stays within RescueJitterRadius on X/Z so rescued dice don't stack.
            transform.position = new UnityEngine.Vector3(
                anchor.x + jitter.x, RescueDropHeight, anchor.z + jitter.y);
            body.linearVelocity = UnityEngine.Vector3.zero;
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * RescueAngularSpeed;
            UnityEngine.Debug.Log(
                $"[GridDiceFallRescue] Rescued die '{gameObject.name}' to {anchor} (attempt {rescuesUsed}/{MaxRescues})");
            return true;
        }
    }
}
