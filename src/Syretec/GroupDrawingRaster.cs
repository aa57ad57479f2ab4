/*
 * Paints strokes into a square RGBA pixel array, turning each pair of consecutive points into an
 * anti-aliased, round-capped segment. Ink is blended over what lies below, while an eraser only
 * lowers alpha. The owner and coverage arrays share the Pixels index and record which stroke last
 * reached each pixel and how fully, so overlapping segments of one stroke add only the missing
 * coverage. Paint can be called repeatedly with an ink's FromPoint to add new segments. Any change
 * raises Dirty, which stays set until MarkClean.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    // The board is painted into one square, where every pixel remembers the last stroke to reach
    // it and that stroke's coverage, so a stroke crossing its own path does not darken itself.
    public sealed class GroupDrawingRaster
    {
        /// <summary>
        /// Holds the stroke's Order + 1, so the zero left by Clear never matches a real stroke,
        /// including the one with Order 0.
        /// </summary>
        private readonly int[] owner;
        private readonly byte[] coverage;
        private readonly float pixelsPerUnit;

        public GroupDrawingRaster(int size)
        {
            Size = size;
            Pixels = new Color32[size * size];
            owner = new int[size * size];
            coverage = new byte[size * size];
            // Board coordinates span 4096 units per side; with size 1024 this is 0.25, so unit
            // point (2048, 4096) lands at pixel (512, 1024).
            pixelsPerUnit = size / 4096f;
        }

        public int Size { get; }
        public Color32[] Pixels { get; }
        public bool Dirty { get; private set; }
        public void MarkClean() => Dirty = false;

        public void Clear()
        {
            Array.Clear(Pixels, 0, Pixels.Length);
            Array.Clear(owner, 0, owner.Length);
            Array.Clear(coverage, 0, coverage.Length);
            Dirty = true;
        }

        // Clears the board and redraws every given stroke in order.
        public void Repaint(IEnumerable<GroupDrawingStroke> strokes)
        {
            Clear();
            foreach (GroupDrawingStroke stroke in strokes)
            {
                // FromPoint 0 makes Paint draw every segment of the stroke.
                Paint(new GroupDrawingInk(stroke, 0));
            }
        }

        public void Paint(GroupDrawingInk ink)
        {
            GroupDrawingStroke stroke = ink.Stroke;
            List<Vector2Int> points = stroke.Points;
            if (points.Count == 0)
            {
                return;
            }
            // Width is in board units, so width 40 on a 1024 board gives a radius of 5 pixels.
            float radius = stroke.Width * 0.5f * pixelsPerUnit;
            if (points.Count == 1)
            {
                Vector2 dot = ToPixels(points[0]);
                Capsule(stroke, dot, dot, radius);
                return;
            }
            // Point FromPoint is the first new point, so the first segment starts at the point
            // before it and joins the part already painted; Max keeps index - 1 from going
            // negative.
            for (int index = Mathf.Max(1, ink.FromPoint); index < points.Count; index++)
            {
                Capsule(stroke, ToPixels(points[index - 1]), ToPixels(points[index]), radius);
            }
        }

        // Whether no pixel is more opaque than the given floor.
        public bool IsBlank(byte alphaFloor = 8)
        {
            Color32[] pixels = Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a > alphaFloor)
                {
                    return false;
                }
            }
            return true;
        }

        private Vector2 ToPixels(Vector2Int units) =>
            new Vector2(units.x * pixelsPerUnit, units.y * pixelsPerUnit);

        // Coverage of one round-capped segment at every pixel around it, from the distance to the
        // nearest centre-line point; pixels this stroke already covers fully are skipped.
        private void Capsule(GroupDrawingStroke stroke, Vector2 a, Vector2 b, float radius)
        {
            // The extra half pixel lets edge pixels get partial coverage: with radius 5, reach is
            // 5.5 and a pixel centre 5.0 away gets coverage 0.5.
            float reach = radius + 0.5f;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - reach));
            int x1 = Mathf.Min(Size - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + reach));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - reach));
            int y1 = Mathf.Min(Size - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + reach));
            // This is true only when the segment's box lies entirely off the board.
            if (x0 > x1 || y0 > y1)
            {
                return;
            }
            int id = stroke.Order + 1;
            Vector2 delta = b - a;
            float lengthSquared = delta.sqrMagnitude;
            float radiusSquared = reach * reach;
            for (int y = y0; y <= y1; y++)
            {
                float centreY = y + 0.5f;
                // Pixel row y is stored at array row Size - 1 - y, so the board's y axis runs
                // opposite to the array's row order.
                int row = (Size - 1 - y) * Size;
                for (int x = x0; x <= x1; x++)
                {
                    int index = row + x;
                    if (owner[index] == id && coverage[index] == byte.MaxValue)
                    {
                        continue;
                    }
                    float centreX = x + 0.5f;
                    // Projects the pixel centre onto the segment, clamped to its ends; a single
                    // dot has zero length and measures from a.
                    float along = lengthSquared > 0f
                        ? Mathf.Clamp01(((centreX - a.x) * delta.x + (centreY - a.y) * delta.y) / lengthSquared)
                        : 0f;
                    float dx = centreX - (a.x + along * delta.x);
                    float dy = centreY - (a.y + along * delta.y);
                    float distanceSquared = dx * dx + dy * dy;
                    if (distanceSquared >= radiusSquared)
                    {
                        continue;
                    }
                    Apply(stroke, id, index, Mathf.Clamp01(reach - Mathf.Sqrt(distanceSquared)));
                }
            }
        }

        private void Apply(GroupDrawingStroke stroke, int id, int index, float cover)
        {
            byte remembered = (byte)Mathf.RoundToInt(cover * 255f);
            // Coverage under about 1/510 rounds to nothing and leaves the pixel untouched.
            if (remembered == 0)
            {
                return;
            }
            float alpha;
            Color32 below;
            if (owner[index] == id)
            {
                // The same pen crossing twice keeps whichever of the two coverages is fuller, so a
                // stroke never darkens itself along its own path.
                byte earlier = coverage[index];
                if (remembered <= earlier)
                {
                    return;
                }
                float kept = earlier / 255f;
                // This adds only the missing part, so kept + alpha * (1 - kept) equals cover:
                // earlier 0.5 and cover 0.75 give alpha 0.5.
                alpha = (cover - kept) / (1f - kept);
            }
            else
            {
                // A different stroke takes over the pixel and blends its full coverage on top.
                owner[index] = id;
                alpha = cover;
            }
            coverage[index] = remembered;
            below = Pixels[index];
            if (stroke.Eraser)
            {
                // The eraser scales only alpha and leaves the colour channels as they were.
                below.a = (byte)Mathf.RoundToInt(below.a * (1f - alpha));
                Pixels[index] = below;
            }
            else
            {
                // Non-premultiplied over blending. Alpha is always above zero here, so resulting
                // is never zero and the divisions are defined.
                float below255 = below.a / 255f * (1f - alpha);
                float resulting = alpha + below255;
                Color32 ink = stroke.Color;
                Pixels[index] = new Color32(
                    (byte)Mathf.RoundToInt((ink.r * alpha + below.r * below255) / resulting),
                    (byte)Mathf.RoundToInt((ink.g * alpha + below.g * below255) / resulting),
                    (byte)Mathf.RoundToInt((ink.b * alpha + below.b * below255) / resulting),
                    (byte)Mathf.RoundToInt(resulting * 255f));
            }
            Dirty = true;
        }
    }
}
