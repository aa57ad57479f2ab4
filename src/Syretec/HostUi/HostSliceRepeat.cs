/*
 * Rebuilds a sliced Image's mesh as a grid of quads whose middle band is repeated rather than
 * stretched. ModifyMesh checks the sprite, converts its borders to rect units and asks Lay for the
 * column spans and the row spans. Lay puts a cap at each end and fills the middle through
 * Lengthen, which keeps the parts outside the repeat window at natural size and hands the window
 * to Segments for one whole tile plus mirrored pairs. Every span carries its own UV range, and
 * Quad emits one quad per column and row pair. The static lists are shared by every call and
 * cleared before each fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// Draws a sliced Image with its middle repeated instead of stretched. The middle is laid once at its natural size. The remaining length is then
    /// filled by mirrored pieces of the sprite's repeat window, which is read from the kit ('repeat' in slices.json) or taken from
    /// <see cref="DefaultWindow"/>. Columns are always lengthened this way. Rows are lengthened only with <see cref="vertical"/>.
    /// Use <see cref="Configure"/> to set the kit, the sprites and the vertical flag.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class HostSliceRepeat : BaseMeshEffect
    {
        /// <summary>
        /// Fits requires the space between the caps to hold at least this share of the middle
        /// slice: a 60 px middle needs 45 px.
        /// </summary>
        public const float MinTileShare = 0.75f;

        public const float EdgeInset = 8f;

        [Tooltip("Lengthen the middle rows too (a piece drawn taller than her art): repeated, mirrored, never stretched.")]
        [SerializeField] private bool vertical;

        [Tooltip("The kit: where each sprite repeats (slices.json 'repeat'); a sprite it does not list repeats its whole middle.")]
        [SerializeField] private HostUiKit kit;

        [Tooltip("The sliced sprites drawn lengthened (empty: whatever sliced sprite this Image wears). Others are sliced as usual (the short focus plate).")]
        [SerializeField] private Sprite[] sprites = Array.Empty<Sprite>();

        /// <summary>
        /// Scratch receives Lengthen's output for Lay while Passes holds Segments' output inside
        /// Lengthen, so the two must stay separate lists. Columns and Rows keep both axes' spans
        /// until the quads are emitted.
        /// </summary>
        private static readonly List<Segment> Scratch = new List<Segment>();
        private static readonly List<Segment> Passes = new List<Segment>();
        private static readonly List<Vector4> Columns = new List<Vector4>();
        private static readonly List<Vector4> Rows = new List<Vector4>();

        public bool Vertical => vertical;

        /// <summary>
        /// Marking the vertices dirty makes the next rebuild run ModifyMesh with the new settings.
        /// A null array becomes empty, which lengthens any sliced sprite.
        /// </summary>
        public void Configure(HostUiKit repeatKit, Sprite[] lengthened, bool alsoRows)
        {
            kit = repeatKit;
            sprites = lengthened ?? Array.Empty<Sprite>();
            vertical = alsoRows;
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Fills <paramref name="middle"/> with one whole tile followed by mirrored pairs of equal pieces, each piece taken from the tile's far end.
        /// </summary>
        public static void Segments(float middle, float tile, List<Segment> into)
        {
            into.Clear();
            if (middle <= 0f)
            {
                return;
            }

            // A middle no longer than one tile (within 0.01), or a tile of zero, is drawn as one
            // stretched segment across the whole source range.
            if (tile <= 0f || middle <= tile + 0.01f)
            {
                into.Add(new Segment { From = 0f, To = 1f, Width = middle });
                return;
            }

            // The pair count is the fewest that keeps each piece no longer than a tile, and the
            // small subtraction stops an exact multiple from adding a pair. For middle 50 and tile
            // 20 this gives pairs 1, piece 15 and turn 0.25, so the segments are 0→1 over 20,
            // 1→0.25 over 15 and 0.25→1 over 15.
            var pairs = Mathf.CeilToInt((middle - tile) / (2f * tile) - 0.0001f);
            var piece = (middle - tile) / (2f * pairs);
            var turn = 1f - piece / tile;
            into.Add(new Segment { From = 0f, To = 1f, Width = tile });
            for (var i = 0; i < pairs; i++)
            {
                // Running back from the far end and then forward again makes each seam meet the
                // same texel, so the joins show no jump.
                into.Add(new Segment { From = 1f, To = turn, Width = piece });
                into.Add(new Segment { From = turn, To = 1f, Width = piece });
            }
        }

        /// <summary>
        /// Lengthens a middle of <paramref name="natural"/> size to <paramref name="middle"/>. Only the window between
        /// <paramref name="windowFrom"/> and <paramref name="windowTo"/> (shares of the middle) repeats; the parts outside it keep their size.
        /// </summary>
        public static void Lengthen(float middle, float natural, float windowFrom, float windowTo, List<Segment> into)
        {
            into.Clear();
            if (middle <= 0f)
            {
                return;
            }

            // The window in length units: natural 40 with shares 0.25 to 0.75 gives 20.
            var window = (windowTo - windowFrom) * natural;
            if (natural <= 0f || middle <= natural + 0.01f || window <= 0.01f)
            {
                into.Add(new Segment { From = 0f, To = 1f, Width = middle });
                return;
            }

            // Only the window absorbs the extra length. For middle 60 this calls Segments(40, 20),
            // and the head and tail keep 10 each, for 60 in total. Each pass ends at share 1 of
            // the window, so the tail starts on the texel where the last pass stopped.
            Segments(window + (middle - natural), window, Passes);
            if (windowFrom > 0f)
            {
                into.Add(new Segment { From = 0f, To = windowFrom, Width = windowFrom * natural });
            }

            foreach (var pass in Passes)
            {
                // Pass shares are relative to the window and are mapped back into shares of the
                // whole middle.
                into.Add(new Segment
                {
                    From = Mathf.Lerp(windowFrom, windowTo, pass.From),
                    To = Mathf.Lerp(windowFrom, windowTo, pass.To),
                    Width = pass.Width
                });
            }

            if (windowTo < 1f)
            {
                into.Add(new Segment { From = windowTo, To = 1f, Width = (1f - windowTo) * natural });
            }
        }

        /// <summary>
        /// Whether a width leaves room, after the sprite's side borders, for at least <see cref="MinTileShare"/> of its middle slice.
        /// </summary>
        public static bool Fits(Sprite sprite, float unitsPerPixel, float width)
        {
            // A 100 px sprite with 20 px side borders at 1 unit per pixel has caps of 40 and a
            // middle of 60, so a width of 85 fits (45 ≥ 45) and 84 does not.
            if (sprite == null)
            {
                return false;
            }

            var border = sprite.border;
            var caps = (border.x + border.z) * unitsPerPixel;
            var middle = (sprite.rect.width - border.x - border.z) * unitsPerPixel;
            return middle > 0f && width - caps >= MinTileShare * middle;
        }

        public bool Lengthens(Sprite sprite)
        {
            if (sprite == null)
            {
                return false;
            }

            // An empty list lengthens every sprite; otherwise only the listed sprites are
            // lengthened, compared by reference.
            if (sprites.Length == 0)
            {
                return true;
            }

            foreach (var candidate in sprites)
            {
                if (candidate == sprite)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The repeat window as shares of the middle slice: (xFrom, xTo, yFrom, yTo).
        /// </summary>
        public Vector4 WindowShares(Sprite sprite)
        {
            var border = sprite.border;
            var midW = sprite.rect.width - border.x - border.z;
            var midH = sprite.rect.height - border.y - border.w;
            if (midW <= 0f || midH <= 0f)
            {
                // A sprite with no middle on either axis gets the whole middle as its window.
                return new Vector4(0f, 1f, 0f, 1f);
            }

            Vector4 texels;
            if (kit == null || !kit.TryGetRepeatWindow(sprite, out texels))
            {
                return DefaultWindow(midW, midH);
            }

            // Kit texels are counted from the sprite's bottom left, so the border is subtracted
            // before dividing. A width of 100 with 20 and 20 borders and x texels from 35 to 65
            // gives 0.25 to 0.75. Results are clamped and reordered into (xFrom, xTo, yFrom, yTo).
            return new Vector4(
                Mathf.Clamp01((texels.x - border.x) / midW),
                Mathf.Clamp01((texels.z - border.x) / midW),
                Mathf.Clamp01((texels.y - border.y) / midH),
                Mathf.Clamp01((texels.w - border.y) / midH));
        }

        /// <summary>
        /// Trims 8 px off each end, or a quarter of the middle if that is less. A 60 px middle
        /// gives about 0.133 to 0.867, and a 20 px middle gives 0.25 to 0.75. Max(1) keeps the
        /// division finite for tiny middles.
        /// </summary>
        public static Vector4 DefaultWindow(float midW, float midH)
        {
            var x = Mathf.Min(8f, midW * 0.25f) / Mathf.Max(1f, midW);
            var y = Mathf.Min(8f, midH * 0.25f) / Mathf.Max(1f, midH);
            return new Vector4(x, 1f - x, y, 1f - y);
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // An Image that doesn't qualify keeps its own mesh untouched.
            if (!IsActive() || vh.currentVertCount == 0)
            {
                return;
            }

            var image = graphic as Image;
            var sprite = image != null ? image.overrideSprite : null;
            if (sprite == null || image.type != Image.Type.Sliced || sprite.border.sqrMagnitude <= 0f || !Lengthens(sprite))
            {
                return;
            }

            // The colour is read from the Image's first vertex, so the rebuilt quads keep its
            // tint.
            var vertex = default(UIVertex);
            vh.PopulateUIVertex(ref vertex, 0);
            var color = vertex.color;
            var rect = image.GetPixelAdjustedRect();
            var pixelsPerUnit = image.pixelsPerUnit * image.pixelsPerUnitMultiplier;
            if (pixelsPerUnit <= 0f || rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            var outer = DataUtility.GetOuterUV(sprite);
            var inner = DataUtility.GetInnerUV(sprite);
            // Sprite pixels become rect units through the multiplied pixels per unit, the same
            // scale the Image itself uses.
            var border = sprite.border / pixelsPerUnit;
            var middleWidth = (sprite.rect.width - sprite.border.x - sprite.border.z) / pixelsPerUnit;
            var middleHeight = (sprite.rect.height - sprite.border.y - sprite.border.w) / pixelsPerUnit;

            // Borders wider than the rect shrink to fit it, and the middle shrinks with them.
            if (border.x + border.z > rect.width)
            {
                // A rect 30 wide with 20 and 20 borders scales by 0.75, to 15 and 15.
                var shrink = rect.width / (border.x + border.z);
                border.x *= shrink;
                border.z *= shrink;
                middleWidth *= shrink;
            }

            if (border.y + border.w > rect.height)
            {
                var shrink = rect.height / (border.y + border.w);
                border.y *= shrink;
                border.w *= shrink;
                middleHeight *= shrink;
            }

            var window = WindowShares(sprite);
            // Columns always repeat. Rows repeat only when vertical is set; otherwise their middle
            // stretches.
            Lay(Columns, rect.xMin, rect.xMax, border.x, border.z, middleWidth, window.x, window.y, outer.x, inner.x, inner.z, outer.z, true);
            Lay(Rows, rect.yMin, rect.yMax, border.y, border.w, middleHeight, window.z, window.w, outer.y, inner.y, inner.w, outer.w, vertical);

            // Clearing here discards the Image's own quads, so only the grid is drawn.
            vh.Clear();
            for (var column = 0; column < Columns.Count; column++)
            {
                for (var row = 0; row < Rows.Count; row++)
                {
                    // Centre quads lie between the first and last column and row. When fillCenter
                    // is off, only the frame is drawn.
                    var centre = column > 0 && column < Columns.Count - 1 && row > 0 && row < Rows.Count - 1;
                    if (!centre || image.fillCenter)
                    {
                        Quad(vh, color, Columns[column], Rows[row]);
                    }
                }
            }
        }

        // Each entry: (position from, position to, uv from, uv to).
        private static void Lay(
            List<Vector4> into,
            float min,
            float max,
            float startCap,
            float endCap,
            float natural,
            float windowFrom,
            float windowTo,
            float outerMin,
            float innerMin,
            float innerMax,
            float outerMax,
            bool repeat)
        {
            // The start cap maps outer to inner UVs and the end cap maps inner to outer, as in a
            // normal slice.
            into.Clear();
            into.Add(new Vector4(min, min + startCap, outerMin, innerMin));
            var at = min + startCap;
            var middle = max - min - startCap - endCap;
            if (repeat)
            {
                // Each segment's shares are lerped into the inner UV range, so a From above To
                // samples the texture backwards.
                Lengthen(middle, natural, windowFrom, windowTo, Scratch);
                foreach (var segment in Scratch)
                {
                    into.Add(new Vector4(
                        at,
                        at + segment.Width,
                        Mathf.Lerp(innerMin, innerMax, segment.From),
                        Mathf.Lerp(innerMin, innerMax, segment.To)));
                    at += segment.Width;
                }
            }
            else if (middle > 0f)
            {
                // Without repeat, the middle stretches once across the whole inner UV range.
                into.Add(new Vector4(at, at + middle, innerMin, innerMax));
            }

            // The end cap is anchored to max rather than to the running position, so it always
            // ends flush with the rect.
            into.Add(new Vector4(max - endCap, max, innerMax, outerMax));
        }

        private static void Quad(VertexHelper vh, Color32 color, Vector4 column, Vector4 row)
        {
            // Zero-sized spans, from caps shrunk to nothing or an empty middle, add no quad.
            if (column.y - column.x <= 0f || row.y - row.x <= 0f)
            {
                return;
            }

            // Vertices go bottom left, top left, top right, bottom right, and the two triangles
            // share the diagonal from the first vertex to the third.
            var start = vh.currentVertCount;
            vh.AddVert(new Vector3(column.x, row.x), color, new Vector2(column.z, row.z));
            vh.AddVert(new Vector3(column.x, row.y), color, new Vector2(column.z, row.w));
            vh.AddVert(new Vector3(column.y, row.y), color, new Vector2(column.w, row.w));
            vh.AddVert(new Vector3(column.y, row.x), color, new Vector2(column.w, row.z));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        /// <summary>
        /// From and To are shares of the source range to sample, possibly running backwards. Width
        /// is the length covered in rect units.
        /// </summary>
        public struct Segment
        {
            public float From;
            public float To;
            public float Width;
        }

        [Serializable]
        public struct Window
        {
            public Sprite sprite;

            [Tooltip("xMin, yMin, xMax, yMax in the sprite's px from its bottom left, inside its middle slice.")]
            public Vector4 texels;
        }
    }
}
