/*
 * Plays and stops combat sound effects by string key, and names the sound cues of vote combat.
 */
namespace Syretec.VoteCombat.Host
{
    public interface IVoteCombatSfx
    {
        /// <summary>
        /// volume and pitch default to 1f; optional defaults are fixed into each call site at
        /// compile time.
        /// </summary>
        void Play(string soundEffectKey, float volume = 1f, float pitch = 1f);
        void Stop(string soundEffectKey);
    }

    public enum VoteCombatSfxCue
    {
        /// <summary>
        /// CardFlick is 0 and so the value of an unset cue.
        /// </summary>
        CardFlick,
        NewTurn,
        VoteIn,
        VoteRemoved,
        ActivationMet,
        ActivationLost,
        LastSecondsTick,
        CollapseDrumroll,
        CollapseCrash,
        VotesLocked,
        CardCalloutPlayer,
        CardCalloutEnemy,
        BlockHit,
        BlockImpact,
        WholePartyBlockCheer,
        VoterCheer,
        Fizzle,
        LootCoin,
        LootTinkle,
        JackpotReward,
        JackpotOpen,
        DiceReveal,
        Revive,
        GhostTransform,
        FleeWoosh,
        FleeHorn,
        Victory,
        Defeat,
    }
}
