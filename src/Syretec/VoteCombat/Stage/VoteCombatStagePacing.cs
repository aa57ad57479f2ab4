using System;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The world stage's timing contract: every named hold, stagger and move duration the
    /// stage sequence uses, in one place a test can bind to.
    /// </summary>
    public static class VoteCombatStagePacing
    {
        // --- cheer ----------------------------------------------------------------------------

        /// <summary>Per-spectator offset when one turn cheers several allies.</summary>
        public const float CheerStaggerSeconds = 0.08f;

        /// <summary>Per-target offset on a whole-team defend.</summary>
        public const float DefendStaggerSeconds = 0.06f;

        /// <summary>How high a cheering spectator rises, in world units.</summary>
        public const float CheerHopHeight = 0.15f;

        /// <summary>One cheer hop.</summary>
        public const float CheerHopSeconds = 0.35f;

        /// <summary>Normalised (0–1) hop intensity handed to a bounce rig.</summary>
        public const float CheerIntensity = 0.4f;

        /// <summary>Normalised (0–1) flinch intensity handed to a bounce rig.</summary>
        public const float FlinchIntensity = 0.3f;

        /// <summary>Dwell before each new turn opens.</summary>
        public const float NewTurnHoldSeconds = 0.25f;

        /// <summary>Dwell on the intro beat.</summary>
        public const float IntroHoldSeconds = 0.5f;

        /// <summary>Dwell after a hit or a block beat.</summary>
        public const float AfterImpactHoldSeconds = 0.35f;

        /// <summary>Dwell on a blocked turn.</summary>
        public const float BlockedHoldSeconds = 0.9f;

        /// <summary>Dwell on a residue-only (buff/debuff) turn.</summary>
        public const float FizzleHoldSeconds = 0.6f;

        /// <summary>Dwell when a human hero falls.</summary>
        public const float HumanDeathHoldSeconds = 1.2f;

        /// <summary>A defeated enemy's reaction dwell.</summary>
        public const float EnemyDeathBeatSeconds = 0.4f;

        /// <summary>An enemy rig's fade after its death reaction.</summary>
        public const float EnemyFadeSeconds = 0.25f;

        /// <summary>How long a token needs to cross to the heap or the board.</summary>
        public const float CoinTravelSeconds = 0.6f;

        /// <summary>Time from a revived hero's poof to its return.</summary>
        public const float PoofToRespawnSeconds = 0.35f;

        /// <summary>Dwell on a revive beat.</summary>
        public const float ReviveHoldSeconds = 0.8f;

        /// <summary>One-way execution move.</summary>
        public const float ExecutionMoveSeconds = 1f;

        /// <summary>
        /// Settle back after standing down.
        /// </summary>
        public const float ReturnToOverviewSeconds = 0.8f;

        /// <summary>Audience fade-out before the execution.</summary>
        public const float AudienceFadeOutSeconds = 0.3f;

        /// <summary>Audience fade back in after the execution.</summary>
        public const float AudienceFadeInSeconds = 1f;

        /// <summary>Longest wait for a die to settle before moving on.</summary>
        public const float DiceSettleTimeoutSeconds = 8f;

        /// <summary>Hold a die's result face after it lands.</summary>
        public const float DiceRevealHoldSeconds = 1f;

        /// <summary>Both dice fade out after the last die reveals.</summary>
        public const float DiceFadeSeconds = 0.3f;

        /// <summary>One curtain fade, out or back in.</summary>
        public const float CurtainSeconds = 0.3f;

        /// <summary>Auto-discard window for a curtain fade that never reports.</summary>
        public const float CurtainFailsafeSeconds = 20f;

        /// <summary>Run-up speed, in world units per second.</summary>
        public const float AdvanceSpeed = 8f;

        /// <summary>Quickest a run-up gets.</summary>
        public const float AdvanceMinSeconds = 0.25f;

        /// <summary>Slowest a run-up gets.</summary>
        public const float AdvanceMaxSeconds = 0.6f;

        /// <summary>Shortest run-up distance.</summary>
        public const float AdvanceMinDistance = 0.4f;

        /// <summary>Dwell on the running-out beat before the escape placard drops.</summary>
        public const float FleeRunSeconds = 1.2f;

        /// <summary>Dwell on the panel beat before the result placard drops.</summary>
        public const float FleeHoldSeconds = 0.6f;

        /// <summary>Dwell on the end beat.</summary>
        public const float EndBeatHoldSeconds = 1.8f;

        /// <summary>
        /// Run-up duration for a distance: distance over AdvanceSpeed, clamped to
        /// [AdvanceMinSeconds, AdvanceMaxSeconds]. At 8 units per second, 1 unit gives 0.125s and
        /// clamps to 0.25s, 3.2 units gives 0.4s as is, and 10 units gives 1.25s and clamps to
        /// 0.6s.
        /// </summary>
        public static float AdvanceSecondsFor(float distance)
        {
            // NaN would pass through both Math.Min and Math.Max, so it is caught here along with
            // zero and negative distances, and they all get the quickest run-up.
            if (float.IsNaN(distance) || distance <= 0f) return AdvanceMinSeconds;
            // Between 2 and 4.8 units the time scales with distance; outside that band the run-up
            // takes a flat time.
            return Math.Min(AdvanceMaxSeconds, Math.Max(AdvanceMinSeconds, distance / AdvanceSpeed));
        }
    }
}
