using System;
using System.Collections.Generic;

using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Outcome of a single skill check: the skill, difficulty class,
    /// modifier, natural d20 roll, total, success and whether the roll had
    /// advantage.
    /// </summary>
    public readonly struct SkillCheckResult
    {
        public Skill Skill { get; }
        public int DifficultyClass { get; }
        public int Modifier { get; }
        public int D20Roll { get; }
        public int Total { get; }
        public bool Success { get; }
        public bool HadAdvantage { get; }

        public SkillCheckResult(
            Skill skill,
            int difficultyClass,
            int modifier,
            int d20Roll,
            int total,
            bool success,
            bool hadAdvantage)
        {
            Skill = skill;
            DifficultyClass = difficultyClass;
            Modifier = modifier;
            D20Roll = d20Roll;
            Total = total;
            Success = success;
            HadAdvantage = hadAdvantage;
        }
    }

    /// <summary>
    /// d20-plus-modifier-vs-DC skill checks: roll a d20, add the relevant
    /// ability score's modifier, and meet or beat the DC to succeed.
    ///
    /// <para>
    /// A natural 1 / natural 20 override the DC check entirely (natural-1 is
    /// always a failure, natural-20 always a success).
    /// </para>
    /// </summary>
    public static class SkillCheckUtils
    {
        /// <summary>
        /// Every <see cref="Skill"/> value, cached once (Enum.GetValues
        /// allocates and boxes each call).
        /// </summary>
        public static readonly Skill[] AllSkills = (Skill[])Enum.GetValues(typeof(Skill));

        /// <summary>
        /// Picks a uniformly random skill. UnityEngine.Random is acceptable
        /// here: this is game-logic randomness, not cryptography.
        /// </summary>
        public static Skill PickRandomSkill()
        {
            return AllSkills[UnityEngine.Random.Range(0, AllSkills.Length)];
        }

        /// <summary>
        /// Maps each <see cref="Skill"/> to its parent stat (Strength, Speed,
        /// Wisdom or Charisma). Health has no skills of its own; anything
        /// unmapped falls back to Wisdom.
        /// </summary>
        public static CharacterStat GetParentStat(Skill skill)
        {
            return skill switch
            {
                Skill.Strength => CharacterStat.Strength,
                Skill.Acrobatics => CharacterStat.Strength,
                Skill.Speed => CharacterStat.Speed,
                Skill.Stealth => CharacterStat.Speed,
                Skill.Thievery => CharacterStat.Speed,
                Skill.Lockpicking => CharacterStat.Speed,
                Skill.Wisdom => CharacterStat.Wisdom,
                Skill.Perception => CharacterStat.Wisdom,
                Skill.Investigation => CharacterStat.Wisdom,
                Skill.Nature => CharacterStat.Wisdom,
                Skill.Survival => CharacterStat.Wisdom,
                Skill.Charisma => CharacterStat.Charisma,
                Skill.Persuasion => CharacterStat.Charisma,
                Skill.Deception => CharacterStat.Charisma,
                Skill.Intimidation => CharacterStat.Charisma,
                Skill.Performance => CharacterStat.Charisma,
                _ => CharacterStat.Wisdom
            };
        }

        /// <summary>
        /// A null player gets 10, which through GetAbilityModifier yields +5.
        /// </summary>
        public static int GetAbilityScore(Player player, CharacterStat stat)
        {
            if (player == null)
            {
                return 10;
            }

            return stat switch
            {
                CharacterStat.Health => player.maxHp,
                CharacterStat.Strength => player.strength,
                CharacterStat.Speed => player.baseSpeed,
                CharacterStat.Wisdom => player.wisdom,
                CharacterStat.Charisma => player.charisma,
                _ => 10
            };
        }

        /// <summary>
        /// Spec formula: <c>Mathf.CeilToInt(score * 0.5f)</c> (ties up —
        /// score 1 gives +1/2→+1, score 20 gives +10).
        /// </summary>
        public static int GetAbilityModifier(int score)
        {
            // Halved and rounded up: score 15 gives 7.5, then +8; score 0 gives 0; negative scores
            // round toward zero, so -3 gives -1.
            return Mathf.CeilToInt(score * 0.5f);
        }

        /// <summary>
        /// Resolves the parent ability for the chosen <paramref name="skill"/>
        /// and applies Spec's <c>Mathf.CeilToInt(score * 0.5f)</c> formula
        /// (e.g. Strength score 16 gives +8).
        /// </summary>
        public static int GetSkillModifier(Player player, Skill skill)
        {
            var stat = GetParentStat(skill);
            int score = GetAbilityScore(player, stat);
            return GetAbilityModifier(score);
        }

        /// <summary>
        /// Test seam: replaces the d20 source when set. Left null,
        /// Unity's Random-backed d20 is used.
        /// </summary>
        internal static Func<int> D20Provider { get; set; }
        /// <summary>
        /// Test seam for RollRiggedD20; it receives the faces list and its result is still clamped
        /// to 1-20.
        /// </summary>
        internal static Func<IReadOnlyList<int>, int> RiggedFaceProvider { get; set; }

        /// <summary>
        /// Rolls a single d20 in the range 1-20 with
        /// <see cref="UnityEngine.Random.Range(int,int)"/>'s
        /// exclusive-max-bound convention: <c>21</c> makes
        /// the range 1..20 inclusive. When
        /// <paramref name="advantage"/> is true, rolls twice and keeps the
        /// higher die.
        /// </summary>
        public static int RollD20(bool advantage = false)
        {
            int roll = NextD20();

            if (!advantage)
            {
                return roll;
            }

            int opposingRoll = NextD20();
            // A tie keeps the first die; either is the same value.
            return roll >= opposingRoll ? roll : opposingRoll;
        }

        private static int NextD20()
        {
            return D20Provider != null ?
                D20Provider() :
                UnityEngine.Random.Range(1, 21);
        }

        /// <summary>
        /// Selects one of the given deterministic faces (via
        /// <see cref="RiggedFaceProvider"/> when set, otherwise at random),
        /// clamped to 1-20. Returns null when there are no faces.
        /// </summary>
        public static int? RollRiggedD20(IReadOnlyList<int> faces)
        {
            if (faces == null || faces.Count == 0)
            {
                return null;
            }

            int selected = RiggedFaceProvider != null ?
                RiggedFaceProvider(faces) :
                faces[UnityEngine.Random.Range(0, faces.Count)];
            return Mathf.Clamp(selected, 1, 20);
        }

        /// <summary>
        /// Resolves a single d20 skill check against <paramref name="dc"/>:
        /// natural-1 is always a failure, natural-20 always a success,
        /// otherwise the total must meet or beat the DC.
        /// </summary>
        public static bool IsSuccess(int d20Roll, int total, int dc)
        {
            // Checks without a DC always pass.
            if (dc <= 0)
            {
                // This check runs before the natural-1 rule, so with DC 0 or below even a natural
                // 1 passes.
                return true;
            }

            if (d20Roll == 1)
            {
                return false;
            }

            if (d20Roll == 20)
            {
                return true;
            }

            return total >= dc;
        }

        /// <summary>
        /// Derives "stats.{camelCase}" for a <see cref="Skill"/> that names
        /// its own parent <see cref="CharacterStat"/>, or
        /// "skills.{camelCase}" otherwise -- mirroring
        /// <see cref="GetParentStat"/>'s routing.
        /// </summary>
        public static string LocalizationKey(Skill skill)
        {
            string name = skill.ToString();
            // A skill named the same as its parent stat, such as Strength, goes to "stats.";
            // Stealth becomes "skills.stealth".
            return TableKey(GetParentStat(skill).ToString() == name ? "stats" : "skills", name);
        }

        /// <summary>
        /// Derives a localization table key from a raw skill string, routing
        /// through the typed-enum overload when the string matches a known
        /// <see cref="Skill"/> member. Returns null when
        /// <paramref name="rawSkill"/> is null/blank or holds anything other
        /// than letters; otherwise "skills.{lower-camel}".
        /// </summary>
        public static string LocalizationKey(string rawSkill)
        {
            if (string.IsNullOrWhiteSpace(rawSkill))
            {
                return null;
            }

            string trimmed = rawSkill.Trim();

            // Anything other than letters, including inner spaces, digits and punctuation, gives
            // no key; DisplayName then shows the raw text.
            foreach (char c in trimmed)
            {
                if (!char.IsLetter(c))
                {
                    return null;
                }
            }

            // An unknown all-letter name still gets a key, for example "Swimming" gives
            // "skills.swimming".
            return !Enum.TryParse(trimmed, true, out Skill skill)
                ? TableKey("skills", trimmed)
                : LocalizationKey(skill);
        }

        /// <summary>
        /// Resolves a player-facing name for a skill or stat through its
        /// localization key, falling back to the trimmed raw string when no
        /// key or translation exists.
        /// </summary>
        public static string DisplayName(string rawSkill)
        {
            if (string.IsNullOrWhiteSpace(rawSkill))
            {
                return null;
            }

            string trimmed = rawSkill.Trim();
            string key = LocalizationKey(trimmed);
            if (key == null)
            {
                return trimmed;
            }

            string localized = Localization.T(key);
            // This assumes Localization.T returns the key itself when there is no translation, and
            // in that case the raw text is shown.
            return localized != key ? localized : trimmed;
        }

        private static string TableKey(string section, string name)
        {
            // The caller must pass a non-empty name; only the first character is lowered, so
            // "PtBr" becomes "ptBr".
            return $"{section}.{char.ToLowerInvariant(name[0])}{name.Substring(1)}";
        }
    }
}
