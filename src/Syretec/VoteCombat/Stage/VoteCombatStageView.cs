/*
 * Adapts the host's stage interface onto a sequencer, a choreographer and a dice show that all
 * share one context. The constructor builds the sequencer over the port with a realtime clock,
 * then points the context's IsUp and Epoch delegates at it, so the choreographer and dice show see
 * the lifecycle only through the context. Create wires that context to scene objects and the
 * game's managers, and each lookup tolerates a null game. Enter and Exit hand their iterators
 * straight to the sequencer. Per-combatant calls check the registry, and mostly IsUp, before
 * touching rigs, and otherwise return silently.
 */
using System;
using System.Collections;
using UnityEngine;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The visual layer: the <see cref="IVoteCombatStage"/> implementation the host binds.
    /// It brings the battle environment up through <see cref="IVoteCombatStagePort"/>,
    /// plants the combatants' rigs, plays the beats through the choreographer and dice
    /// show, and tears everything down in reverse.
    ///
    /// The fallback guarantee lives in <see cref="VoteCombatStageSequencer"/>: a stage
    /// that cannot be brought up reports CardsOnly.
    /// </summary>
    public sealed class VoteCombatStageView : IVoteCombatStage
    {
        readonly VoteCombatStageContext context;
        readonly VoteCombatStageSequencer sequencer;
        readonly VoteCombatChoreographer choreographer;
        readonly VoteCombatDiceShow diceShow;

        public VoteCombatStageView(VoteCombatStageContext context, IVoteCombatStagePort port,
            Func<float> realtime = null)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            Port = port ?? throw new ArgumentNullException(nameof(port));

            IVoteCombatStagePort stagePort = port;
            // The default is Unity's unscaled realtime, so the sequencer's backdrop wait, load
            // deadline and hook failsafe keep running while the time scale is slowed or zero.
            Func<float> clock = realtime ?? (() => Time.realtimeSinceStartup);
            // The sequencer adds its "[VoteCombatStage]" prefix and reports every caught throw
            // through this callback, so stage faults surface as warnings, not exceptions.
            sequencer = new VoteCombatStageSequencer(stagePort, clock, message => Debug.LogWarning(message));

            // The context reads the stage's lifecycle through closures over the sequencer.
            context.IsUp = () => sequencer.IsUp;
            context.Epoch = () => sequencer.Epoch;

            // Both take the same context, so they read the lifecycle through the delegates
            // assigned just above.
            choreographer = new VoteCombatChoreographer(context);
            diceShow = new VoteCombatDiceShow(context);
        }

        /// <summary>
        /// Builds a stage view wired to the scene's grid, grid camera and the given game's
        /// managers.
        /// </summary>
        public static VoteCombatStageView Create(GameManager game, IVoteCombatSfx sfx)
        {
            // Either lookup returns null when the scene has no such object, and the null is passed
            // into the context as is.
            GridManager grid = UnityEngine.Object.FindFirstObjectByType<GridManager>();
            GridCameraController cam = UnityEngine.Object.FindFirstObjectByType<GridCameraController>();
            // Stats are null without a game, and the player lookup yields null for a null game, a
            // null id or an unknown id. Speed and time are read on each call, not captured now.
            VoteCombatStageContext context = new VoteCombatStageContext(grid, cam,
                game != null ? game.Stats : null, sfx,
                () => GameSettings.CombatSpeed,
                () => Time.realtimeSinceStartup,
                id => (game != null && id != null && game.players.TryGetValue(id, out Player p)) ? p : null,
                () => game != null ? game.QuestDrawingCache : null);

            // Without a random-event stage the context keeps its own default cast.
            if (game != null && game.RandomEventStage != null)
            {
                context.Cast = game.RandomEventStage.Cast;
            }
            if (game != null)
            {
                // The null-conditional chain means a missing UI manager or player grid gives a
                // null slot instead of a throw.
                context.PlayerSlotOf = id => game.uiManager?.PlayerGridUI?.GetSlotByPlayerId(id);
            }

            // The last two arguments are closures, so the game state they test is read when the
            // port calls them, not when the port is created.
            VoteCombatStagePort port = new VoteCombatStagePort(context,
                game != null ? game.uiManager : null,
                game != null ? game.narratorManager : null,
                () => game != null
                   && game.gridExplorationPhaseManager != null
                   && game.gridExplorationPhaseManager.ActiveModule != null,
                () => game is ILateJoinPlayerHost lh && lh.GridRoomActive);

            // Passing null for the clock makes the constructor fall back to realtimeSinceStartup.
            return new VoteCombatStageView(context, port, null);
        }

        public IVoteCombatStagePort Port { get; }

        public VoteCombatStageContext Context => context;

        public VoteCombatChoreographer Choreographer => choreographer;

        public VoteCombatDiceShow Dice => diceShow;

        /// <summary>The resolved stage key (test/diag surface).</summary>
        public string StageKey => sequencer.LastStageKey;

        /// <summary>
        /// While the stage is not up, callers get null rather than the scene grid the context
        /// holds.
        /// </summary>
        public GridManager StageGridOrNull => IsUp ? context.Grid : null;

        /// <summary>The stage camera while the stage is up, else null.</summary>
        public Camera StageCamera => IsUp && context.Camera != null ? context.Camera.Camera : null;

        /// <summary>
        /// This checks HasStage rather than IsUp. Exit clears IsUp at once but keeps the recorded
        /// steps until TearDown, so rigs stay reachable while the exit hook runs behind the
        /// curtain.
        /// </summary>
        public GridCharacterVisual VisualOf(string combatantId)
        {
            if (!sequencer.HasStage)
            {
                return null;
            }
            return context.Rigs.VisualOf(combatantId);
        }

        /// <summary>The drawing applied to the rig, or null, read from the visual.</summary>
        public Sprite DrawingSpriteOf(string combatantId)
        {
            GridCharacterVisual visual = VisualOf(combatantId);
            return visual != null ? visual.AppliedDrawingSprite : null;
        }

        /// <summary>
        /// Unlike VisualOf, this is not gated on the stage, because it reads only the registry.
        /// </summary>
        public (int, int)? MarkOf(string combatantId)
        {
            return context.Registry.MarkOf(combatantId);
        }

        /// <summary>
        /// The sequencer sets this only after the scene camera is switched off, and clears it on
        /// the next Enter, on Exit and on a failed bring-up.
        /// </summary>
        public bool IsUp => sequencer.IsUp;

        public int Epoch => sequencer.Epoch;

        public int RigEpochOf(string combatantId)
        {
            return context.Registry.EpochOf(combatantId);
        }

        /// <summary>
        /// Both the registry's drawn flag and the live visual must agree, and a missing rig reads
        /// as not drawn.
        /// </summary>
        public bool HasDrawnSprite(string combatantId)
        {
            if (!context.Registry.IsDrawn(combatantId))
            {
                return false;
            }
            GridCharacterVisual visual = context.Rigs.VisualOf(combatantId);
            return visual != null && visual.IsWearingDrawing;
        }

        /// <summary>
        /// Nothing runs until the caller steps this iterator. The sequencer's flow object invokes
        /// completed at most once and swallows a throw from it.
        /// </summary>
        public IEnumerator Enter(StageEnterRequest request, Action<StageEnterResult> completed)
        {
            // The sequencer owns the fallback guarantee and reports exactly once.
            return sequencer.Enter(request, completed);
        }

        /// <summary>
        /// With no recorded steps the sequencer runs only the request's hook and leaves the curtain
        /// alone.
        /// </summary>
        public IEnumerator Exit(StageExitRequest request)
        {
            return sequencer.Exit(request);
        }

        /// <summary>
        /// Because this is an iterator, the guard and the spawn run on the first MoveNext, not when
        /// the method is called.
        /// </summary>
        public IEnumerator SpawnCombatant(StageCombatant combatant)
        {
            if (!IsUp || combatant == null || string.IsNullOrEmpty(combatant.Id))
            {
                yield break;
            }

            (int row, int col) mark = VoteCombatArenaLayout.SpawnMark(
                combatant.Side, combatant.Slot,
                context.Registry.LineupOf(combatant.Side),
                context.Registry.MarkOf(combatant.Id),
                context.Registry.OccupiedSeats(combatant.Side, context.IsWideBody),
                VoteCombatStageContext.IsSpeciesSized(combatant));

            // The poof is placed at the new rig's x and z but at ground height, and only when the
            // spawn reported success and a visual exists.
            if (context.Rigs.Spawn(combatant, mark, combatant.IsGhost, combatant.GhostColor, null))
            {
                GridCharacterVisual appeared = context.Rigs.VisualOf(combatant.Id);
                if (appeared != null)
                {
                    GridCreaturePoof.Appear(new Vector3(
                        appeared.transform.position.x, 0f, appeared.transform.position.z), 0.8f);
                }
            }
            yield break;
        }

        /// <summary>
        /// Only registry membership is checked, so a rig can be despawned whether or not the stage
        /// is up.
        /// </summary>
        public void DespawnCombatant(string combatantId)
        {
            if (!context.Registry.Has(combatantId))
            {
                return;
            }
            context.Rigs.Despawn(combatantId);
        }

        public void SetHealthBarPinned(string combatantId, bool pinned)
        {
            if (!IsUp || !context.Registry.Has(combatantId))
            {
                return;
            }
            context.Rigs.SetPinned(combatantId, pinned);
        }

        public void UpdateCombatant(StageCombatantUpdate update)
        {
            if (!IsUp || update == null || !context.Registry.Has(update.CombatantId))
            {
                return;
            }

            string id = update.CombatantId;
            // A change of the ghost flag swaps the form and carries the colour with it. Otherwise
            // a non-empty colour that differs from an existing ghost's colour only recolours it.
            // For example, a ghost with IsGhost null and a new colour is recoloured, while IsGhost
            // false swaps it back to a normal rig.
            if (update.IsGhost.HasValue && update.IsGhost.Value != context.Registry.IsGhost(id))
            {
                context.Rigs.SwapForm(id, update.IsGhost.Value, update.GhostColor);
            }
            else if (!string.IsNullOrEmpty(update.GhostColor) && context.Registry.IsGhost(id)
                && update.GhostColor != context.Registry.GhostColorOf(id))
            {
                context.Rigs.Recolor(id, update.GhostColor);
            }

            GridCharacterVisual visual = context.Rigs.VisualOf(id);
            // This reads the registry after any swap, so a rig that has just become a ghost skips
            // the health and status updates.
            if (visual == null || visual.OverheadPanel == null || context.Registry.IsGhost(id))
            {
                return;
            }
            if (update.Hp.HasValue || update.MaxHp.HasValue)
            {
                CombatantModel stats = context.Stats != null ? context.Stats.Get(id) : null;
                // Missing values come from stats, and without stats from the other field. Hp 5
                // alone gives 5/5; MaxHp 10 alone gives 10/10; Hp 0 alone gives 0/1 through the
                // Math.Max floor.
                int maxHp = update.MaxHp ?? (stats != null ? stats.maxHp : Math.Max(1, update.Hp ?? 1));
                int hp = update.Hp ?? (stats != null ? stats.hp : maxHp);
                visual.OverheadPanel.UpdateHealth(hp, maxHp, false);
            }
            if (update.Statuses != null)
            {
                // Statuses other than None are rebuilt with a duration of 1.
                CombatantModel shown = new CombatantModel();
                // A null list leaves the panel untouched, while an empty list rebuilds it from a
                // model with no statuses.
                foreach (StatusAilmentType status in update.Statuses)
                {
                    if (status != StatusAilmentType.None)
                    {
                        shown.AddStatus(status, 1);
                    }
                }
                visual.OverheadPanel.RebuildStatusAilmentGrid(shown);
            }
        }

        public IEnumerator PlayIntro() { return choreographer.PlayIntro(); }
        public IEnumerator PlayNewTurn(int turn) { return choreographer.PlayNewTurn(turn); }
        public IEnumerator PlayExecutionStart() { return choreographer.PlayExecutionStart(); }

        public IEnumerator PlayCard(CardPlayRequest request, Func<IEnumerator> impact,
            Func<bool> stillValid, Func<IEnumerator> afterImpact = null)
        {
            return choreographer.PlayCard(request, impact, stillValid, afterImpact);
        }

        public IEnumerator PlayBlocked(BlockedBeat beat) { return choreographer.PlayBlocked(beat); }
        public IEnumerator PlayFizzle(string cardId, string actorId, string reasonText)
        { return choreographer.PlayFizzle(cardId, actorId, reasonText); }

        public IEnumerator ShowDice(DiceShowRequest request) { return diceShow.Show(request); }

        public IEnumerator PlayDeath(DeathBeat beat) { return choreographer.PlayDeath(beat); }
        public IEnumerator PlayRevive(string combatantId) { return choreographer.PlayRevive(combatantId); }
        public IEnumerator PlayFlee(CombatSide side, System.Collections.Generic.IReadOnlyList<string> runnerIds)
        { return choreographer.PlayFlee(side, runnerIds); }
        public IEnumerator PlayEndBeat(EncounterOutcome outcome) { return choreographer.PlayEndBeat(outcome); }

        public void SetLootPile(LootPileSnapshot pile)
        {
            // A null pile is ignored, so the previously shown pile stays on the context.
            if (pile == null)
            {
                return;
            }
            context.ShownPile = pile;
            if (!IsUp)
            {
                // No pile object yet; the shown pile is kept on the context.
                return;
            }
            // Applied at once only while up; a pile set earlier waits on the context as ShownPile.
            context.Loot?.Apply(pile, true);
        }

        public void ShowFloat(string combatantId, string text, StageFloatStyle style)
        {
            // No IsUp or registry check is made here; any gating is left to the floats helper.
            VoteCombatStageFloats.Show(context, combatantId, text, style);
        }

        public void ShowLootGrab(string combatantId, int gold)
        {
            choreographer.ShowLootGrab(combatantId, gold);
        }

        /// <summary>
        /// Binds the host-owned stat board to the bar cover. Null releases the cover and
        /// reveals everything.
        /// </summary>
        public void SetBoard(IVoteCombatHostView board)
        {
            // The board is assigned before RevealAll, so the reveal runs with the cover already
            // detached.
            context.BarCover.Board = board;
            if (board == null)
            {
                context.BarCover.RevealAll();
            }
        }

        /// <summary>
        /// Lets go of the board. What the stage brought up is torn down by <see cref="Exit"/>;
        /// a stage disposed without one never came up.
        /// </summary>
        public void Dispose()
        {
            // Stage teardown is not triggered here; only the board binding is released.
            SetBoard(null);
        }
    }
}
