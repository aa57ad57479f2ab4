using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    // Pure geometry for the board's timer visuals: fill fraction to arcs, angles to points
    // on a circle, and the cover window. Angle 0 is at 12 o'clock, running clockwise.
    public static class VoteCombatDiscGeometry
    {
        public const float FullTurn = (float)(Math.PI * 2d);

        // The filled part of the ring as (start, end) angle pairs. Without dashes it is one
        // sweep; with dashes each slot of 360/N degrees holds a centred dash of dashFill of
        // the slot, cut off at the sweep.
        public static IReadOnlyList<Vector2> Arcs(float fillAmount, int dashes, float dashFill)
        {
            float sweep = Mathf.Clamp01(fillAmount) * FullTurn;
            var arcs = new List<Vector2>();
            if (sweep <= 0f)
                return arcs;
            if (dashes <= 0)
            {
                arcs.Add(new Vector2(0f, sweep));
                return arcs;
            }
            // A dash fill of 1 tiles the ring with nothing between the dashes.
            float slot = FullTurn / dashes;
            // The dash is kept between 5% of a slot and the whole slot.
            float dash = slot * Mathf.Clamp(dashFill, 0.05f, 1f);
            for (int i = 0; i < dashes; i++)
            {
                // Example: 4 dashes at fill 0.5 give slots of 90 degrees, with dashes running 22.5
                // to 67.5 degrees, 112.5 to 157.5 degrees and so on.
                float start = i * slot + (slot - dash) / 2f;
                // Dashes that start past the sweep are dropped; the last one still drawn is cut
                // short at the sweep.
                if (start >= sweep)
                    break;
                arcs.Add(new Vector2(start, Math.Min(start + dash, sweep)));
            }
            return arcs;
        }

        // A point on a circle: x = sin, y = cos, the angle read clockwise from 12.
        public static Vector2 PointAt(float angle, float radius)
        {
            return new Vector2(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius);
        }

        // The cover window in normalised space: a square of the frame's shorter side,
        // shrunk by zoom (at least 1), centred horizontally and placed vertically between
        // the centre (topBias 0) and the top (topBias 1). An empty frame yields the full
        // window.
        public static Rect CoverWindow(float width, float height, float zoom, float topBias)
        {
            if (width <= 0f || height <= 0f)
                return new Rect(0f, 0f, 1f, 1f);
            // The square's side in the frame's units. Example: a 200 by 100 frame at zoom 2 gives
            // a side of 50, so w is 0.25 and h is 0.5.
            float longer = Mathf.Min(width, height) / Mathf.Max(1f, zoom);
            float w = longer / width, h = longer / height;
            float half_x = (1f - w) / 2f;
            float bottom = 1f - h;
            // In the same example, topBias 0 puts the bottom edge at 0.25, which centres the
            // window, and topBias 1 puts it at 0.5, flush with the top.
            float half_y = bottom / 2f + (bottom / 2f) * Mathf.Clamp01(topBias);
            return new Rect(half_x, half_y, w, h);
        }
    }
}
