using System;
using System.Collections;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The vote-combat tutorial: the first fight of the session teaches voting
    /// one line at a time, read aloud by the narrator.
    /// </summary>
    public static class VoteCombatTutorial
    {
        /// <summary>Whether the tutorial has already played this session.</summary>
        public static bool HasPlayedThisSession { get; set; }

        /// <summary>
        /// The tutorial lines, in order.
        /// </summary>
        public static readonly IReadOnlyList<NarratorDialogue> Lines = new[]
        {
            NarratorDialogue.VoteCombatTutorialAttack,
            NarratorDialogue.VoteCombatTutorialBlock,
            NarratorDialogue.VoteCombatTutorialOneVote,
        };

        /// <summary>
        /// Reads and sets the session flag in one step: returns true only for the
        /// first call of the session.
        /// </summary>
        public static bool TakeForNextFight()
        {
            // Read before set; only the first call of the session gets true.
            bool first = !HasPlayedThisSession;
            HasPlayedThisSession = true;
            return first;
        }

        /// <summary>
        /// The hand size during the tutorial: grows by one per turn, at least one,
        /// never above the planned size.
        /// </summary>
        public static int HandSize(int turn, int planSize)
            => Math.Min(planSize, Math.Max(1, turn));

        /// <summary>
        /// Speaks every tutorial line in order through <paramref name="speak"/>;
        /// its second argument is true for the final line.
        /// </summary>
        public static IEnumerator Narrate(
            Func<NarratorDialogue, bool, IEnumerator> speak)
        {
            if (speak == null)
            {
                yield break;
            }
            for (int i = 0; i < Lines.Count; i++)
            {
                // Each line's routine is yielded as a nested enumerator, so the next line waits
                // for the previous one only if the runner steps nested routines.
                yield return speak(Lines[i], i == Lines.Count - 1);
            }
        }
    }
}
