using UnityEngine;

namespace Syretec
{
    /// <summary>The footing <see cref="CharacterRepresentationSlot"/>'s Canvas cast stands on.</summary>
    public static class CanvasCastFooting
    {
        /// <summary>
        /// How far a cast figure sinks below the screen edge, as a share of its own height.
        /// </summary>
        public const float SunkShare = 1f / 6f;

        /// <summary>
        /// The <see cref="CharacterRepresentationSlot"/> Y that places <paramref name="figure"/>'s feet
        /// at the screen bottom.
        /// </summary>
        /// <param name="figure">The figure's bounds in cast coordinates.</param>
        /// <param name="slotScale">The slot's cast scale.</param>
        /// <param name="screenBottom">The screen bottom, in Canvas units.</param>
        public static float SlotY(Rect figure, float slotScale, float screenBottom)
        {
            // Raises the slot so the figure's bottom plus a sixth of its height lands on the edge.
            // Example: yMin -10, height 60, scale 2, bottom 0 gives 0 - 2*(-10 + 10) = 0.
            return screenBottom - (slotScale * (figure.yMin + (SunkShare * figure.height)));
        }
    }
}
