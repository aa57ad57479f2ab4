using System;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// A page capsule growing with its words: the box keeps its top and its foot rides up by the
    /// rows the typing has not reached, and the medallion and ribbon ride up with it.
    /// </summary>
    public sealed class CapsuleGrowth
    {
        private readonly int[] starts;

        public CapsuleGrowth(PromptCapsuleBlock capsule)
        {
            Capsule = capsule ?? throw new ArgumentNullException(nameof(capsule));
            starts = BubbleGrowth.RowStarts(capsule.BrokenText(), capsule.Rows.Count);
        }

        public PromptCapsuleBlock Capsule { get; }

        /// <summary>The full row count.</summary>
        public int Rows => Math.Max(1, Capsule.Rows.Count);

        /// <summary>The rows the typing has reached with <paramref name="shown"/> non-blank characters (at least 1).</summary>
        public int RowsFor(int shown) => BubbleGrowth.RowsReached(starts, shown, Rows);

        /// <summary>How far the foot rides up at a (possibly fractional) row count.</summary>
        public float RideUp(float rows) => Mathf.Max(0f, Rows - Mathf.Clamp(rows, 1f, Rows)) * Capsule.Leading;

        /// <summary>The box at a row count.</summary>
        public Rect BoxFor(float rows)
        {
            Rect box = Capsule.Box;
            return Rect.MinMaxRect(box.xMin, box.yMin, box.xMax, box.yMax - RideUp(rows));
        }
    }
}
