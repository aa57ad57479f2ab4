using Newtonsoft.Json;

namespace Syretec
{
    /// <summary>
    /// Wire shape for a skill check: the skill the player must roll against,
    /// and the difficulty class the roll must meet or beat; a nat-1/nat-20
    /// overrides the DC check outright (see <see cref="IsSuccess"/>).
    /// </summary>
    [System.Serializable]
    public class SkillCheck
    {
        [JsonProperty("skill")]
        public string skill;

        [JsonProperty("difficultyClass")]
        public int difficultyClass;

        public const int FlatDifficultyClass = 10;

        public Skill? GetSkillEnum()
        {
            if (string.IsNullOrEmpty(skill))
            {
                return null;
            }
            // Matching ignores case, so "stealth" and "Stealth" both resolve; an unknown name
            // gives null rather than throwing.
            return System.Enum.TryParse<Skill>(skill, true, out var result) ? result : (Skill?)null;
        }

        /// <summary>
        /// A natural 1 is always a failure and a natural 20 always a
        /// success, overriding the DC check outright; otherwise the roll must
        /// meet or beat <see cref="difficultyClass"/>.
        /// </summary>
        public bool IsSuccess(int roll) => roll == 1 ? false : roll == 20 ? true : roll >= difficultyClass;

        public bool IsCritical(int roll) => roll == 1 || roll == 20;

        /// <summary>
        /// The crit checks come first so a natural 1 or 20 gets its critical label instead of plain
        /// Failure or Success.
        /// </summary>
        public string GetOutcomeLabel(int roll) => roll == 1 ? "Critical Failure" : roll == 20 ? "Critical Success" : !IsSuccess(roll) ? "Failure" : "Success";
    }
}
