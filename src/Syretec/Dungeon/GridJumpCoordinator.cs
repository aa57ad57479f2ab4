using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Carries out one player jump: the arced half of the movement vocabulary. A step glides one
    /// cell; a leap carries the body over cells. <c>GridJumpRules</c> judges the landing against
    /// the character's reach, derived from Strength, Speed and a worn
    /// <c>JumpHeightMultiplier</c>. While turns are active, the turn gate pays for every cell
    /// jumped.
    /// Everything here is local-side planning, the rise-and-fall and the fall damage. The commit
    /// itself is <c>GridPlayerController</c>'s. Refusals are reasoned: a jump that does nothing
    /// logs why. If the room underneath the mover changes while the arc is in the air, the jump
    /// stops driving the visual and does not land.
    /// </summary>
    public sealed class GridJumpCoordinator : IDisposable
    {
        /// <summary>
        /// Only the jump itself is owned here. The commit, the movement hold and the turn payment
        /// are all asked of the controller, which owns the player's position.
        /// </summary>
        private readonly GridManager gridManager;
        private readonly IGridCommunicator communicator;
        private readonly GridPlayerController playerController;
        private readonly StatsService stats;
        private readonly PlayerEquipmentService equipment;
        private readonly GridTurnBasedCoordinator turns;
        private readonly ICoroutineRunner coroutineRunner;
        private readonly GridFallDamage fallDamage;
        private readonly Func<string, bool> isHumanPlayer;
        private readonly Func<string, bool> isFalling;
        /// <summary>
        /// Holds a player id from the moment TryJump accepts the jump until the coroutine's finally
        /// block runs. It is what makes a second TryJump refuse with "already mid-jump".
        /// </summary>
        private readonly HashSet<string> jumping = new HashSet<string>();
        /// <summary>
        /// Holds the last reach sent per player, so a stat change that leaves the reach equal sends
        /// nothing. The Unregistered event removes the entry, so a re-registered player is always
        /// sent again.
        /// </summary>
        private readonly Dictionary<string, GridJumpReach> publishedReach = new Dictionary<string, GridJumpReach>();

        public GridJumpCoordinator(
            GridManager gridManager,
            IGridCommunicator communicator,
            GridPlayerController playerController,
            StatsService stats,
            PlayerEquipmentService equipment,
            GridTurnBasedCoordinator turns,
            ICoroutineRunner coroutineRunner,
            GridFallDamage fallDamage,
            Func<string, bool> isHumanPlayer,
            Func<string, bool> isFalling = null)
        {
            this.gridManager = gridManager;
            this.communicator = communicator;
            this.playerController = playerController;
            this.stats = stats;
            this.equipment = equipment;
            this.turns = turns;
            this.coroutineRunner = coroutineRunner;
            this.fallDamage = fallDamage;
            this.isHumanPlayer = isHumanPlayer;
            this.isFalling = isFalling;
            // Both services may be null, for example in a room with no stats. ReachFor then falls
            // back to 0 for each missing input, and no publish events ever arrive.
            if (this.stats != null)
            {
                this.stats.OnEntityChanged += HandleEntityChanged;
            }
            if (this.equipment != null)
            {
                this.equipment.LoadoutChanged += HandleLoadoutChanged;
            }
        }

        /// <summary>
        /// Unsubscribes the same handlers the constructor added. Without this, the stats and
        /// equipment services would keep this coordinator alive and keep publishing through it.
        /// </summary>
        public void Dispose()
        {
            if (stats != null)
            {
                stats.OnEntityChanged -= HandleEntityChanged;
            }
            if (equipment != null)
            {
                equipment.LoadoutChanged -= HandleLoadoutChanged;
            }
        }

        /// <summary>The derived reach for a character — the one place the rule and the service meet.</summary>
        public GridJumpReach ReachFor(string entityId)
        {
            // A missing service counts as 0 Strength, 0 Speed and no multiplier. GridJumpRules
            // decides what reach that gives.
            return GridJumpRules.ReachFor(
                stats?.GetStat(entityId, CharacterStat.Strength) ?? 0,
                stats?.GetStat(entityId, CharacterStat.Speed) ?? 0,
                equipment?.EquippedEffectTotal(entityId, EventEffectKind.JumpHeightMultiplier) ?? 0);
        }

        /// <summary>True while the named player's jump animation and commit are in flight.</summary>
        public bool IsJumping(string playerId)
        {
            return !string.IsNullOrEmpty(playerId) && jumping.Contains(playerId);
        }

        /// <summary>
        /// Tries to have <paramref name="playerId"/> jump to (x, y). Returns false, with the
        /// reason logged, when the jump is refused.
        /// </summary>
        public bool TryJump(string playerId, int x, int y)
        {
            string refusal;
            if (IsJumping(playerId))
            {
                refusal = "already mid-jump";
            }
            else
            {
                // This is only a pre-check against the room as it stands now. The coroutine judges
                // the jump again after any step in flight has landed, because the start cell may
                // still change.
                refusal = RefusalFor(playerId, x, y, holdingBody: false, out _);
            }
            if (refusal != null)
            {
                LogRefusal(playerId, x, y, refusal);
                return false;
            }

            // The id is marked before the coroutine starts, so a TryJump in the same frame is
            // already refused.
            jumping.Add(playerId);
            coroutineRunner.StartCoroutine(Jump(playerId, x, y));
            return true;
        }

        /// <summary>
        /// When turns exist but are not active, the gate is null. In that case no movement is
        /// checked, the distance is not capped, and CommitLeap is charged 0 cells.
        /// </summary>
        private IGridTurnGate CurrentTurnGate => turns != null && turns.IsActive ? turns : null;

        /// <summary>Why this jump is refused, or <c>null</c>. <paramref name="cells"/> is the jump's distance.</summary>
        private string RefusalFor(string playerId, int x, int y, bool holdingBody, out int cells)
        {
            // cells must be set on every return path because it is an out parameter. Refusals that
            // happen before the position is known report 0.
            cells = 0;
            GridLogic logic = gridManager != null ? gridManager.Logic : null;
            if (logic == null || playerController == null || coroutineRunner == null)
            {
                return "no room is bound";
            }

            string movementRefusal = playerController.VoluntaryMoveRefusal(playerId, holdingBody);
            if (movementRefusal != null)
            {
                return movementRefusal;
            }
            (int fromX, int fromY, string)? position = logic.GetPlayerPosition(playerId);
            if (!position.HasValue)
            {
                return "off the grid";
            }
            // Distance is Chebyshev, so a diagonal cell counts as 1. A jump from (0,0) to (3,2) is
            // 3 cells and costs 3 movement.
            cells = GridActionResolver.Chebyshev(position.Value.fromX, position.Value.fromY, x, y);
            if (stats != null && stats.HasEntity(playerId) && !stats.IsAlive(playerId))
            {
                return "downed";
            }
            if (isFalling?.Invoke(playerId) == true)
            {
                return "falling down a hole";
            }

            GridJumpReach reach = ReachFor(playerId);
            IGridTurnGate turns = CurrentTurnGate;
            if (turns != null)
            {
                int remaining = turns.MoveRemainingFor(playerId);
                if (remaining <= 0)
                {
                    return "not their turn, or no movement left";
                }
                if (cells > remaining)
                {
                    return $"a {cells}-cell jump needs {cells} movement, {remaining} left";
                }
                // The remaining movement caps the reach. With 2 left, a character that could
                // otherwise leap 4 cells may land no more than 2 away.
                reach = reach.WithDistanceCap(remaining);
            }

            if (!GridJumpRules.CanLand(logic, playerId, x, y, reach, playerController.PlayerBlocksOccupancyPredicate))
            {
                // Used only for the log message. A positive value means the target is higher than
                // the start cell.
                int climb = logic.ElevationAt(x, y) - logic.ElevationAt(position.Value.fromX, position.Value.fromY);
                return $"no landing within {reach} ({cells} cells, {climb} levels up)";
            }
            return null;
        }

        private IEnumerator Jump(string playerId, int x, int y)
        {
            try
            {
                // The hold comes before the cancel and the wait, so no new voluntary step can
                // start while the jump waits for the current one to land.
                playerController.HoldEntityMovement(playerId);
                playerController.CancelPendingMovement(playerId);
                // A step whose tween is still running has committed its source/destination and is
                // merely between them. Judge the jump from the cell it has actually reached.
                yield return playerController.WaitForStepToLand(playerId, timeoutSeconds: 1.5f);
                // Even after waiting up to the settle time, a step can still be in flight. Jumping
                // from a cell the body has not reached would start the arc from the wrong place.
                if (playerController.IsStepInFlight(playerId))
                {
                    LogRefusal(playerId, x, y, "a step is still landing");
                    yield break;
                }
                // Judged only now, against the room as it stands once the step has landed.
                string refusal = RefusalFor(playerId, x, y, holdingBody: true, out int cells);
                if (refusal != null)
                {
                    LogRefusal(playerId, x, y, refusal);
                    yield break;
                }
                GridLogic logic = gridManager.Logic;
                (int fromX, int fromY, _) = logic.GetPlayerPosition(playerId).Value;
                int dropLevels = GridJumpRules.DropLevels(logic, fromX, fromY, x, y);
                GridCoordinateConverter positions = gridManager.Coordinates;
                GridJumpArc arc = new GridJumpArc(
                    positions.GridToWorldCharacter(fromX, fromY),
                    positions.GridToWorldCharacter(x, y),
                    cells);
                // The commit comes before any animation, so a commit the turn cannot pay for
                // leaves nothing moving. Its duration is the arc's length, so the committed move
                // and the visual end together.
                if (!playerController.CommitLeap(playerId, x, y, arc.Seconds, CurrentTurnGate != null ? cells : 0))
                {
                    LogRefusal(playerId, x, y, "the turn can't pay for it");
                    yield break;
                }
                Debug.Log($"[GridJumpCoordinator] {playerId} jumps ({fromX},{fromY}) → ({x},{y}): " +
                          $"{cells} cells, {dropLevels} levels down, {arc.Seconds:0.00}s");

                if (gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out GridCharacterVisual visual))
                {
                    // The flight stops driving the visual if the room is swapped or a hole fall
                    // takes the body. Both of these write to the same transform.
                    yield return GridJumpMotion.Fly(visual, arc, () =>
                        gridManager.Logic == logic && isFalling?.Invoke(playerId) != true);
                }
                else
                {
                    // Nothing to draw — the jump still takes its time.
                    yield return new WaitForSeconds(arc.Seconds);
                }

                // A room that changed during the flight gets no landing and no fall damage. The
                // finally block still releases the hold.
                if (gridManager.Logic == logic)
                {
                    Land(logic, playerId, x, y, dropLevels);
                }
            }
            finally
            {
                // Runs on every exit path, including refusals and an early stop. Without it, the
                // player would stay "jumping" and held for good.
                jumping.Remove(playerId);
                playerController?.ReleaseEntityMovement(playerId);
            }
        }

        private void Land(GridLogic logic, string playerId, int x, int y, int dropLevels)
        {
            // A hole under the landing square, or a fall already underway, hands the landing to
            // the hole fall. Applying damage here as well would count it twice.
            if (logic.HoleAt(x, y) != null || isFalling?.Invoke(playerId) == true)
            {
                return; // a pit under the landing — the hole fall takes over
            }
            // The last argument is 2 for a jump and 1 for a ledge drop (see
            // GridLedgeFallCoordinator). Its meaning is GridFallDamage's.
            int damage = fallDamage != null ? fallDamage.Apply(logic, playerId, dropLevels, 2) : 0;
            GridJumpMotion.PlayLanding(gridManager.Coordinates, x, y, hurt: damage > 0);
        }

        private void HandleEntityChanged(string entityId, CombatantModel model, StatsService.ChangeKind kind)
        {
            switch (kind)
            {
                case StatsService.ChangeKind.Registered:
                case StatsService.ChangeKind.StatChanged:
                    PublishReach(entityId, evenIfUnchanged: false);
                    break;
                case StatsService.ChangeKind.Unregistered:
                    publishedReach.Remove(entityId);
                    break;
            }
        }

        private void HandleLoadoutChanged(string playerId, string characterId)
        {
            // The publish is forced here, so the reach is sent again after a loadout change even
            // when it is equal to the last one sent.
            PublishReach(playerId, evenIfUnchanged: true);
        }

        /// <summary>
        /// Sends one player's jump reach to the server. Only human players' reach is sent, and
        /// only while the communicator is connected. Unless forced, a reach equal to the last one
        /// sent is skipped.
        /// </summary>
        private void PublishReach(string playerId, bool evenIfUnchanged)
        {
            if (string.IsNullOrEmpty(playerId) || isHumanPlayer == null || !isHumanPlayer(playerId))
            {
                return;
            }
            if (communicator == null || !communicator.IsConnected)
            {
                return;
            }

            GridJumpReach reach = ReachFor(playerId);
            // The cache is written only after a real send. A reach skipped while disconnected is
            // therefore not remembered and goes out on a later change.
            if (!evenIfUnchanged && publishedReach.TryGetValue(playerId, out GridJumpReach last) && last.Equals(reach))
            {
                return;
            }

            publishedReach[playerId] = reach;
            communicator.SetCharacterJumpReach(playerId, reach.Distance, reach.Height, default);
        }

        private static void LogRefusal(string playerId, int x, int y, string reason)
        {
            Debug.Log($"[GridJumpCoordinator] Rejected jump from {playerId} to ({x},{y}) — {reason}");
        }
    }
}
