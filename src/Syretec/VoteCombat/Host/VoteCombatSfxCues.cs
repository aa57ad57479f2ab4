using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Named vote-combat cues over the SFX catalog: maps each cue to its clip,
    /// its routing volume and its pitch.
    /// </summary>
    public static class VoteCombatSfxCues
    {
        /// <summary>Pitch step per circle, low to high.</summary>
        public const float VoteInPitchStep = 0.15f;

        /// <summary>The pitch-down used when a vote is removed.</summary>
        public const float VoteRemovedPitch = 0.7f;

        /// <summary>Cascade stagger between cards.</summary>
        public const float CardFlickStaggerSeconds = 0.06f;

        /// <summary>Cap on repeated coin sounds.</summary>
        public const int LootCoinMaxRepeats = 5;

        /// <summary>At or above this voter count the round earns the cheer.</summary>
        public const int VoterCheerMinVoters = 3;

        /// <summary>
        /// Filled on first read of All and reused after, so the enum is listed only once.
        /// </summary>
        static IReadOnlyList<VoteCombatSfxCue> all;

        /// <summary>Every cue the presentation can ask for.</summary>
        public static IReadOnlyList<VoteCombatSfxCue> All
        {
            // The array is cast straight from Enum.GetValues, so it lists every cue in declaration
            // order, including any cue that maps to no clip.
            get { return all ?? (all = (VoteCombatSfxCue[])Enum.GetValues(typeof(VoteCombatSfxCue))); }
        }

        /// <summary>The catalog key behind a cue.</summary>
        public static string KeyFor(VoteCombatSfxCue cue)
        {
            return SoundFor(cue).ToSoundEffectKey();
        }

        /// <summary>The catalog clip behind a cue.</summary>
        public static SoundEffectCommon SoundFor(VoteCombatSfxCue cue)
        {
            // Any cue not listed here falls to None, which PlayCue and StopCue then skip when its
            // key comes back null or empty.
            switch (cue)
            {
                case VoteCombatSfxCue.CardFlick: return SoundEffectCommon.UI_Card_Flick_1;
                case VoteCombatSfxCue.NewTurn: return SoundEffectCommon.Combat_Lifecycle_New_Turn_Harp_Run;
                case VoteCombatSfxCue.VoteIn: return SoundEffectCommon.UI_Percussion_Conga_3;
                // VoteIn and VoteRemoved share a clip and differ only in pitch (see PitchFor), so
                // a stop on either key also stops the other.
                case VoteCombatSfxCue.VoteRemoved: return SoundEffectCommon.UI_Percussion_Conga_3; // pitch down, below
                case VoteCombatSfxCue.ActivationMet: return SoundEffectCommon.UI_Confirmations_Increase_1;
                case VoteCombatSfxCue.ActivationLost: return SoundEffectCommon.UI_Confirmations_Decrease_1;
                case VoteCombatSfxCue.LastSecondsTick: return SoundEffectCommon.UI_Percussion_Lyr_2;
                case VoteCombatSfxCue.CollapseDrumroll: return SoundEffectCommon.Generic_Drumroll_Roll_Long_1;
                case VoteCombatSfxCue.CollapseCrash: return SoundEffectCommon.Generic_Drumroll_Crash_1;
                case VoteCombatSfxCue.VotesLocked: return SoundEffectCommon.Combat_Lifecycle_Timpani_Dramatic_Roll;
                // Shares the NewTurn clip; only the volume routing below tells the two apart.
                case VoteCombatSfxCue.CardCalloutPlayer: return SoundEffectCommon.Combat_Lifecycle_New_Turn_Harp_Run;
                case VoteCombatSfxCue.CardCalloutEnemy: return SoundEffectCommon.Combat_Lifecycle_Dramatic_Drums_Hit;
                case VoteCombatSfxCue.BlockHit: return SoundEffectCommon.UI_Hit_Dramatic_2;
                case VoteCombatSfxCue.BlockImpact: return SoundEffectCommon.Combat_Impacts_Punchy_2;
                case VoteCombatSfxCue.WholePartyBlockCheer: return SoundEffectCommon.UI_Applause_And_Cheering_1;
                case VoteCombatSfxCue.VoterCheer: return SoundEffectCommon.UI_Applause_And_Cheering_1;
                case VoteCombatSfxCue.Fizzle: return SoundEffectCommon.UI_Pop_Squeak_1;
                case VoteCombatSfxCue.LootCoin: return SoundEffectCommon.Generic_Object_Coin_Flip_1;
                case VoteCombatSfxCue.LootTinkle: return SoundEffectCommon.Generic_Collection_Tinkle_1;
                case VoteCombatSfxCue.JackpotReward: return SoundEffectCommon.UI_Confirmations_Reward_1;
                case VoteCombatSfxCue.JackpotOpen: return SoundEffectCommon.Generic_Object_Open_Dramatic_1;
                case VoteCombatSfxCue.DiceReveal: return SoundEffectCommon.UI_Echo_Tap_1;
                case VoteCombatSfxCue.Revive: return SoundEffectCommon.Combat_Effects_Heal_Sparkle;
                case VoteCombatSfxCue.GhostTransform: return SoundEffectCommon.Combat_Attacks_Magic_Dark_1;
                case VoteCombatSfxCue.FleeWoosh: return SoundEffectCommon.Combat_Attacks_Spinning_Wooshes_1;
                case VoteCombatSfxCue.FleeHorn: return SoundEffectCommon.Generic_Horn_Train_1;
                case VoteCombatSfxCue.Victory: return SoundEffectCommon.Combat_Lifecycle_Victory_Horns;
                case VoteCombatSfxCue.Defeat: return SoundEffectCommon.Combat_Lifecycle_Defeat_Bell;
                default: return SoundEffectCommon.None;
            }
        }

        /// <summary>
        /// The routing gain for a cue. 1.0 here means "the clip's own level".
        /// </summary>
        public static float VolumeFor(VoteCombatSfxCue cue)
        {
            switch (cue)
            {
                case VoteCombatSfxCue.CardCalloutPlayer: return 0.6f;
                case VoteCombatSfxCue.CardCalloutEnemy: return 0.45f;
                case VoteCombatSfxCue.VoterCheer: return 0.35f;
                case VoteCombatSfxCue.Fizzle: return 0.5f;
                case VoteCombatSfxCue.GhostTransform: return 0.4f;
                // This reuses the 0.7 constant as a gain, so changing VoteRemovedPitch also makes
                // the drumroll quieter or louder.
                case VoteCombatSfxCue.CollapseDrumroll: return VoteRemovedPitch;
                case VoteCombatSfxCue.CollapseCrash: return 0.5f;
                default: return 1f;
            }
        }

        /// <summary>The authored pitch. Only the removal sound gets one.</summary>
        public static float PitchFor(VoteCombatSfxCue cue)
        {
            return cue == VoteCombatSfxCue.VoteRemoved ? VoteRemovedPitch : 1f;
        }

        /// <summary>The pitch for a vote's circle, low to high.</summary>
        public static float VoteInPitch(int circleIndex)
        {
            // Negative indices clamp to circle 0, so pitches run 1.0, 1.15, 1.30 and on; the 4th
            // circle (index 3) plays at 1.45.
            return 1f + VoteInPitchStep * Math.Max(0, circleIndex);
        }

        /// <summary>Request a cue through any voice. A missing voice or an unmapped
        /// clip is a no-op.</summary>
        public static void PlayCue(this IVoteCombatSfx sfx, VoteCombatSfxCue cue, float? pitchOverride = null)
        {
            if (sfx == null)
            {
                return;
            }
            string key = KeyFor(cue);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // An explicit pitch override replaces the authored pitch entirely, so VoteRemoved
            // played with an override loses its 0.7.
            sfx.Play(key, VolumeFor(cue), pitchOverride ?? PitchFor(cue));
        }

        /// <summary>Stop a cue's voice if it is still playing.</summary>
        public static void StopCue(this IVoteCombatSfx sfx, VoteCombatSfxCue cue)
        {
            if (sfx == null)
            {
                return;
            }
            string key = KeyFor(cue);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            sfx.Stop(key);
        }
    }
}
