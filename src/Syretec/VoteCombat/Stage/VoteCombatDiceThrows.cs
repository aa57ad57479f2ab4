using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Pure placement math for the pre-combat dice ceremony. A duel throws two
    /// dice side by side across the stage's own dice area; a group pass (several
    /// drawn members each rolling a defense) spreads them over the same width
    /// rather than piling every die on the stage center.
    /// </summary>
    public static class VoteCombatDiceThrows
    {
        /// <summary>Share of the dice-area width the throw spawn line spans.</summary>
        public const float SpreadFraction = 0.7f;

        /// <summary>The most dice one ceremony throws; a roll list past this keeps its first entries rather than spreading unreadably thin across the area.</summary>
        public const int MaxDice = 8;

        /// <summary>
        /// The X offsets (relative to the dice-area center) the play layer spawns
        /// <paramref name="count"/> dice at, in roll order. 0 or 1 die stay dead
        /// center; more dice spread evenly across <see cref="SpreadFraction"/> of
        /// <paramref name="rectWidth"/>. Counts past <see cref="MaxDice"/> clamp.
        /// </summary>
        public static IReadOnlyList<float> SpawnOffsets(int count, float rectWidth)
        {
            // Negative counts become zero and counts over MaxDice are clamped to MaxDice.
            count = Math.Max(0, Math.Min(count, MaxDice));
            var offsets = new List<float>(count);
            if (count == 0)
                return offsets;
            if (count == 1)
            {
                offsets.Add(0f);
                return offsets;
            }

            // A negative width is treated as zero, which stacks every die at the center.
            float half = Math.Max(0f, rectWidth) * 0.5f * SpreadFraction;
            for (int i = 0; i < count; i++)
                offsets.Add(-half + 2f * half * i / (count - 1));
            return offsets;
        }

        /// <summary>
        /// Which dice in a ceremony landed at their type's maximum face
        /// (<see cref="DiceFaces.Of"/>) — the star-burst cue subjects. Same order
        /// and indices as the spawn list; a null roll cannot show its face.
        /// </summary>
        public static IReadOnlyList<bool> MaxFaceFlags(IReadOnlyList<DiceRoll> rolls)
        {
            var flags = new List<bool>(rolls?.Count ?? 0);
            if (rolls == null)
                return flags;
            foreach (var roll in rolls)
                flags.Add(roll != null && roll.Value >= DiceFaces.Of(roll.Type));
            return flags;
        }
    }
}
