/*
 * Runs hidden-object perception checks as players move on the grid. Initialize stores the room and
 * services, builds one trigger for each hidden object that has a positive perception radius, a
 * reveal check and a position, and subscribes to player arrival events. On each arrival, every
 * trigger is tested against the object's current hidden state, the skill-check memory and a
 * Chebyshev distance to the object's footprint. A passing trigger is marked resolved before its
 * check runs. A successful check reveals the object: holes right away, other objects after the
 * banner shows its result. Dispose unsubscribes and clears the triggers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    public class GridPerceptionController
    {
        /// <summary>
        /// Data for one hidden object, fixed when the triggers are built: its cells, the reach in
        /// cells, the DC and the skill to roll.
        /// </summary>
        public struct PerceptionTrigger
        {
            public RoomObject Object;
            public List<(int x, int y)> Footprint;
            public int Radius;
            public int DifficultyClass;
            public Skill Skill;
        }

        private readonly List<PerceptionTrigger> triggers = new();
        private IGridGameContext game;
        private GridManager gridManager;
        private GridPlayerController playerController;
        private RoomData roomData;
        /// <summary>
        /// Checked by the delayed reveal coroutine, so a reveal scheduled before Dispose does
        /// nothing.
        /// </summary>
        private bool disposed;

        public IReadOnlyList<PerceptionTrigger> Triggers => triggers;
        public RoomData BoundRoom => roomData;

        public void Initialize(RoomData roomData, GridManager gridManager, GridPlayerController playerController, IGridGameContext game)
        {
            this.roomData = roomData;
            this.gridManager = gridManager;
            this.playerController = playerController;
            this.game = game;
            disposed = false;

            // Triggers are built before the arrival handler is attached, so the first arrival
            // already sees them.
            RebuildTriggers();

            if (this.playerController != null)
            {
                this.playerController.OnPlayerArrivedAtCell += HandlePlayerArrivedAtCell;
            }

            Debug.Log($"[GridPerceptionController] Initialized with {triggers.Count} perception trigger(s)");
        }

        public void Dispose()
        {
            if (playerController != null)
            {
                playerController.OnPlayerArrivedAtCell -= HandlePlayerArrivedAtCell;
            }

            triggers.Clear();
            playerController = null;
            disposed = true;
        }

        /// <summary>
        /// Only objects that start hidden, have a positive radius, a reveal check and at least an
        /// x,y position become triggers.
        /// </summary>
        private void RebuildTriggers()
        {
            triggers.Clear();

            var objects = roomData?.objects;
            if (objects == null)
                return;

            foreach (var obj in objects)
            {
                if (!obj.hidden)
                    continue;
                if (obj.perceptionRadius <= 0)
                    continue;
                if (obj.revealCheck == null)
                    continue;
                if (obj.pos == null || obj.pos.Length < 2)
                    continue;

                // Multi-cell objects are expanded to every cell they cover, so distance is
                // measured to the nearest occupied cell.
                var footprint = GridLogic.ExpandMultiCellPositions(obj.pos, obj.size);

                // The skill defaults to Perception when the name is empty or does not match a
                // Skill value, ignoring case.
                var skill = Skill.Perception;
                if (!string.IsNullOrEmpty(obj.revealCheck.skill)
                    && Enum.TryParse(obj.revealCheck.skill, ignoreCase: true, out Skill parsed))
                {
                    skill = parsed;
                }

                triggers.Add(new PerceptionTrigger
                {
                    Object = obj,
                    Footprint = footprint,
                    Radius = obj.perceptionRadius,
                    DifficultyClass = obj.revealCheck.difficultyClass,
                    Skill = skill
                });
            }
        }

        private void HandlePlayerArrivedAtCell(string playerId, int x, int y)
        {
            if (game == null)
                return;

            var room = roomData;
            if (room == null)
                return;

            var roomId = room.roomId;
            var memory = game.SkillCheckMemory;
            var logic = gridManager?.Logic;

            for (int i = 0; i < triggers.Count; i++)
            {
                var trigger = triggers[i];

                // An object whose state cannot be found counts as not hidden, so no check fires
                // for it.
                bool isCurrentlyHidden = false;
                if (logic != null && logic.TryGetObject(trigger.Object.id, out var state))
                    isCurrentlyHidden = state.Hidden;

                if (!ShouldFirePerception(trigger, isCurrentlyHidden, memory, roomId, playerId, x, y))
                    continue;

                // The check is recorded as resolved before it runs, so it happens only once per
                // room, object and player, whatever the result.
                memory.MarkResolved(GridSkillCheckMemory.PerceptionKey(roomId, trigger.Object.id, playerId));
                RunPerceptionCheck(playerId, trigger);
            }
        }

        public static bool ShouldFirePerception(
            PerceptionTrigger trigger,
            bool isCurrentlyHidden,
            GridSkillCheckMemory memory,
            string roomId,
            string playerId,
            int playerX,
            int playerY)
        {
            // Returns true only for an object that is still hidden, has no resolved check for this
            // room and player, and has a footprint cell in range. A null memory skips the
            // once-only test.
            if (trigger.Object == null)
                return false;

            if (!isCurrentlyHidden)
                return false;

            if (memory != null)
            {
                var key = GridSkillCheckMemory.PerceptionKey(roomId, trigger.Object.id, playerId);
                if (memory.HasResolved(key))
                    return false;
            }

            return IsWithinChebyshevRadius(playerX, playerY, trigger.Footprint, trigger.Radius);
        }

        /// <summary>
        /// Chebyshev distance counts diagonal steps as one. Footprint cell (5,5) and player (7,4)
        /// give max(2,1) = 2, which is within a radius of 2.
        /// </summary>
        public static bool IsWithinChebyshevRadius(int x, int y, IReadOnlyList<(int x, int y)> footprint, int radius)
        {
            if (footprint == null)
                return false;

            for (int i = 0; i < footprint.Count; i++)
            {
                var cell = footprint[i];
                int dist = Mathf.Max(Mathf.Abs(cell.x - x), Mathf.Abs(cell.y - y));
                if (dist <= radius)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rolls the check with advantage when proficient, showing a compact pass/fail banner for
        /// the player.
        /// </summary>
        internal void RunPerceptionCheck(string playerId, PerceptionTrigger trigger)
        {
            var objectId = trigger.Object.id;
            var result = GridSkillCheckManager.ResolveAndPresentForPlayer(
                playerId,
                game,
                gridManager,
                trigger.Skill,
                trigger.DifficultyClass,
                proficiencyGrantsAdvantage: true,
                style: WorldSpaceSkillCheckBanner.DisplayStyle.Compact,
                mode: WorldSpaceSkillCheckBanner.ResultMode.PassFail);
            // Holes are revealed straight away. Other objects wait for the banner's result beat. A
            // failed check reveals nothing.
            if (result.Success && GridHoles.IsHole(trigger.Object.type))
            {
                if (gridManager != null)
                    gridManager.RoomObjects.RevealHiddenObjectAsync(
                        objectId, flourish: true);
            }
            else if (result.Success)
            {
                // Wait until the pass/fail banner shows its result before the item pops in.
                game.StartCoroutine(RevealAfterResultBeat(objectId));
            }

            Debug.Log($"[GridPerceptionController] {playerId} {(result.Success ? "PASS" : "FAIL")} on '{trigger.Object.id}' " +
                      $"(d20={result.D20Roll}, mod={result.Modifier}, DC={trigger.DifficultyClass}, adv={result.HadAdvantage})");
        }

        internal IEnumerator RevealAfterResultBeat(string objectId)
        {
            yield return new WaitForSeconds(WorldSpaceSkillCheckBanner.SecondsUntilResultShown);
            // Skips the reveal if the controller was disposed, or the grid manager was cleared,
            // during the wait.
            if (disposed || gridManager == null)
                yield break;

            gridManager.RoomObjects.RevealHiddenObjectAsync(objectId, flourish: true);
        }
    }
}
