using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Owns the roam-turn <-> stealth-overlay handoff to <see cref="GridTurnBasedCoordinator"/>.
    ///
    /// While any character is hidden from a live watcher in stealth-eligible state the
    /// coordinator is put into Explore; the moment detection is suppressed, combat starts or
    /// the hidden actor drops out, the coordinator leaves Explore again so enemies resume real
    /// turn-based play. The director emits no speech.
    ///
    /// Invariants:
    ///  - Only owns explore transitions. It yields (does not fight) when the coordinator is
    ///    already active — it never hijacks combat or another trigger.
    ///  - An explicit Explore taken by someone else is never reverted.
    /// </summary>
    public class GridStealthTurnDirector : System.IDisposable
    {
        private readonly GridStealthController stealth;
        private readonly GridTurnBasedCoordinator turns;
        private readonly GridCombatCoordinator combatCoordinator;
        private bool combatActive;
        private bool disposed;

        /// <summary>
        /// Null stealth or turns leaves the director inert: nothing is subscribed and every
        /// Evaluate call returns early, so Dispose also has nothing to undo.
        /// </summary>
        public GridStealthTurnDirector(GridStealthController stealth, GridTurnBasedCoordinator turns,
            GridCombatCoordinator combatCoordinator = null)
        {
            this.stealth = stealth;
            this.turns = turns;
            this.combatCoordinator = combatCoordinator;
            if (this.stealth == null || this.turns == null)
            {
                return;
            }

            this.stealth.OnPlayerHiddenChanged += HandleHiddenChanged;
            this.stealth.OnWatchedCellsChanged += Evaluate;
            this.stealth.OnPlayerSpotted += HandlePlayerSpotted;
            this.turns.OnTurnStarted += HandleTurnStarted;
            if (this.combatCoordinator != null)
            {
                this.combatCoordinator.OnCombatStarted += HandleCombatStarted;
                this.combatCoordinator.OnCombatEnded += HandleCombatEnded;
            }
            // Initial evaluation catches a hidden-under-watch state that already held before the
            // handlers were attached.
            Evaluate();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;

            if (stealth != null)
            {
                stealth.OnPlayerHiddenChanged -= HandleHiddenChanged;
                stealth.OnWatchedCellsChanged -= Evaluate;
                stealth.OnPlayerSpotted -= HandlePlayerSpotted;
                // Clears the overlay flag before leaving Explore so no stale stealth flag outlives
                // the director.
                stealth.SetStealthTurnsActive(false);
            }
            if (turns != null)
            {
                turns.OnTurnStarted -= HandleTurnStarted;
                // ExitExplore leaves an explicitly entered Explore alone, and an inert director
                // has no Explore to undo.
                if (stealth != null)
                {
                    turns.ExitExplore();
                }
            }
            if (combatCoordinator != null)
            {
                combatCoordinator.OnCombatStarted -= HandleCombatStarted;
                combatCoordinator.OnCombatEnded -= HandleCombatEnded;
            }
        }

        private void HandleHiddenChanged(string playerId, bool hidden)
        {
            Evaluate();
        }

        private void HandlePlayerSpotted(string playerId, string watcherObjectId, bool wasHidden)
        {
            Evaluate();
        }

        private void HandleCombatStarted()
        {
            combatActive = true;
            Evaluate();
        }

        // Combat ended — restore stealth turns if the condition still holds.
        private void HandleCombatEnded()
        {
            combatActive = false;
            Evaluate();
        }

        private void HandleTurnStarted(string actorId)
        {
            // Turn events may still arrive during teardown; after disposal the stealth controller
            // must not be advanced.
            if (disposed)
            {
                return;
            }

            // The controller handles the turn first so that Evaluate reads the hidden and watcher
            // counts as they stand after it.
            stealth?.HandleTurnStarted(actorId);
            Evaluate();
        }

        /// <summary>
        /// All four conditions must hold: at least one hidden player, at least one watcher,
        /// detection not suppressed and no combat. For example, 1 hidden and 0 watchers gives
        /// false.
        /// </summary>
        public static bool ShouldRunStealthTurns(int hiddenCount, int watcherCount,
            bool detectionSuppressed, bool combatActive)
        {
            return hiddenCount > 0 && watcherCount > 0 && !detectionSuppressed && !combatActive;
        }

        private void Evaluate()
        {
            if (disposed || stealth == null || turns == null)
            {
                return;
            }

            bool desired = ShouldRunStealthTurns(
                stealth.HiddenPlayers.Count, stealth.Watchers.Count,
                stealth.IsDetectionSuppressed, combatActive);

            // Explore counts as ours only while the coordinator is both active and in Explore
            // mode; any other active mode belongs to someone else.
            bool ownsExplore = turns.IsActive && turns.Mode == GridTurnMode.Explore;

            // Enter only from an idle coordinator, so an active combat or other mode is never
            // replaced.
            if (desired && !turns.IsActive)
            {
                Debug.Log("[GridStealthTurnDirector] Hidden player under live watchers — entering stealth turns");
                turns.EnterExplore();
                // Re-read after EnterExplore, because entry may not leave the coordinator active
                // in Explore.
                ownsExplore = turns.IsActive && turns.Mode == GridTurnMode.Explore;
            }
            else if (!desired && ownsExplore && !turns.ExploreEnteredExplicitly)
            {
                Debug.Log("[GridStealthTurnDirector] Stealth condition cleared — exiting stealth turns");
                turns.ExitExplore();
                ownsExplore = false;
            }

            // Sole writer of the overlay flag — mirrors explore ownership.
            bool wantFlag = ownsExplore && desired;
            stealth.SetStealthTurnsActive(wantFlag);
        }
    }
}
