/*
 * Declares the contract for a combat stage: entering and leaving, spawning and updating
 * combatants, and a series of presentation beats for the intro, turns, cards, dice, deaths,
 * revives, flight and the end of the encounter. Long-running steps return IEnumerator, so a caller
 * drives them as Unity coroutines. The stage is also IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    public interface IVoteCombatStage : IDisposable
    {
        bool IsUp { get; }

        int Epoch { get; }

        int RigEpochOf(string combatantId);

        bool HasDrawnSprite(string combatantId);

        /// <summary>
        /// Enter returns its StageEnterResult through the completed callback, because an iterator
        /// can only yield steps and cannot return a value.
        /// </summary>
        IEnumerator Enter(StageEnterRequest request, Action<StageEnterResult> completed);
        IEnumerator Exit(StageExitRequest request);

        IEnumerator SpawnCombatant(StageCombatant combatant);
        void DespawnCombatant(string combatantId);
        void SetHealthBarPinned(string combatantId, bool pinned);
        void UpdateCombatant(StageCombatantUpdate update);

        void SetBoard(IVoteCombatHostView board);

        IEnumerator PlayIntro();
        IEnumerator PlayNewTurn(int turn);
        IEnumerator PlayExecutionStart();
        /// <summary>
        /// The caller supplies the hit itself (impact), a check that the play still counts
        /// (stillValid) and an optional follow-up (afterImpact, null by default) as delegates, so
        /// the stage decides when to call them.
        /// </summary>
        IEnumerator PlayCard(CardPlayRequest request, Func<IEnumerator> impact, Func<bool> stillValid,
            Func<IEnumerator> afterImpact = null);
        IEnumerator PlayBlocked(BlockedBeat beat);
        IEnumerator PlayFizzle(string cardId, string actorId, string reasonText);
        IEnumerator ShowDice(DiceShowRequest request);
        IEnumerator PlayDeath(DeathBeat beat);
        IEnumerator PlayRevive(string combatantId);
        IEnumerator PlayFlee(CombatSide side, IReadOnlyList<string> runnerIds);
        IEnumerator PlayEndBeat(EncounterOutcome outcome);

        void SetLootPile(LootPileSnapshot pile);

        void ShowFloat(string combatantId, string text, StageFloatStyle style);
        void ShowLootGrab(string combatantId, int gold);
    }

    public enum StageFloatStyle
    {
        Generic,
        Gold,
        Heal,
        Fizzled,
        Blocked,
        Damage,
        DiceTotal,
    }
}
