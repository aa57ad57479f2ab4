using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    // The battlefield's legibility wash, one mesh for the whole field: a vertical gradient
    // in the graphic's colour that is strongest at one edge (top or bottom) and fades out
    // towards the other, optionally held at full strength over a leading fraction.
    // The wash itself takes no raycasts.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoteCombatBoardScrim : MaskableGraphic
    {
        /// <summary>
        /// The gradient is cut into 10 bands, giving 11 rows of vertices.
        /// </summary>
        private const int Rows = 10;

        [SerializeField] private float edgeAlpha = 0.35f;
        [SerializeField] private float holdFraction;
        [SerializeField] private bool fromTop = true;

        public float EdgeAlpha
        {
            get { return edgeAlpha; }
            set
            {
                // Changes too small to notice skip the mesh rebuild.
                if (!Mathf.Approximately(edgeAlpha, value))
                {
                    edgeAlpha = value;
                    SetVerticesDirty();
                }
            }
        }

        public float HoldFraction
        {
            get { return holdFraction; }
            set
            {
                value = Mathf.Clamp01(value);
                if (!Mathf.Approximately(holdFraction, value))
                {
                    holdFraction = value;
                    SetVerticesDirty();
                }
            }
        }

        public bool FromTop
        {
            get { return fromTop; }
            set
            {
                if (fromTop != value)
                {
                    fromTop = value;
                    SetVerticesDirty();
                }
            }
        }

        /// <summary>Alpha multiplier at normalised distance t from the matching edge:
        /// A * smoothstep(1 - t).</summary>
        public static float AlphaAt(float edgeAlpha, float t)
        {
            return AlphaAt(edgeAlpha, t, 0f);
        }

        // With a hold the wash stays at full strength from the edge down to the hold, then
        // relaxes over the remaining span (t renormalised, curve unchanged). Hold 0 is the
        // plain curve.
        public static float AlphaAt(float edgeAlpha, float t, float hold)
        {
            // Example: with hold 0.4, t 0.7 gives span 0.5, so u is 0.5 and the result is half of
            // edgeAlpha. A hold of 1 keeps the whole field at full strength and avoids dividing by
            // zero.
            float span = hold >= 1f ? 0f : (Mathf.Clamp01(t) - hold) / (1f - hold);
            float u = 1f - Mathf.Clamp01(span);
            return edgeAlpha * u * u * (3f - 2f * u);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // A zero-size rect gets no mesh at all.
            if (rect.width <= 0 || rect.height <= 0)
                return;
            Color baseColor = color;
            for (int i = 0; i <= Rows; i++)
            {
                // Row 0 sits on the edge; rows 1 to 10 spread from the hold to the far edge, so
                // the hold itself stays one flat band.
                float t = i == 0 ? 0f : holdFraction + (1f - holdFraction) * ((i - 1) / (float)(Rows - 1));
                float y = fromTop ? rect.yMax - t * rect.height : rect.yMin + t * rect.height;
                Color c = baseColor;
                c.a = baseColor.a * AlphaAt(edgeAlpha, t, holdFraction);
                vh.AddVert(new Vector3(rect.xMin, y), c, Vector4.zero);
                vh.AddVert(new Vector3(rect.xMax, y), c, Vector4.zero);
            }
            for (int i = 0; i < Rows; i++)
            {
                int v = i * 2;
                // Each band is a quad of two triangles joining the pair of vertices on one row to
                // the pair on the next.
                vh.AddTriangle(v, v + 1, v + 3);
                vh.AddTriangle(v, v + 3, v + 2);
            }
        }
    }
}
