using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Per-visual component that holds the body colours of a <see cref="GridCharacterVisual"/>'s
    /// skeleton graphics for <see cref="HoldSeconds"/>, restoring them every frame while held.
    /// </summary>
    [DefaultExecutionOrder(10005)]
    public sealed class VoteCombatBodyTintGuard : MonoBehaviour
    {
        /// <summary>
        /// Length of one hold. Each Hold() call resets the deadline to now plus this value, so
        /// repeated calls extend the hold rather than stack it.
        /// </summary>
        public const float HoldSeconds = 1.6f;

        readonly List<(SkeletonGraphic graphic, Color color)> held = new List<(SkeletonGraphic, Color)>();
        float until = -1f;

        /// <returns>the per-visual guard, added on first use so a visual that never
        /// enters a vote combat pays nothing.</returns>
        public static VoteCombatBodyTintGuard On(GridCharacterVisual visual)
        {
            if (visual == null)
            {
                return null;
            }

            var guard = visual.GetComponent<VoteCombatBodyTintGuard>();
            return guard != null ? guard : visual.gameObject.AddComponent<VoteCombatBodyTintGuard>();
        }

        /// <summary>
        /// An empty snapshot (no skeleton graphics) never counts as holding.
        /// </summary>
        public bool Holding => Time.time <= until && held.Count > 0;

        public void Hold()
        {
            // Colours are captured only when no hold is active. A Hold() during an active hold
            // keeps the original snapshot, so a tint applied mid-hold is never mistaken for the
            // body colour.
            if (!Holding)
            {
                held.Clear();
                // Passing true includes inactive children, so graphics switched on later in the
                // hold are also restored.
                foreach (var graphic in GetComponentsInChildren<SkeletonGraphic>(true))
                {
                    if (graphic != null)
                    {
                        held.Add((graphic, graphic.color));
                    }
                }
            }

            until = Time.time + HoldSeconds;
            // Restores at once rather than waiting for this frame's LateUpdate.
            LateUpdate();
        }

        void LateUpdate()
        {
            if (!Holding)
            {
                return;
            }

            foreach (var (graphic, color) in held)
            {
                if (graphic != null && graphic.color != color)
                {
                    graphic.color = color;
                }
            }
        }
    }
}
