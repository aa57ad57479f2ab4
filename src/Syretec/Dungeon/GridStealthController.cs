using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Owns watcher vision-cone unions, per-player hidden flags, and the watch-and-reveal
    /// detection contest. The grid player is the *target* of the contest; vision-source
    /// instances are the watchers. Pure decision logic is exposed as static helpers so it
    /// can be covered by EditMode tests.
    /// </summary>
    public class GridStealthController
    {
        public struct VisionWatcher
        {
            public RoomObject Object;
            public List<(int x, int y)> Footprint;
            public string Facing;
            public int Range;
            // Wisdom modifier (+/-) plus the vision's perception bonus.
            public int PerceptionModifier;
            public HashSet<(int x, int y)> VisibleCells;
        }

        public event Action OnWatchedCellsChanged;
        public event Action<string, bool> OnPlayerHiddenChanged;
        // (playerId, spotterObjectId, afterFailedContest) — the flag is false when an
        // unhidden player simply walks into a watched cell.
        public event Action<string, string, bool> OnPlayerSpotted;
        public event Action<string, HideRefusalReason> OnHideRefused;

        private IGridGameContext game;
        private GridManager gridManager;
        private GridPlayerController playerController;
        private IGridTurnGate turnGate;
        private RoomData roomData;
        private Func<bool> detectionSuppressed;
        private GridCombatCoordinator combatCoordinator;
        private bool combatActive;
        private bool combatSubscribed;
        private Func<string, bool> isInvisible;
        private bool statsSubscribed;
        private bool stealthTurnsActive;

        private readonly List<VisionWatcher> watchers = new List<VisionWatcher>();
        private readonly HashSet<(int x, int y)> watchedCells = new HashSet<(int, int)>();
        private readonly HashSet<string> hiddenPlayers = new HashSet<string>();
        private string watcherSignature = "";
        private readonly HashSet<string> contestedThisTurn = new HashSet<string>();

        // Re-entrancy guard for detection resolution. See HandlePlayerArrivedAtCell.
        private bool resolvingDetection;

        // Tear-down guard: set true in Dispose() so a pending deferred spot does nothing.
        private bool disposed;

        /// <summary>Turns a successful combat hide stays Invisible.</summary>
        public const int CombatHideInvisibleTurns = 2;

        /// <summary>True while a deferred (contest-committed) spot is pending resolution.</summary>
        public bool IsResolvingDetection => resolvingDetection;

        /// <summary>
        /// Seconds after a failed stealth check, on top of the time the result banner needs to
        /// land, before the watcher picks up the player. Test-tunable via
        /// <see cref="ScheduleAfterSecondsForTest"/>.
        /// </summary>
        public const float SpotDwellAfterFailureSeconds = 0.5f;
        /// <summary>
        /// Example: if the banner needs 1.0 s to land, the spot fires 1.5 s after the failed roll.
        /// </summary>
        public static float SecondsBeforeSpotAfterFailedContest =>
            WorldSpaceSkillCheckBanner.SecondsUntilResultLanded + SpotDwellAfterFailureSeconds;

        /// <summary>
        /// Test seam: when set, the deferred spot runs via this instead of a wall-clock
        /// coroutine, so a test can fire it synchronously.
        /// </summary>
        internal Action<float, Action> ScheduleAfterSecondsForTest { get; set; }

        /// <summary>Test seam: replaces the invisibility lookup.</summary>
        internal void SetInvisibilityProbeForTest(Func<string, bool> probe)
        {
            isInvisible = probe;
        }

        /// <summary>
        /// Test seam: overrides the player position read, so tests can run without a
        /// constructed <c>GridLogic</c>.
        /// </summary>
        internal Func<string, (int x, int y)?> PlayerPositionProbeForTest { get; set; }

        private (int x, int y)? ResolvePlayerPosition(string playerId)
        {
            if (PlayerPositionProbeForTest != null) return PlayerPositionProbeForTest(playerId);
            var pos = gridManager?.Logic?.GetPlayerPosition(playerId);
            return pos.HasValue ? (pos.Value.x, pos.Value.y) : ((int x, int y)?)null;
        }

        public IReadOnlyCollection<(int x, int y)> WatchedCells => watchedCells;
        public IReadOnlyCollection<string> HiddenPlayers => hiddenPlayers;
        public IReadOnlyList<VisionWatcher> Watchers => watchers;
        public bool IsDetectionSuppressed => detectionSuppressed?.Invoke() ?? false;

        public void Initialize(RoomData roomData, GridManager gridManager,
                               GridPlayerController playerController, IGridGameContext game,
                               GridCombatCoordinator combatCoordinator = null,
                               IGridTurnGate turnGate = null)
        {
            this.roomData = roomData;
            this.gridManager = gridManager;
            this.playerController = playerController;
            this.game = game;
            this.combatCoordinator = combatCoordinator;
            this.turnGate = turnGate;
            // Watchers are built before subscribing, so the first arrival event sees a populated
            // cone set and a current signature.
            RebuildWatchers();
            if (playerController != null)
                playerController.OnPlayerArrivedAtCell += HandlePlayerArrivedAtCell;
            if (this.combatCoordinator != null && !combatSubscribed)
            {
                this.combatCoordinator.OnCombatStarted += HandleCombatStarted;
                this.combatCoordinator.OnCombatEnded += HandleCombatEnded;
                combatSubscribed = true;
            }
            if (this.game?.Stats != null)
            {
                // An injected probe from the test seam is kept. The default lookup is installed
                // only when none is set.
                if (isInvisible == null)
                    isInvisible = id => GridInvisibilityRules.IsInvisible(this.game?.Stats?.Get(id));
                this.game.Stats.OnEntityChanged += HandleEntityChangedForInvisibility;
                statsSubscribed = true;
            }
            // This runs after the invisibility lookup is installed, so players who are already
            // Invisible get hidden when the room starts.
            PinInvisiblePlayers();
            Debug.Log($"[GridStealthController] Initialized with {watchers.Count} watcher(s), {watchedCells.Count} watched cell(s)");
        }

        /// <summary>
        /// Tear-down. Clears per-player hidden flags with a final OnPlayerHiddenChanged per
        /// player so subscribing renderers don't leak across room instances; unsubscribes
        /// from the player, combat and stats events; clears watchers and watched cells and
        /// drops the detection-suppression callback and injected dependencies.
        /// </summary>
        public void Dispose()
        {
            // This is set first so a deferred spot or stats callback arriving during teardown
            // becomes a no-op.
            disposed = true;
            resolvingDetection = false;

            // Untangle hidden flags first so dependents release them before we sever.
            if (hiddenPlayers.Count > 0)
            {
                // A copy is taken because SetHidden removes from hiddenPlayers while the loop
                // runs.
                var ids = new List<string>(hiddenPlayers);
                foreach (var id in ids) SetHidden(id, false);
            }

            if (playerController != null)
                playerController.OnPlayerArrivedAtCell -= HandlePlayerArrivedAtCell;

            if (combatCoordinator != null && combatSubscribed)
            {
                combatCoordinator.OnCombatStarted -= HandleCombatStarted;
                combatCoordinator.OnCombatEnded -= HandleCombatEnded;
            }
            combatSubscribed = false;

            if (statsSubscribed && game?.Stats != null)
                game.Stats.OnEntityChanged -= HandleEntityChangedForInvisibility;
            statsSubscribed = false;
            stealthTurnsActive = false;
            contestedThisTurn.Clear();

            watchers.Clear();
            watchedCells.Clear();
            detectionSuppressed = null;

            playerController = null;
            combatCoordinator = null;
            turnGate = null;
        }

        public bool IsHidden(string playerId) => hiddenPlayers.Contains(playerId);
        public bool IsWatched(int x, int y) => watchedCells.Contains((x, y));
        public void SetDetectionSuppressed(Func<bool> suppressed) => detectionSuppressed = suppressed;

        /// <summary>
        /// Rebuild watcher cones from current room state and fire
        /// OnWatchedCellsChanged only when the cell union actually changed. Called by
        /// the owner after a state mutation that didn't pass through our detection path.
        /// </summary>
        public void RefreshWatchers()
        {
            bool changed = RebuildWatchers();
            if (changed) OnWatchedCellsChanged?.Invoke();
        }

        // ───────────────── Invisibility ─────────────────

        private bool IsInvisiblePlayer(string playerId) => isInvisible?.Invoke(playerId) ?? false;

        // Players already Invisible when the room starts are hidden from the outset.
        private void PinInvisiblePlayers()
        {
            if (game?.Players == null) return;
            foreach (var id in game.Players.Keys)
            {
                if (IsInvisiblePlayer(id) && !hiddenPlayers.Contains(id)) SetHidden(id, true);
            }
        }

        private void HandleEntityChangedForInvisibility(string entityId, CombatantModel model, StatsService.ChangeKind kind)
        {
            if (disposed) return;
            if (kind != StatsService.ChangeKind.StatusAdded && kind != StatsService.ChangeKind.StatusRemoved) return;
            // Status changes on non-player entities, such as enemies, are ignored here.
            if (game?.Players == null || !game.Players.ContainsKey(entityId)) return;

            bool invisible = GridInvisibilityRules.IsInvisible(model);
            // Only a transition counts. An added status that leaves the player not Invisible, or a
            // removal that leaves another Invisible source, does nothing.
            if (kind == StatsService.ChangeKind.StatusAdded && invisible)
            {
                HandleInvisibilityGained(entityId);
                return;
            }
            if (kind == StatsService.ChangeKind.StatusRemoved && !invisible)
                HandleInvisibilityLost(entityId);
        }

        internal void HandleInvisibilityGained(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            if (!hiddenPlayers.Contains(playerId)) SetHidden(playerId, true);
        }

        // Out of combat the player stays hidden after Invisible ends; in combat it breaks.
        internal void HandleInvisibilityLost(string playerId)
        {
            // Out of combat the hidden flag outlives Invisible. Only an active combat clears it.
            if (!hiddenPlayers.Contains(playerId)) return;
            if (combatActive) SetHidden(playerId, false);
        }

        /// <summary>
        /// Hide/exposure intent from a player. Re-validated at every commit point.
        /// <paramref name="data"/> may carry {"hidden": bool}; absent means toggle.
        /// </summary>
        public void HandleHideIntent(string playerId, Dictionary<string, object> data)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            bool currentlyHidden = hiddenPlayers.Contains(playerId);
            bool wantHidden = !currentlyHidden;   // toggle default
            // An explicit non-bool "hidden" value is ignored and the intent falls back to
            // toggling.
            if (data != null && data.TryGetValue("hidden", out var h) && h is bool b) wantHidden = b;

            if (wantHidden == currentlyHidden) return;   // no-op intent

            // Leaving hiding voluntarily ends Invisible too.
            if (!wantHidden && IsInvisiblePlayer(playerId))
                GridInvisibilityRules.Cancel(game?.Stats, playerId);

            if (wantHidden)
            {
                // An Invisible player hides without a check.
                if (IsInvisiblePlayer(playerId))
                {
                    SetHidden(playerId, true);
                    return;
                }

                // No-Action refusal applies in combat.
                if (combatActive)
                {
                    // With no turn gate, combat hiding is always refused, because no Action can be
                    // checked or spent.
                    if (turnGate == null || !turnGate.CanSpendAction(playerId))
                    {
                        Debug.Log($"[GridStealthController] Combat hide refused for {playerId}: NoAction");
                        OnHideRefused?.Invoke(playerId, HideRefusalReason.NoAction);
                        return;
                    }
                    // The Action is spent before the roll and is not refunded if the contest
                    // fails.
                    turnGate.TrySpendAction(playerId);
                    RunCombatHideContest(playerId);
                    return;
                }

                // Out of combat: defensive re-validation — sweeping just before reading the
                // footing (a cheap no-op when nothing invalidated it since the last walk).
                RefreshWatchersIfStale();

                bool observed = false;
                // An unknown position counts as unobserved, so the hide is allowed.
                var pos = ResolvePlayerPosition(playerId);
                if (pos.HasValue) observed = IsWatched(pos.Value.x, pos.Value.y);

                var refusal = ValidateHideRequest(wantsHidden: true,
                                                  combatActive: combatActive,
                                                  standingCellWatched: observed,
                                                  detectionSuppressed: detectionSuppressed?.Invoke() ?? false);
                if (refusal.HasValue)
                {
                    Debug.Log($"[GridStealthController] Hide refused for {playerId}: {refusal.Value}");
                    OnHideRefused?.Invoke(playerId, refusal.Value);
                    return;
                }
            }

            SetHidden(playerId, wantHidden);
        }

        /// <summary>
        /// Pure validation. Returns null when the request is allowed, else the structured
        /// refusal reason. Out of combat hiding requires standing off any watched cell; in
        /// combat the seam lives in HandleHideIntent directly (gate-driven Action spend).
        /// </summary>
        public static HideRefusalReason? ValidateHideRequest(bool wantsHidden, bool combatActive,
                                                             bool standingCellWatched,
                                                             bool detectionSuppressed)
        {
            if (!wantsHidden) return null;
            // Refuse hiding while standing on a watched cell unless detection is suppressed.
            if (standingCellWatched && !detectionSuppressed)
                return HideRefusalReason.Observed;
            return null;
        }

        /// <summary>Detection fires iff some watcher saw the player's cell and suppression is off.</summary>
        public static bool ShouldRunDetection(bool suppressed, bool anyWatcherSeesCell) =>
            !suppressed && anyWatcherSeesCell;

        /// <summary>
        /// Highest watcher total strictly greater than sneakTotal exposes the player; ties default
        /// to the player remaining hidden. Returns the spotting watcher id (or null when
        /// undetected).
        /// </summary>
        public static string ResolveContest(int sneakTotal, IReadOnlyList<(string id, int total)> watcherTotals)
        {
            string best = null;
            // Starts at int.MinValue so a watcher with a negative total can still become the best.
            int bestTotal = int.MinValue;
            if (watcherTotals != null)
            {
                for (int i = 0; i < watcherTotals.Count; i++)
                {
                    // Strict greater-than keeps the first of several watchers tied on the top
                    // total, so the earliest entry in list order is reported as the spotter.
                    if (watcherTotals[i].total > bestTotal)
                    {
                        bestTotal = watcherTotals[i].total;
                        best = watcherTotals[i].id;
                    }
                }
            }
            // Null or empty watcherTotals leaves best null, so no watchers means undetected
            // whatever the sneak total is.
            if (best == null) return null;
            // Strict less-than: a watcher total equal to sneakTotal leaves the player hidden.
            // Example: sneak 14 against totals {12, 14} gives null; against {12, 15} it gives the
            // id with 15.
            return sneakTotal < bestTotal ? best : null;
        }

        /// <summary>
        /// Watcher perception modifier: Wisdom modifier plus the vision's perception bonus.
        /// Falls back to the catalog base-stat lookup for props without baseStats.
        /// </summary>
        public static int ResolvePerceptionModifier(RoomObject obj)
        {
            if (obj == null) return 0;

            int wisdom = 0;
            if (obj.baseStats != null && obj.baseStats.TryGetValue(CharacterStat.Wisdom, out var w))
            {
                wisdom = w;
            }
            else if (!string.IsNullOrEmpty(obj.characterId))
            {
                CombatantCatalogEntry entry = CombatantCatalog.GetBaseStats(obj.characterId, true);
                if (entry != null) wisdom = entry.GetStat(CharacterStat.Wisdom);
            }
            // Props with no Wisdom source count as Wisdom 0, so they get the ability modifier for
            // 0 plus their perception bonus.
            return SkillCheckUtils.GetAbilityModifier(wisdom) + (obj.vision?.perceptionBonus ?? 0);
        }

        /// <summary>
        /// Watcher eligibility: has a vision range, sits on the grid, and — when a GridLogic is
        /// given — has a live state there that isn't hidden.
        /// </summary>
        public static bool IsEligibleWatcher(RoomObject obj, GridLogic logic)
        {
            // Range 0 or less means the object cannot see, so it is not treated as a watcher.
            if (obj == null || obj.vision == null || obj.vision.range <= 0) return false;
            if (obj.pos == null || obj.pos.Length < 2) return false;
            if (logic != null)
            {
                // An object missing from the live logic, or hidden there, is not a watcher.
                // Without a logic, only the authored data is checked.
                if (!logic.TryGetObject(obj.id, out var state) || state.Hidden) return false;
            }
            return true;
        }

        // ───────────────── Out-of-combat detection ─────────────────

        internal void HandlePlayerArrivedAtCell(string playerId, int x, int y)
        {
            if (roomData == null) return;
            // Arrivals during a pending deferred spot are ignored, so a walk cannot start a second
            // contest before the first one resolves.
            if (resolvingDetection) return;
            RefreshWatchersIfStale();
            if (watchers.Count == 0) return;

            // Per-watcher cones are checked rather than the union, because the contest only rolls
            // the watchers that actually see this cell.
            var seeing = WatchersSeeing(x, y);
            if (!ShouldRunDetection(detectionSuppressed?.Invoke() ?? false, seeing != null)) return;
            ResolveExposure(playerId, seeing);
        }

        // Null when no watcher sees the cell.
        private List<VisionWatcher> WatchersSeeing(int x, int y)
        {
            List<VisionWatcher> seeing = null;
            for (int i = 0; i < watchers.Count; i++)
            {
                if (watchers[i].VisibleCells.Contains((x, y)))
                {
                    if (seeing == null) seeing = new List<VisionWatcher>();
                    seeing.Add(watchers[i]);
                }
            }
            return seeing;
        }

        private void ResolveExposure(string playerId, List<VisionWatcher> seeing)
        {
            // A player who is not hidden is spotted right away with no roll, credited to the first
            // watcher in room order that sees the cell.
            if (!hiddenPlayers.Contains(playerId))
            {
                OnPlayerSpotted?.Invoke(playerId, seeing[0].Object.id, false);
                return;
            }

            // With stealth turns on, a player is contested at most once per turn.
            if (stealthTurnsActive)
            {
                if (contestedThisTurn.Contains(playerId)) return;
                contestedThisTurn.Add(playerId);
            }

            if (IsInvisiblePlayer(playerId))
            {
                PresentInvisibleAutoPass(playerId);
                return;
            }
            RunStealthContest(playerId, seeing);
        }

        public void SetStealthTurnsActive(bool active)
        {
            stealthTurnsActive = active;
            if (!active) contestedThisTurn.Clear();
        }

        /// <summary>
        /// At the start of a hidden player's turn, re-contest against every watcher that
        /// sees their current cell.
        /// </summary>
        public void HandleTurnStarted(string playerId)
        {
            if (disposed || string.IsNullOrEmpty(playerId)) return;
            // This entry is cleared even when stealth turns are off, so a stale entry cannot block
            // this player's first contest once turns switch on.
            contestedThisTurn.Remove(playerId);
            if (!stealthTurnsActive) return;
            if (resolvingDetection) return;
            if (!hiddenPlayers.Contains(playerId)) return;

            var pos = ResolvePlayerPosition(playerId);
            if (!pos.HasValue) return;
            RefreshWatchersIfStale();
            if (watchers.Count == 0) return;

            var seeing = WatchersSeeing(pos.Value.x, pos.Value.y);
            if (!ShouldRunDetection(detectionSuppressed?.Invoke() ?? false, seeing != null)) return;
            ResolveExposure(playerId, seeing);
        }

        internal int InvisibleAutoPassesForTest { get; private set; }

        // An Invisible player still shows a stealth roll, but it always passes.
        private void PresentInvisibleAutoPass(string playerId)
        {
            InvisibleAutoPassesForTest++;
            Player player = null;
            game?.Players?.TryGetValue(playerId, out player);
            bool useAdvantage = player != null && player.HasSkillProficiency(Skill.Stealth.ToString());
            int stealthModifier = player != null ? SkillCheckUtils.GetSkillModifier(player, Skill.Stealth) : 0;
            int d20 = SkillCheckUtils.RollD20(useAdvantage);

            // A DC of 0 with success forced true means the banner shows a pass whatever is rolled.
            // The roll is for display only.
            var result = new SkillCheckResult(Skill.Stealth, 0, stealthModifier, d20, d20 + stealthModifier, true, useAdvantage);
            GridCharacterVisual playerVisual = null;
            gridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out playerVisual);
            GridSkillCheckManager.Present(playerVisual, result, WorldSpaceSkillCheckBanner.DisplayStyle.Compact);

            Debug.Log($"[GridStealthController] {playerId} stealth AUTO-PASS (invisible, d20={d20}, mod={stealthModifier})");
        }

        // Signature lists the ids of eligible watchers only, so state that doesn't change
        // watcher membership doesn't churn this controller.
        private string ComputeWatcherSignature()
        {
            var logic = gridManager?.Logic;
            var sb = new StringBuilder();
            if (roomData?.objects != null)
            {
                foreach (var obj in roomData.objects)
                {
                    if (IsEligibleWatcher(obj, logic)) sb.Append(obj.id).Append('|');
                }
            }
            return sb.ToString();
        }

        /// <summary>Pure union of every eligible watcher's cone footprint.</summary>
        public static HashSet<(int x, int y)> ComputeWatchedCells(RoomData roomData,
                                                                  Func<int, int, bool> isHardBlocked,
                                                                  GridLogic logic = null)
        {
            var union = new HashSet<(int x, int y)>();
            if (roomData?.objects == null) return union;
            foreach (var obj in roomData.objects)
            {
                if (!IsEligibleWatcher(obj, logic)) continue;
                var (_, _, cone) = ComputeConeFor(obj, logic, isHardBlocked);
                union.UnionWith(cone);
            }
            return union;
        }

        private static (List<(int x, int y)> footprint, string facing, HashSet<(int x, int y)> visible)
            ComputeConeFor(RoomObject obj, GridLogic logic, Func<int, int, bool> isHardBlocked)
        {
            var footprint = GridLogic.ExpandMultiCellPositions(obj.pos, obj.size);
            var facing = obj.facing;
            // Runtime facing from the live state wins over the authored facing. An empty runtime
            // facing falls back to the room data.
            if (logic != null && logic.TryGetObject(obj.id, out var state) && !string.IsNullOrEmpty(state.Facing))
                facing = state.Facing;
            var visible = GridVisionMath.ComputeVisibleCells(footprint, facing, obj.vision.range, isHardBlocked);
            return (footprint, facing, visible);
        }

        // Returns true when the union of watched cells changed.
        private bool RebuildWatchers()
        {
            var logic = gridManager?.Logic;
            var previous = new HashSet<(int x, int y)>(watchedCells);

            watchers.Clear();
            watchedCells.Clear();

            if (roomData?.objects != null)
            {
                // Without a GridLogic nothing blocks sight, so cones extend over their full range.
                Func<int, int, bool> hardBlock = logic != null ? (Func<int, int, bool>)logic.IsHardBlocked : (x, y) => false;
                foreach (var obj in roomData.objects)
                {
                    if (!IsEligibleWatcher(obj, logic)) continue;
                    var (footprint, facing, visible) = ComputeConeFor(obj, logic, hardBlock);

                    watchers.Add(new VisionWatcher
                    {
                        Object = obj,
                        Footprint = footprint,
                        Facing = facing,
                        Range = obj.vision.range,
                        PerceptionModifier = ResolvePerceptionModifier(obj),
                        VisibleCells = visible
                    });
                    watchedCells.UnionWith(visible);
                }
            }

            // The signature is stored after the rebuild so that RefreshWatchersIfStale compares
            // against the membership that was just used.
            watcherSignature = ComputeWatcherSignature();
            // The earlier union was copied before clearing so this comparison can detect a real
            // change. Same cells with different watchers reports unchanged.
            return !previous.SetEquals(watchedCells);
        }

        private void SetHidden(string playerId, bool hidden)
        {
            // Add and Remove report whether the set changed, so repeated calls never fire
            // duplicate events.
            bool changed = hidden ? hiddenPlayers.Add(playerId) : hiddenPlayers.Remove(playerId);
            if (changed) OnPlayerHiddenChanged?.Invoke(playerId, hidden);
        }

        // ───────────────── Combat hide intent + Combat contest ─────────────────

        /// <summary>
        /// Combat hide contest, modeled as a watch-and-reveal: every living enemy's Perception
        /// is rolled against the player's Stealth. Invisible is granted only when the
        /// Stealth total is at least every enemy's Perception total — ties go to
        /// the player. No-Action gating happens in HandleHideIntent before this is called.
        /// </summary>
        internal void RunCombatHideContest(string playerId)
        {
            Player player = null;
            game?.Players?.TryGetValue(playerId, out player);
            bool useAdvantage = player != null && player.HasSkillProficiency(Skill.Stealth.ToString());
            int stealthModifier = player != null ? SkillCheckUtils.GetSkillModifier(player, Skill.Stealth) : 0;

            int d20 = SkillCheckUtils.RollD20(useAdvantage);
            int total = d20 + stealthModifier;

            // Roll each living enemy on the grid independently.
            var watcherTotals = new List<(string id, int total)>();
            // Starts at 0, not int.MinValue, so with no living enemies the banner shows a target
            // of 0. The verdict still comes from ResolveContest, which treats no enemies as a
            // success.
            int bestEnemyPerception = 0;
            var logic = gridManager?.Logic;
            if (logic != null && game?.Stats != null)
            {
                // This iterates over every position the logic tracks and relies on the stats team
                // check to pick out enemies. Entries with no stats, dead ones or non-enemies are
                // skipped.
                foreach (var kvp in logic.AllPlayerPositions)
                {
                    var watcher = game.Stats.Get(kvp.Key);
                    if (watcher == null || !watcher.IsAlive || watcher.team != Team.Enemies) continue;
                    int wisdom = SkillCheckUtils.GetAbilityModifier(watcher.wisdom);
                    // Enemies never roll with advantage. Only the hiding player's Stealth
                    // proficiency grants advantage.
                    int wisTotal = SkillCheckUtils.RollD20(advantage: false) + wisdom;
                    watcherTotals.Add((kvp.Key, wisTotal));
                    if (wisTotal > bestEnemyPerception) bestEnemyPerception = wisTotal;
                }
            }

            // A tie between the Stealth total and the best enemy total counts as a success,
            // because ResolveContest only exposes on a strictly higher watcher total.
            bool succeeded = ResolveContest(total, watcherTotals) == null;

            // Magnitude-carrying result (total vs best enemy perception) so the UI is backed
            // by the actual numbers.
            var result = new SkillCheckResult(Skill.Stealth, bestEnemyPerception, stealthModifier, d20, total, succeeded, useAdvantage);
            GridCharacterVisual playerVisual = null;
            gridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out playerVisual);
            GridSkillCheckManager.Present(playerVisual, result, WorldSpaceSkillCheckBanner.DisplayStyle.Compact);

            Debug.Log($"[GridStealthController] {playerId} combat hide {(succeeded ? "SUCCESS" : "FAIL")} " +
                      $"(d20={d20}, mod={stealthModifier}, total={total}, bestEnemy={bestEnemyPerception}, adv={useAdvantage})");

            // Nothing is done on failure. The player was never hidden and the Action is already
            // spent, so the failed roll shown is the whole outcome.
            if (succeeded)
            {
                // Hide / Invisible — re-uses the Invisible status; gaining it hides the player
                // through HandleEntityChangedForInvisibility.
                game?.Stats?.AddStatus(playerId,
                    new StatusEffect(StatusAilmentType.Invisible, CombatHideInvisibleTurns, "hide"));
            }
        }

        private void RunStealthContest(string playerId, List<VisionWatcher> seeing)
        {
            Player player = null;
            game?.Players?.TryGetValue(playerId, out player);
            bool useAdvantage = player != null && player.HasSkillProficiency(Skill.Stealth.ToString());
            int stealthModifier = player != null ? SkillCheckUtils.GetSkillModifier(player, Skill.Stealth) : 0;

            int d20 = SkillCheckUtils.RollD20(useAdvantage);
            int total = d20 + stealthModifier;

            var watcherTotals = new List<(string id, int total)>(seeing.Count);
            // Starts at int.MinValue because seeing is never empty here: callers return early when
            // WatchersSeeing gives null.
            int bestWatcherPerception = int.MinValue;
            for (int i = 0; i < seeing.Count; i++)
            {
                int watcherTotal = SkillCheckUtils.RollD20(advantage: false) + seeing[i].PerceptionModifier;
                watcherTotals.Add((seeing[i].Object.id, watcherTotal));
                if (watcherTotal > bestWatcherPerception) bestWatcherPerception = watcherTotal;
            }

            string spotterId = ResolveContest(total, watcherTotals);
            bool succeeded = spotterId == null;

            // Carry the contest's raw binary answer AND its magnitude (the numbers that decided
            // it) so the UI doesn't have to re-derive the verdict.
            var result = new SkillCheckResult(Skill.Stealth, bestWatcherPerception, stealthModifier, d20, total, succeeded, useAdvantage);
            GridCharacterVisual playerVisual = null;
            gridManager?.CharacterVisuals?.TryGetPlayerVisual(playerId, out playerVisual);
            GridSkillCheckManager.Present(playerVisual, result, WorldSpaceSkillCheckBanner.DisplayStyle.Compact);

            Debug.Log($"[GridStealthController] {playerId} stealth {(succeeded ? "PASS" : "FAIL")} " +
                      $"(d20={d20}, mod={stealthModifier}, total={total}, bestWatcher={bestWatcherPerception}, adv={useAdvantage})");

            if (!succeeded)
            {
                // The spot is deferred until the rolled result has landed on screen.
                SpotWhenTheRollHasLanded(playerId, spotterId);
            }
        }

        /// <summary>Run the contest spot at the end of the result-landing delay —
        /// through the test seam when set, else a wall-clock coroutine on the game host.</summary>
        private void SpotWhenTheRollHasLanded(string playerId, string spotter)
        {
            // This is raised before scheduling so that arrivals and turn starts during the delay
            // are ignored. Without it a second contest could start against a player who is already
            // being revealed.
            resolvingDetection = true;
            float dwell = SecondsBeforeSpotAfterFailedContest;
            if (ScheduleAfterSecondsForTest != null)
            {
                ScheduleAfterSecondsForTest(dwell, () => ResolveAfterCurtain(playerId, spotter));
                return;
            }
            if (game != null)
                game.StartCoroutine(RunAfterSeconds(dwell, () => ResolveAfterCurtain(playerId, spotter)));
            else
                ResolveAfterCurtain(playerId, spotter);
        }

        private static IEnumerator RunAfterSeconds(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        private void ResolveAfterCurtain(string playerId, string spotter)
        {
            try
            {
                // A room torn down during the delay must not hide-flip or spot anything. The
                // finally block still lowers the guard.
                if (disposed) return;
                // SetHidden runs before OnPlayerSpotted, so listeners of the spot event already
                // see the player as not hidden.
                SetHidden(playerId, false);
                // The contest failure is now a formal exposure event.
                OnPlayerSpotted?.Invoke(playerId, spotter, true);
            }
            finally
            {
                // The re-entrancy guard stays up through the whole resolution.
                resolvingDetection = false;
            }
        }

        internal void HandleCombatStarted()
        {
            combatActive = true;

            // Snapshot the set before clearing because SetHidden fires OnPlayerHiddenChanged;
            // mutating while iterating would raise. Invisible players stay hidden.
            var hiddenSnapshot = hiddenPlayers.Count > 0 ? new List<string>(hiddenPlayers) : null;
            if (hiddenSnapshot != null)
            {
                foreach (var id in hiddenSnapshot)
                {
                    // Invisible players keep their hidden flag into combat. HandleInvisibilityLost
                    // breaks it once the status ends while combat is active.
                    if (IsInvisiblePlayer(id)) continue;
                    SetHidden(id, false);
                }
            }

            // The public refresh is used so the watched-cells event fires if the cone union
            // differs at combat start.
            RefreshWatchers();
        }

        internal void HandleCombatEnded()
        {
            combatActive = false;
            RefreshWatchers();
        }

        private void RefreshWatchersIfStale()
        {
            // The signature covers only eligible watcher ids. A change in facing or blockers alone
            // does not trigger a rebuild here, so owners must call RefreshWatchers for those.
            if (ComputeWatcherSignature() != watcherSignature) RefreshWatchers();
        }
    }
}
