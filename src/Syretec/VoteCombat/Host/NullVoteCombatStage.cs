/*
 * Serves as a stage that never brings up a scene. Every Enter reports a cards-only result, and
 * each combat beat only plays sound cues chosen by VoteCombatStageCues. An epoch counter, bumped
 * by Enter and Exit, lets an Enter that finishes after an Exit report itself as superseded, and
 * lets PlayCard skip its impact once an Exit has run. The stage also remembers the shown loot
 * pile, so death cues see the pile as it was before the death. Enter and Exit hooks run under a
 * guard, and their failures are logged as warnings instead of stopping the stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>The cards-only stage rung: no scene, just per-beat cue calls into the shared vote-combat sfx set.</summary>
    public sealed class NullVoteCombatStage : IVoteCombatStage
    {
        /// <summary>Detail string reported when this stage is in charge.</summary>
        public const string CardsOnlyDetail = "no 3D stage bound: cards only";

        private readonly IVoteCombatSfx sfx;
        /// <summary>
        /// Set by Enter, SetLootPile and PlayDeath; read when choosing death cues.
        /// </summary>
        private LootPileSnapshot shownPile;

        public NullVoteCombatStage(IVoteCombatSfx sfx = null)
        {
            this.sfx = sfx;
        }

        public bool IsUp => false;
        public int Epoch { get; private set; }
        public LootPileSnapshot ShownPile => shownPile;
        /// <summary>
        /// No rigs or sprites exist here, so these lookups report -1 and false for every id.
        /// </summary>
        public int RigEpochOf(string combatantId) { return -1; }
        public bool HasDrawnSprite(string combatantId) { return false; }

        public IEnumerator Enter(StageEnterRequest request, Action<StageEnterResult> completed)
        {
            // Capturing the bumped epoch lets the check after the hook notice an Exit that ran in
            // the meantime.
            int epoch = ++Epoch;
            shownPile = request?.InitialLootPile;
            if (request?.WhileCovered != null)
            {
                IEnumerator hook = StartHook(request.WhileCovered, "enter");
                if (hook != null) yield return VoteCombatRoutineGuard.Run(hook,
                    e => WarnHook("enter", e));
            }
            StageEnterResult result = epoch != Epoch
                ? StageEnterResult.CardsOnly(StageFallbackReason.Superseded, "superseded by Exit")
                : StageEnterResult.CardsOnly(StageFallbackReason.Forced, CardsOnlyDetail);
            // The callback, when given, is called on both branches, so the caller hears back even
            // when superseded.
            completed?.Invoke(result);
        }

        public IEnumerator Exit(StageExitRequest request)
        {
            // Bumping the epoch invalidates an Enter still waiting on its hook, and any card
            // impact not yet started.
            Epoch++;
            if (request?.WhileCovered != null)
            {
                IEnumerator hook = StartHook(request.WhileCovered, "exit");
                if (hook != null) yield return VoteCombatRoutineGuard.Run(hook,
                    e => WarnHook("exit", e));
            }
        }

        /// <summary>
        /// A factory that throws is logged and yields null, so the caller skips the hook instead of
        /// failing.
        /// </summary>
        private static IEnumerator StartHook(Func<IEnumerator> factory, string which)
        {
            try { return factory(); }
            catch (Exception e) { WarnHook(which, e); return null; }
        }

        private static void WarnHook(string which, Exception e)
        {
            Debug.LogWarning(
                "[NullVoteCombatStage] The " + which + " hook threw; carrying on: " + e);
        }

        public IEnumerator SpawnCombatant(StageCombatant combatant) { yield break; }
        public void DespawnCombatant(string combatantId) { }
        public void SetHealthBarPinned(string combatantId, bool pinned) { }
        public void UpdateCombatant(StageCombatantUpdate update) { }
        public void SetBoard(IVoteCombatHostView board) { }
        public IEnumerator PlayIntro() { yield break; }
        public IEnumerator PlayNewTurn(int turn) { yield break; }
        public IEnumerator PlayExecutionStart() { yield break; }

        public IEnumerator PlayCard(CardPlayRequest request, Func<IEnumerator> impact,
            Func<bool> stillValid, Func<IEnumerator> afterImpact = null)
        {
            int epoch = Epoch;
            PlayCues(VoteCombatStageCues.ForCard(request));
            // The impact runs only if no Exit bumped the epoch and stillValid agrees; a null
            // stillValid counts as valid.
            if (impact != null && epoch == Epoch && (stillValid == null || stillValid()))
            {
                IEnumerator play = impact();
                if (play != null) yield return play;
            }
            // The after-impact step runs whether or not the impact did.
            IEnumerator after = afterImpact?.Invoke();
            if (after != null) yield return after;
        }

        public IEnumerator PlayBlocked(BlockedBeat beat)
        {
            PlayCues(VoteCombatStageCues.ForBlocked(beat));
            yield break;
        }

        public IEnumerator PlayFizzle(string cardId, string actorId, string reasonText)
        {
            PlayCues(VoteCombatStageCues.ForFizzle());
            yield break;
        }

        public IEnumerator ShowDice(DiceShowRequest request)
        {
            // The max-face sound plays before the generic dice cues, and only when a key comes
            // back.
            string maxKey = VoteCombatStageCues.DiceMaxFaceKeyFor(request);
            if (!string.IsNullOrEmpty(maxKey)) sfx?.Play(maxKey);
            PlayCues(VoteCombatStageCues.ForDice());
            yield break;
        }

        public IEnumerator PlayDeath(DeathBeat beat)
        {
            // Cues are chosen against the pile before this death; the pile is replaced only when
            // the beat carries one.
            PlayCues(VoteCombatStageCues.ForDeath(beat, shownPile));
            if (beat?.PileAfter != null) shownPile = beat.PileAfter;
            yield break;
        }

        public IEnumerator PlayRevive(string combatantId)
        {
            PlayCues(VoteCombatStageCues.ForRevive());
            yield break;
        }

        public IEnumerator PlayFlee(CombatSide side, IReadOnlyList<string> runnerIds)
        {
            PlayCues(VoteCombatStageCues.ForFlee());
            yield break;
        }

        public IEnumerator PlayEndBeat(EncounterOutcome outcome)
        {
            PlayCues(VoteCombatStageCues.ForEnd(outcome));
            yield break;
        }

        public void SetLootPile(LootPileSnapshot pile) { shownPile = pile; }
        public void ShowFloat(string combatantId, string text, StageFloatStyle style) { }
        public void ShowLootGrab(string combatantId, int gold) { }
        /// <summary>Nothing was brought up, so nothing is released.</summary>
        public void Dispose() { }

        private void PlayCues(IReadOnlyList<VoteCombatSfxCue> cues)
        {
            // Without an sfx sink or a cue list, the beat is silent.
            if (sfx == null || cues == null) return;
            foreach (VoteCombatSfxCue cue in cues) VoteCombatSfxCues.PlayCue(sfx, cue);
        }
    }
}
