using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// Half rows fade at the page lists' ends: a row crossing the viewport edge shows a coherent part of itself through a
    /// soft RectMask2D — everything from the inset line stays, and the mask feathers to nothing over the ramp — rather than
    /// a translucent whole.
    /// </summary>
    public static class HostTeaserFade
    {
        /// <summary>Rows keep everything this fraction of their height in from the masked edge.</summary>
        public const float FarInset = .30f;
        /// <summary>The ink's ramp, as a fraction of the row height, from the inset line to nothing.</summary>
        public const float Ramp = .6f;
        /// <summary>The row group's alpha while masked — whole; the mask is the only fade.</summary>
        public const float GroupAlpha = 1f;
        /// <summary>The feather radius of a companion's edge mask.</summary>
        public const float Edge = 8f;
        private const float Reach = 10000f;     // far beyond any content

        /// <summary>Sets a row's edge state (0 clears it) from its crossing: the mask carries the ramp, nothing else is faded.</summary>
        public static void Set(RectTransform row, int edge)
        {
            if (row == null) return;
            var mask = row.GetComponent<RectMask2D>();
            bool hadMask = mask != null && mask.enabled;
            // Height is at least 1, so a collapsed row still gets finite inset and ramp values.
            float height = Mathf.Max(1f, row.rect.height);
            // The mask is applied before the early return, so clearing also disables a mask the
            // row had.
            SetMask(row, edge, FarInset * height, Ramp * height);
            if (edge == 0 && !hadMask) return;                   // a resting row that was never masked: leave it be
            var group = row.GetComponent<CanvasGroup>();
            // GroupAlpha is 1, so either branch leaves the group whole; the mask alone fades the
            // row.
            if (group != null) group.alpha = edge == 0 ? 1f : GroupAlpha;
        }

        /// <summary>
        /// Rubber-band companions follow their master's edge with a mask only: their alpha is left alone.
        /// </summary>
        public static void SetEdge(RectTransform row, int edge) => SetMask(row, edge, 0f, Edge);

        // Edge 0 disables the mask; otherwise one side is padded by the inset and feathered by the ramp, the other sides
        // reach far off so they never clip.
        private static void SetMask(RectTransform row, int edge, float inset, float ramp)
        {
            if (row == null) return;
            var mask = row.GetComponent<RectMask2D>();
            if (edge == 0)
            {
                if (mask != null && mask.enabled) mask.enabled = false;
                return;
            }
            // The mask is added on first use and afterwards only enabled or disabled, never
            // removed.
            if (mask == null) mask = row.gameObject.AddComponent<RectMask2D>();
            // Padding is left, bottom, right, top; the negative Reach pushes the other three sides
            // well outside the row.
            mask.padding = edge > 0
                ? new Vector4(-Reach, inset, -Reach, -Reach)         // edge > 0: the bottom side is inset
                : new Vector4(-Reach, -Reach, -Reach, inset);        // edge < 0: the top side is inset
            mask.softness = new Vector2Int(0, Softness(ramp));       // vertical feather only
            if (!mask.enabled) mask.enabled = true;
        }

        /// <summary>
        /// The mask's feather radius for a ramp: 2*ramp, rounded to the nearest whole pixel.
        /// </summary>
        public static int Softness(float ramp) => Mathf.RoundToInt(2f * ramp);

        /// <summary>The fade's ink at a crossing row's interior distance from its far edge — the ramp's own curve, for tests.</summary>
        public static float InkAt(float fromFarEdge, float height) => Mathf.Clamp01((fromFarEdge - FarInset * height) / (Mathf.Max(1f, Ramp * height)));
    }
}
