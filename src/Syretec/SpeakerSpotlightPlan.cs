using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Which of a stage's cut-out characters is the speaker, and what cue each of them gets
    /// while a line is up.
    ///
    /// When the speaker's line ends the speaker keeps the light (a HOLD) until the next
    /// explicit speaker begins; `Began` takes over from the hold. An unnamed continuation
    /// ending holds nothing.
    ///
    /// Pure: the stage resolves which rigs are here and feeds this; the dim and the lift are
    /// the stage's.
    /// </summary>
    public sealed class SpeakerSpotlightPlan
    {
        public string Speaker { get; private set; }

        public bool Holding { get; private set; }

        public void Began(string characterId)
        {
            Speaker = characterId;
            Holding = false;
        }

        /// <summary>
        /// The line ended. Holds ONLY the live speaker's light, and returns whether this call
        /// did. A null id, an id that is not the live speaker's, or a speaker already holding
        /// holds nothing.
        /// </summary>
        public bool Ended(string characterId)
        {
            // Ended for a different id leaves the current speaker speaking, so a stale end from an
            // earlier line cannot start a hold.
            if (characterId == null || characterId != Speaker || Holding)
            {
                return false;
            }

            Holding = true;
            return true;
        }

        /// <summary>Nobody has the light until the next speaker begins.</summary>
        public void Release()
        {
            Speaker = null;
            Holding = false;
        }

        /// <summary>
        /// One rig's cue:
        /// - no speaker, or the speaker or this rig off the stage: <see cref="StageSpeakerCue.Neutral"/>.
        /// - the speaker: <see cref="StageSpeakerCue.Speaking"/> while a line is up,
        /// <see cref="StageSpeakerCue.Holding"/> once it has ended and the next name has not come.
        /// - anyone else: <see cref="StageSpeakerCue.Listening"/>.
        /// </summary>
        public StageSpeakerCue CueFor(string characterId, IReadOnlyCollection<string> onStage)
        {
            // A speaker who has left the stage puts everyone to neutral, so nobody is left dimmed
            // as a listener.
            if (Speaker == null
                || characterId == null
                || onStage == null
                || !Contains(onStage, Speaker)
                || !Contains(onStage, characterId))
            {
                return StageSpeakerCue.Neutral;
            }

            if (characterId != Speaker)
            {
                return StageSpeakerCue.Listening;
            }

            return Holding ? StageSpeakerCue.Holding : StageSpeakerCue.Speaking;
        }

        static bool Contains(IReadOnlyCollection<string> onStage, string characterId)
        {
            // Lists and sets answer directly, without enumerating.
            if (onStage is ICollection<string> collection)
            {
                return collection.Contains(characterId);
            }

            // Compared with ==, which is ordinal string equality.
            foreach (string id in onStage)
            {
                if (id == characterId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
