/*
 * Debug access to a running vote combat: it exposes the engine, countdown, current plan and loot
 * pile, raises PhaseChanged with a phase, and offers overrides for the timer, dice, randomness,
 * deaths, revives and the outcome.
 */
using System;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public interface IVoteCombatDebugControls
    {
        VoteCombatEngine Engine { get; }
        VoteCountdown Countdown { get; }
        ExecutionPlan CurrentPlan { get; }
        LootPileSnapshot LootPile { get; }
        event Action<VoteCombatPhase> PhaseChanged;
        void ForceExpireTimer();
        void CollapseNow();
        void PauseEdge(bool paused);
        void SetDiceRoller(IDiceRoller roller);
        void SetRandomSource(IRandomSource random);
        void KillCombatant(string combatantId);
        void ReviveCombatant(string combatantId, int hp);
        void SkipToOutcome(CombatResult result, bool enemiesFled);
    }
}
