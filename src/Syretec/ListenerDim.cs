using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A character being SPOKEN TO dims to 80%: every canvas renderer under the rig is
    /// multiplied towards <see cref="Tint"/>, eased over <see cref="Seconds"/>.
    /// </summary>
    public sealed class ListenerDim
    {
        public const float Seconds = 0.24f;

        public static readonly Color Tint = new Color(0.8f, 0.8f, 0.8f, 1f); // 80%.

        // A transform, so any rig hierarchy can be dimmed.
        readonly Transform rig;
        Tween tween;

        // The factor in force - 0 undimmed, 1 at the dim target - which the tween eases.
        float amount;

        // The renderers being dimmed, collected when a dim starts from undimmed.
        readonly List<CanvasRenderer> parts = new List<CanvasRenderer>();

        // Each collected part's own colour, captured once beside `parts`, so the dim is applied
        // to the original colour rather than compounded.
        readonly List<Color> partColours = new List<Color>();

        public ListenerDim(Transform rig)
        {
            this.rig = rig;
        }

        /// <summary>Whether the character is asked to be dimmed.</summary>
        public bool IsDimmed { get; private set; }

        /// <summary>The dim in force right now.</summary>
        public float Amount => amount;

        /// <summary>
        /// A colour through the dim: the colour's RGB multiplied towards <see cref="Tint"/> by
        /// `amount` (0 to 1), alpha unchanged.
        /// </summary>
        public static Color Dimmed(Color original, float amount)
        {
            // amount 0 gives white (no change) and 1 gives Tint; for example 0.5 multiplies each
            // channel by 0.9.
            Color multiply = Color.Lerp(Color.white, Tint, amount);

            return new Color(original.r * multiply.r, original.g * multiply.g, original.b * multiply.b, original.a);
        }

        public void Set(bool dimmed, float delay = 0f)
        {
            // A repeated request leaves any tween in progress alone.
            if (dimmed == IsDimmed)
            {
                return;
            }

            IsDimmed = dimmed;

            // One tween per change instead of one per part; `SetLink` keeps it from
            // outliving the rig.
            tween?.Kill();

            if (rig == null)
            {
                return;
            }

            // Colours are captured only from a fully undimmed state, so a dim reversed midway
            // still applies to the original colours, not the dimmed ones.
            if (dimmed && amount <= 0f)
            {
                Collect();
            }

            float to = dimmed ? 1f : 0f;

            // With motion off the dim lands at once and no tween is left to kill later.
            if (!HostUi.HostUiMotion.Enabled)
            {
                Pose(to);
                return;
            }

            // Starting from the current amount lets a reversal ease from wherever the last tween
            // stopped.
            tween = DOVirtual
                .Float(amount, to, Seconds, Pose)
                .SetEase(Ease.OutCubic)
                .SetDelay(delay)
                .SetLink(rig.gameObject);
        }

        /// <summary>
        /// Undims at once, without easing.
        /// </summary>
        public void Clear()
        {
            IsDimmed = false; // And not `Set`: this must land at once, not ease out.
            tween?.Kill();
            Pose(0f);
        }

        /// <summary>
        /// Every canvas renderer under the rig, inactive ones included, except those carrying
        /// a <see cref="SkeletonGraphicPaperStandee"/>.
        /// </summary>
        void Collect()
        {
            parts.Clear();
            partColours.Clear();

            foreach (CanvasRenderer renderer in rig.GetComponentsInChildren<CanvasRenderer>(includeInactive: true))
            {
                // Renderers carrying that component are left out of the dim.
                if (renderer.GetComponent<SkeletonGraphicPaperStandee>() != null)
                {
                    continue;
                }

                parts.Add(renderer);
                partColours.Add(renderer.GetColor());
            }
        }

        void Pose(float to)
        {
            amount = to;

            for (int i = 0; i < parts.Count; i++)
            {
                CanvasRenderer renderer = parts[i];

                if (renderer == null)
                {
                    continue;
                }

                Color original = partColours[i];
                // Alpha is read live so fades made by others since collecting are kept; only RGB
                // comes from the captured colour.
                original.a = renderer.GetAlpha();

                renderer.SetColor(Dimmed(original, to));
            }
        }
    }
}
