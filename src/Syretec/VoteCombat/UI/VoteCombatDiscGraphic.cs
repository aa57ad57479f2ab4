using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The timer ring as one UI primitive. An optional flat disc in <see cref="FillColor"/> sits inside the
    /// stroke. The stroke itself, <see cref="RingThickness"/> thick, is drawn as one or more arcs. It is
    /// either a single sweep, clockwise from 12 o'clock up to <see cref="FillAmount"/> and shortened by
    /// <see cref="SweepGap"/>, or <see cref="Dashes"/> marks at <see cref="DashFill"/> of their slot.
    /// The edges are antialiased by a feather. It uses flat vertex colours, with no texture and no material.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoteCombatDiscGraphic : MaskableGraphic
    {
        [SerializeField] private Color fillColor = Color.clear;
        [SerializeField] private float ringThickness = 3f;
        [SerializeField] private int dashes;
        [SerializeField] private float dashFill = 0.6f;
        [SerializeField] private float fillAmount = 1f;
        [SerializeField] private float feather = 1.25f;

        // The ink: how much this ring's strokes slip off the ideal circle, and how much
        // their thickness breathes along them.
        [SerializeField] private float wobble;
        [SerializeField] private float weightWobble;
        [SerializeField] private int seed;

        // Fraction of the circle left open around 12 o'clock by a solid sweep (0..0.25).
        [SerializeField] private float sweepGap;

        public Color FillColor { get => fillColor; set { if (fillColor != value) { fillColor = value; SetVerticesDirty(); } } }

        public float RingThickness { get => ringThickness; set { if (!Mathf.Approximately(ringThickness, value)) { ringThickness = value; SetVerticesDirty(); } } }

        // Non-zero dashes the fill into that many marks at DashFill, 0 is a solid sweep.
        public int Dashes { get => dashes; set { if (dashes != value) { dashes = value; SetVerticesDirty(); } } }
        public float DashFill { get => dashFill; set { if (!Mathf.Approximately(dashFill, value)) { dashFill = value; SetVerticesDirty(); } } }

        // Clockwise sweep from 12 o'clock; also the window onto the dashes.
        public float FillAmount { get => fillAmount; set { value = Mathf.Clamp01(value); if (!Mathf.Approximately(fillAmount, value)) { fillAmount = value; SetVerticesDirty(); } } }

        public float Wobble { get => wobble; set { if (!Mathf.Approximately(wobble, value)) { wobble = value; SetVerticesDirty(); } } }
        public float WeightWobble { get => weightWobble; set { if (!Mathf.Approximately(weightWobble, value)) { weightWobble = value; SetVerticesDirty(); } } }
        public int Seed { get => seed; set { if (seed != value) { seed = value; SetVerticesDirty(); } } }

        public float SweepGap { get => sweepGap; set { value = Mathf.Clamp(value, 0f, 0.25f); if (!Mathf.Approximately(sweepGap, value)) { sweepGap = value; SetVerticesDirty(); } } }

        /// <summary>The ink in one step: wobble, weight and seed move together.</summary>
        public void SetInk(float outOfRound, float weight, int inkSeed)
        {
            Wobble = outOfRound;
            WeightWobble = weight;
            Seed = inkSeed;
        }

        /// <summary>A simple multiply-add int seed from a name, so each radial's ink is its own and steady.</summary>
        public static int SeedOf(string name)
        {
            // The seed 23 and multiplier 31 only have to be fixed: a name always maps to the same
            // ink. Overflow wraps in an unchecked context, and null or empty gives 23.
            var hash = 23;
            if (name != null)
                foreach (var c in name) hash = hash * 31 + c;
            return hash;
        }

        // Segments around the full circle.
        const int Segments = 72;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rect = GetPixelAdjustedRect();
            var radius = Mathf.Min(rect.width, rect.height) / 2f;
            if (radius <= 0f)
                return;

            var center = rect.center;
            // A stroke can be no thicker than the radius, so its inner edge never crosses the
            // centre.
            var thickness = Mathf.Clamp(ringThickness, 0f, radius);
            // A zero or negative feather would collapse the fade band to a hard, aliased edge, so
            // it is held at a small positive width.
            var edge = Mathf.Max(0.01f, feather);
            var ink = new InkWaves(seed, wobble, weightWobble);

            if (fillColor.a > 0f)
            {
                // The disc reaches the middle of the stroke, or the full rect when there is no stroke.
                var discRadius = thickness > 0f ? radius - thickness * 0.5f : radius;
                // The disc's alpha is multiplied by the graphic's own alpha, so fading the graphic
                // fades the disc with the stroke.
                AddDisc(vh, center, discRadius, edge, fillColor * new Color(1f, 1f, 1f, color.a), ink);
            }

            if (thickness > 0f && color.a > 0f)
            {
                var mid = radius - thickness * 0.5f;
                // Inked dashes are used only when there is some ink. Plain dashes fall through to
                // the evenly spaced arcs from VoteCombatDiscGeometry.
                if (dashes > 0 && ink.Active)
                {
                    foreach (var dash in ink.Dashes(fillAmount, dashes, dashFill))
                        AddArc(vh, center, mid, thickness, dash.x, dash.y, edge, color, ink, dash.z);
                }
                else
                {
                    var arcs = VoteCombatDiscGeometry.Arcs(fillAmount, dashes, dashFill);
                    // The gap applies only to a solid sweep. For example, a SweepGap of 0.05
                    // leaves 18° open, with 9° on each side of 12 o'clock.
                    var gap = dashes > 0 ? 0f : sweepGap * (Mathf.PI * 2f);
                    // The sweep is squeezed into the remaining circle, so FillAmount 1 ends
                    // exactly at the far edge of the gap.
                    var scale = 1f - gap / (Mathf.PI * 2f);
                    foreach (var arc in arcs)
                        AddArc(vh, center, mid, thickness, gap / 2f + arc.x * scale, gap / 2f + arc.y * scale, edge, color, ink, 0f);
                }
            }
        }

        // A fan from the centre out to the rim, followed by a thin band that fades to clear.
        private static void AddDisc(VertexHelper vh, Vector2 center, float radius, float feather, Color color, InkWaves ink)
        {
            var clear = color;
            clear.a = 0f;
            var start = vh.currentVertCount;
            vh.AddVert(center, color, Vector4.zero);
            // The loop runs to Segments inclusive, so the last pair repeats angle 2π and closes
            // the fan without wrapping indices.
            for (var i = 0; i <= Segments; i++)
            {
                var angle = i / (float)Segments * (Mathf.PI * 2f);
                var rim = radius * ink.Radius(angle);
                vh.AddVert(center + VoteCombatDiscGeometry.PointAt(angle, rim - feather * 0.5f), color, Vector4.zero);
                vh.AddVert(center + VoteCombatDiscGeometry.PointAt(angle, rim + feather * 0.5f), clear, Vector4.zero);
            }
            for (var i = 0; i < Segments; i++)
            {
                // Vertex start is the centre, then each step adds an inner (solid) and outer
                // (clear) vertex. Step i's pair is at start+1+2i.
                var inner = start + 1 + i * 2;
                var outer = inner + 1;
                var nextInner = inner + 2;
                var nextOuter = inner + 3;
                vh.AddTriangle(start, inner, nextInner);
                vh.AddTriangle(inner, outer, nextOuter);
                vh.AddTriangle(inner, nextOuter, nextInner);
            }
        }

        // Four rings of vertices per step: clear, solid, solid, clear. A taper thins both ends of the mark.
        private static void AddArc(VertexHelper vh, Vector2 center, float mid, float thickness, float from, float to, float feather, Color color, InkWaves ink, float taper)
        {
            var clear = color;
            clear.a = 0f;
            // Steps scale with the arc's share of 72 segments, for example a half turn gives 37,
            // with at least 2 for tiny arcs.
            var steps = Mathf.Max(2, Mathf.CeilToInt((to - from) / (Mathf.PI * 2f) * Segments) + 1);
            if (taper > 0f)
                steps = Mathf.Max(steps, 8);

            var half = feather * 0.5f;
            var colors = new[] { clear, color, color, clear };
            var radii = new float[4];
            var start = vh.currentVertCount;
            for (var i = 0; i <= steps; i++)
            {
                var t = (float)i / steps;
                var angle = Mathf.Lerp(from, to, t);
                var centre = mid * ink.Radius(angle);
                var width = thickness * ink.Weight(angle);
                if (taper > 0f)
                {
                    // The taper is the fraction of the mark at each end over which the width ramps
                    // up. At the tips it is 35% of full width.
                    var along = Mathf.Min(t, 1f - t) / taper;
                    width *= Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(along));
                }
                var inner = centre - width * 0.5f;
                var outer = centre + width * 0.5f;
                radii[0] = inner - half;
                radii[1] = inner + half;
                radii[2] = outer - half;
                radii[3] = outer + half;
                for (var k = 0; k < 4; k++)
                    vh.AddVert(center + VoteCombatDiscGeometry.PointAt(angle, Mathf.Max(0f, radii[k])), colors[k], Vector4.zero);
            }
            for (var i = 0; i < steps; i++)
            {
                // Each step has 4 vertices. The quads join ring k to k+1 between this step and the
                // next, giving 3 bands: fade-in, solid, fade-out.
                var row = start + i * 4;
                var next = row + 4;
                for (var k = 0; k < 3; k++)
                {
                    vh.AddTriangle(row + k, row + k + 1, next + k + 1);
                    vh.AddTriangle(row + k, next + k + 1, next + k);
                }
            }
        }

        // The ink's waves along the circle: the rim's radius and the stroke's thickness, each a sum
        // of three seeded sines normalised to about ±1 and scaled by its channel.
        private readonly struct InkWaves
        {
            private readonly float wobble, weight;
            private readonly int seed;
            // Independent sine phases per wave.
            private readonly float r0, r1, r2, w0, w1, w2;

            public InkWaves(int seed, float wobble, float weight)
            {
                this.seed = seed;
                this.wobble = Mathf.Max(0f, wobble);
                // The weight is capped below 1, so a thickness multiplier of 1 ± weight never
                // reaches zero or negative.
                this.weight = Mathf.Clamp(weight, 0f, 0.8f);
                // Seeding the RNG makes the phases depend only on the seed, so a redraw reproduces
                // the same ink.
                var rng = new System.Random(seed);
                r0 = (float)(rng.NextDouble() * (Mathf.PI * 2f)); r1 = (float)(rng.NextDouble() * (Mathf.PI * 2f)); r2 = (float)(rng.NextDouble() * (Mathf.PI * 2f));
                w0 = (float)(rng.NextDouble() * (Mathf.PI * 2f)); w1 = (float)(rng.NextDouble() * (Mathf.PI * 2f)); w2 = (float)(rng.NextDouble() * (Mathf.PI * 2f));
            }

            public bool Active => wobble > 0f || weight > 0f;

            /// <summary>Rim radius multiplier at angle a: summed sines normalised by 1+0.55+0.25 = 1.8.</summary>
            public float Radius(float a) => wobble <= 0f ? 1f
                : 1f + wobble * (Mathf.Sin(2f * a + r0) + 0.55f * Mathf.Sin(3f * a + r1) + 0.25f * Mathf.Sin(5f * a + r2)) / 1.8f;

            /// <summary>Thickness multiplier at angle a: summed sines normalised by 1+0.6+0.35 = 1.95.</summary>
            public float Weight(float a) => weight <= 0f ? 1f
                : 1f + weight * (Mathf.Sin(a + w0) + 0.6f * Mathf.Sin(2f * a + w1) + 0.35f * Mathf.Sin(3f * a + w2)) / 1.95f;

            /// <summary>The ring's dashes (radians from 12 o'clock, with the taper in z): <paramref name="count"/>
            /// evenly pitched marks of a seeded length around <paramref name="dashFill"/> of their slot. Each
            /// mark is jittered within its slot and clipped to <paramref name="fillAmount"/>.</summary>
            public IEnumerable<Vector3> Dashes(float fillAmount, int count, float dashFill)
            {
                var total = Mathf.Clamp01(fillAmount) * Mathf.PI * 2f;
                var arcs = new List<Vector3>();
                if (total <= 0f || count <= 0)
                    return arcs;

                // Deterministic from the ink's seed, on a stream of its own apart from the rim waves.
                var rng = new System.Random(seed ^ 0x5BD1E995);
                var pitch = Mathf.PI * 2f / count; // a phase slot per dash
                var start = (float)(rng.NextDouble() * pitch);
                for (var i = 0; i < count; i++)
                {
                    // The length is 72%–122% of the clamped dash fill. At 1.0 a mark may overrun
                    // its slot and overlap its neighbour.
                    var len = pitch * Mathf.Clamp(dashFill, 0.05f, 1f) * (0.72f + 0.5f * (float)rng.NextDouble());
                    var jitter = pitch * 0.14f * ((float)rng.NextDouble() - 0.5f);
                    var from = start + i * pitch + (pitch - len) / 2f + jitter;
                    // From ascends with i, apart from a jitter of ±7% of the pitch, so the first
                    // dash past the sweep ends the list.
                    if (from >= total)
                        break; // slots ascend: the rest are past the sweep
                    // The end is clipped to the sweep, so the last visible dash may be partial.
                    // The z of 0.22 is the taper fraction.
                    arcs.Add(new Vector3(from, Mathf.Min(from + len, total), 0.22f));
                }
                return arcs;
            }
        }
    }
}
