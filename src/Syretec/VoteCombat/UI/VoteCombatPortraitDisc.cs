using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     One combat portrait drawn as a disc: the sprite's face window mapped onto a circle,
    ///     with a feathered transparent edge.
    ///     One center vertex plus an inner and an outer vertex per segment.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoteCombatPortraitDisc : MaskableGraphic
    {
        // Slices around the disc.
        private const int Segments = 56;

        /// <summary>Zoom into the face window when no window is set.</summary>
        [SerializeField] private float zoom = 1.12f;

        /// <summary>Vertical bias of the cover window when no window is set.</summary>
        [SerializeField] private float topBias = 0.35f;

        /// <summary>
        ///     The disc's anti-aliasing seam width.
        /// </summary>
        [SerializeField] private float feather = 1.25f;

        [SerializeField] private Sprite sprite;

        // The face's window, null = the cover window computed from the sprite.
        private Rect? window;

        public Sprite Sprite
        {
            get => sprite;
            set
            {
                // Unity objects compare by engine identity here, so a destroyed sprite equals
                // null.
                if (sprite == value)
                    return;
                sprite = value;
                // A new sprite can change the texture as well as the UVs, so material and layout
                // are dirtied too, not only vertices.
                SetAllDirty();
            }
        }

        /// <summary>
        ///     The face's window in the sprite's unit UV space; null = the cover window.
        /// </summary>
        public Rect? Window
        {
            get => window;
            set
            {
                if (window == value)
                    return;
                window = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// With no sprite the mesh is empty anyway; the white texture only keeps the renderer from
        /// getting a null texture.
        /// </summary>
        public override Texture mainTexture => sprite != null ? sprite.texture : s_WhiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (sprite == null)
                return;

            var rect = GetPixelAdjustedRect();
            var radius = Mathf.Min(rect.width, rect.height) / 2f;
            if (radius <= 0f)
                return;

            // Map the face window into the sprite's UV rect.
            var uvBounds = UvBounds(sprite);
            var window = Window ?? VoteCombatDiscGeometry.CoverWindow(sprite.rect.width, sprite.rect.height, zoom,
                topBias);
            // Window is in the sprite's unit space; scaling it by the sprite's UV bounds keeps
            // atlas-packed sprites mapped to their own region.
            var uvRect = new Rect(uvBounds.x + window.x * uvBounds.width, uvBounds.y + window.y * uvBounds.height,
                window.width * uvBounds.width, window.height * uvBounds.height);

            // Inner ring opaque, outer ring transparent: the seam between them is the feather.
            var faceColor = color;
            var clear = faceColor;
            clear.a = 0f;
            // Clamped so a zero or negative feather still leaves a seam of nonzero width.
            var seam = Mathf.Max(0.01f, feather);
            var center = rect.center;
            var centerIndex = vh.currentVertCount;
            vh.AddVert(center, faceColor, uvRect.center);
            // Loops to Segments inclusive, so the last pair repeats the first angle and closes the
            // seam without wrap-around indexing.
            for (var i = 0; i <= Segments; i++)
            {
                var direction = VoteCombatDiscGeometry.PointAt(i / (float)Segments * Mathf.PI * 2f, 1f);
                var inner = radius - seam * 0.5f;
                var outer = radius + seam * 0.5f;
                // UVs are scaled by the vertex's share of the radius, so the outer feather ring
                // samples slightly outside the window.
                vh.AddVert(center + direction * inner, faceColor, Uv(uvRect, direction * (inner / radius)));
                vh.AddVert(center + direction * outer, clear, Uv(uvRect, direction * (outer / radius)));
            }

            for (var i = 0; i < Segments; i++)
            {
                // Vertices go center, then an inner/outer pair per step, so inner is odd and
                // inner+1 is its outer partner. One fan triangle is built, then two triangles form
                // the feather quad.
                var inner = centerIndex + 1 + i * 2;
                vh.AddTriangle(centerIndex, inner, inner + 2);
                vh.AddTriangle(inner, inner + 1, inner + 3);
                vh.AddTriangle(inner, inner + 3, inner + 2);
            }
        }

        // Unit position into a sprite's UV rectangle.
        private static Vector2 Uv(Rect uvRect, Vector2 unit)
        {
            return new Vector2(uvRect.center.x + unit.x * uvRect.width * 0.5f,
                               uvRect.center.y + unit.y * uvRect.height * 0.5f);
        }

        // Bounds of the sprite's UVs; atlas-packed sprites cover only part of the texture.
        private static Rect UvBounds(Sprite s)
        {
            // Reading Sprite.uv allocates a new array each call; this runs on every mesh rebuild.
            var uvs = s.uv;
            if (uvs == null || uvs.Length == 0)
                return new Rect(0f, 0f, 1f, 1f);
            var min = uvs[0];
            var max = uvs[0];
            foreach (var uv in uvs)
            {
                min = Vector2.Min(min, uv);
                max = Vector2.Max(max, uv);
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
