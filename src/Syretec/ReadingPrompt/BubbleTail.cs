using System;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// A speech bubble's tail as planned: from its root on the paper's edge to its tip at the
    /// speaker's mouth, in the bubble's owner space (y down). <see cref="Rotation"/> turns the
    /// tail's axis, (sin, cos), from straight down toward the tip.
    /// </summary>
    public readonly struct BubbleTail
    {
        /// <summary>The drawn pendant lengths there is art for, shortest first.</summary>
        public static readonly float[] ArtLengths = { 40f, 80f, 130f, 180f };

        public BubbleTail(Vector2 root, Vector2 tip)
        {
            Root = root;
            Tip = tip;
            Vector2 axis = tip - root;
            Length = axis.magnitude;
            Rotation = Length > 0f ? Mathf.Atan2(axis.x, axis.y) * Mathf.Rad2Deg : 0f;
        }

        public Vector2 Root { get; }
        public Vector2 Tip { get; }
        public float Length { get; }
        public float Rotation { get; }

        /// <summary>The shortest art that reaches <paramref name="length"/>; the longest when none does.</summary>
        public static float ArtLengthFor(float length)
        {
            foreach (float art in ArtLengths)
            {
                if (art >= length) return art;
            }
            return ArtLengths[ArtLengths.Length - 1];
        }

        /// <summary>The tail carried by <paramref name="by"/>.</summary>
        public BubbleTail Moved(Vector2 by) => new BubbleTail(Root + by, Tip + by);
    }
}
