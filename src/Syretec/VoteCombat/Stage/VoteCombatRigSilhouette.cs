/*
 * Measures where a Spine graphic's painted figure sits by sampling the alpha of the image on its
 * frame-bone slot, and turns that into a body box and a head box in world space. TryFramed finds
 * the visible region attachment on the frame bone and maps its corners into the graphic's local
 * space. It then looks up boxes cached by texture, region name and mirror sign. On a miss, PageOf
 * reads the page's alpha once at reduced size, and Measure samples a fixed grid over the region,
 * keeps the rows dense enough to count as body mass and asks Bounds for the horizontal extent. The
 * caches and the corner buffers are static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Stage;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    public static class VoteCombatRigSilhouette
    {
        public const string FrameBone = "ImageFrame";
        /// <summary>
        /// Grid resolution per side: Measure samples 56 by 56 points over the region and buckets
        /// them into 56 height rows.
        /// </summary>
        private const int Samples = 56;
        /// <summary>
        /// Alpha, on a 0..1 scale, that a sample must exceed to count as part of the figure.
        /// </summary>
        private const float OpaqueAlpha = 0.35f;
        /// <summary>
        /// Divides the page's width and height for the alpha readback, so a 2048 by 1024 page is
        /// read as 512 by 256.
        /// </summary>
        private const int ReadDivisor = 4;

        /// <summary>
        /// A default Boxes has Valid false; Measure returns default for every failed case, and that
        /// invalid value is cached like a good one, so the same failure is not measured again.
        /// </summary>
        private readonly struct Boxes
        {
            public Boxes(Rect body, Rect face)
            {
                Body = body;
                Face = face;
                Valid = true;
            }

            public Rect Body { get; }
            public Rect Face { get; }
            public bool Valid { get; }
        }

        /// <summary>
        /// Share of the fullest row that a row must reach to count as body
        /// mass; thinner rows of loose dressing are left out of the bounds.
        /// </summary>
        private const float MassRowShare = 0.25f;

        /// <summary>
        /// The share of the body's height, from its top, that counts as its
        /// head.
        /// </summary>
        public const float FaceShare = 0.45f;

        /// <summary>
        /// Alpha maps by texture instance id; a failed readback is stored as null, so it is not
        /// retried.
        /// </summary>
        private static readonly Dictionary<int, AlphaMap> pages = new Dictionary<int, AlphaMap>();
        /// <summary>
        /// Measured boxes, local to the graphic, keyed by texture id, region name and mirror sign.
        /// </summary>
        private static readonly Dictionary<(int page, string crop, int flip), Boxes> frames =
            new Dictionary<(int, string, int), Boxes>();
        /// <summary>
        /// Scratch buffers reused by every TryFramed call: quad holds the four vertices as x,y
        /// pairs and corners their local-space positions, which Measure reads but does not keep.
        /// </summary>
        private static readonly float[] quad = new float[8];
        private static readonly Vector2[] corners = new Vector2[4];

        /// <summary>True when the skeleton carries the image-frame bone.</summary>
        public static bool IsFramed(SkeletonGraphic graphic)
        {
            return graphic != null && graphic.Skeleton != null
                && graphic.Skeleton.FindBone(FrameBone) != null;
        }

        /// <summary>
        /// The painted figure's body and head boxes, from its image-slot frame,
        /// as the bottom-left and top-right world corners. Returns false when
        /// there is no such frame or nothing usable could be measured. Results
        /// are cached per page, region and flip.
        /// </summary>
        public static bool TryFramed(
            SkeletonGraphic graphic,
            out Vector3 bodyLow, out Vector3 bodyHigh,
            out Vector3 faceLow, out Vector3 faceHigh)
        {
            bodyLow = bodyHigh = faceLow = faceHigh = default;
            if (!IsFramed(graphic))
            {
                return false;
            }
            var skeleton = graphic.Skeleton;

            Slot slot = null;
            // Each candidate that passes overwrites the previous one, so the match latest in draw
            // order is used; slots at or under 0.01 alpha, or holding another attachment kind, are
            // skipped.
            foreach (var candidate in skeleton.DrawOrder)
            {
                if (candidate == null || candidate.Bone == null
                    || candidate.Bone.Data.Name != FrameBone
                    || candidate.A <= 0.01f
                    || !(candidate.Attachment is RegionAttachment))
                {
                    continue;
                }
                slot = candidate;
            }
            if (slot == null)
            {
                return false;
            }
            var attachment = (RegionAttachment)slot.Attachment;

            // The frame's page texture; without it there is nothing to sample.
            var region = attachment.Region as AtlasRegion;
            // The atlas page keeps its material as rendererObject; the texture sampled is that
            // material's main texture.
            var material = region?.page?.rendererObject as Material;
            var texture = material != null ? material.mainTexture as Texture2D : null;
            if (texture == null)
            {
                return false;
            }

            // Corners in the graphic's local space; the flip sign joins the
            // cache key.
            attachment.ComputeWorldVertices(slot, quad, 0, 2);
            // Applies the graphic's mesh scale and offset so the corners are in the same space as
            // graphic.transform, which later carries the boxes to world space.
            float meshScale = graphic.MeshScale;
            Vector2 offset = graphic.MeshOffset;
            var local = corners;
            for (var i = 0; i < 4; i++)
            {
                local[i] = new Vector2(quad[2 * i] * meshScale + offset.x,
                    quad[2 * i + 1] * meshScale + offset.y);
            }
            // Sums the x run from corner 0 to corner 3 and from corner 1 to corner 2; a negative
            // sum marks a mirrored frame.
            int flip = local[3].x - local[0].x + (local[2].x - local[1].x) >= 0f ? 1 : -1;

            // A missing region name keys as empty, so unnamed regions on one page with the same
            // flip share an entry.
            var key = (texture.GetInstanceID(), crop: region.name ?? string.Empty, flip);
            if (!frames.TryGetValue(key, out var boxes))
            {
                var page = PageOf(texture);
                if (page == null)
                {
                    return false;
                }
                boxes = Measure(page, attachment.UVs, local);
                frames[key] = boxes;
                // Once more than 512 entries are held, the whole cache is emptied, including the
                // entry just added; the boxes measured here are still used for this call.
                if (frames.Count > 512)
                {
                    frames.Clear();
                }
            }
            if (!boxes.Valid)
            {
                return false;
            }

            // Only the min and max corners of each local box are carried through the graphic's
            // transform.
            var space = graphic.transform;
            bodyLow = space.TransformPoint(new Vector3(boxes.Body.xMin, boxes.Body.yMin, 0f));
            bodyHigh = space.TransformPoint(new Vector3(boxes.Body.xMax, boxes.Body.yMax, 0f));
            faceLow = space.TransformPoint(new Vector3(boxes.Face.xMin, boxes.Face.yMin, 0f));
            faceHigh = space.TransformPoint(new Vector3(boxes.Face.xMax, boxes.Face.yMax, 0f));
            return true;
        }

        /// <summary>
        /// Body and head boxes of the figure's opaque pixels, local to the
        /// graphic, from the local-space corners and the region's UVs.
        /// Invalid when too few pixels are opaque or no row carries mass.
        /// </summary>
        private static Boxes Measure(AlphaMap map, float[] uvs, Vector2[] local)
        {
            // The region is treated as a parallelogram with its origin at corner 0 and edges
            // toward corners 3 and 1. These are matched on the texture side by UV pairs 3 and 1,
            // measured from UV pair 0, so a sample at (v, u) lands on the same spot in both.
            var origin = local[0];
            var horizontal = local[3] - local[0];
            var vertical = local[1] - local[0];
            var crop = new Vector2(uvs[0], uvs[1]);
            var span = new Vector2(uvs[6], uvs[7]) - crop;
            var axis = new Vector2(uvs[2], uvs[3]) - crop;
            float yMin = Mathf.Min(Mathf.Min(local[0].y, local[1].y),
                Mathf.Min(local[2].y, local[3].y));
            float yMax = Mathf.Max(Mathf.Max(local[0].y, local[1].y),
                Mathf.Max(local[2].y, local[3].y));
            // A frame with no height cannot be split into rows, so it is reported as invalid.
            if (yMax - yMin < 0.0001f)
            {
                return default;
            }

            var rows = new int[Samples];
            var opaque = new List<Vector2>(Samples * Samples / 4);
            // Samples sit at cell centres, (r + 0.5) / 56, so the region's edges are never sampled
            // exactly.
            for (var r = 0; r < Samples; r++)
            {
                var v = (r + 0.5f) / Samples;
                for (var c = 0; c < Samples; c++)
                {
                    var u = (c + 0.5f) / Samples;
                    var uv = crop + span * v + axis * u;
                    if (map.At(uv.x, uv.y) <= OpaqueAlpha)
                    {
                        continue;
                    }
                    var point = origin + horizontal * v + vertical * u;
                    opaque.Add(point);
                    // Each opaque point is tallied in the height row under its local y, not under
                    // r, so rows stay in local space even when the region is rotated or mirrored.
                    rows[Row(point.y, yMin, yMax)]++;
                }
            }
            // Fewer than 8 opaque samples out of 3136 are too few to measure.
            if (opaque.Count < 8)
            {
                return default;
            }
            var massiest = 0;
            foreach (var count in rows)
            {
                massiest = Mathf.Max(massiest, count);
            }
            // A row counts as mass when it holds a quarter of the fullest row and never fewer than
            // 2 samples: a fullest row of 30 gives ceil(7.5) = 8.
            var need = Mathf.Max(2, Mathf.CeilToInt(massiest * MassRowShare));
            var first = -1;
            var last = -1;
            // Only the first and last qualifying rows set the span; thinner rows between them stay
            // inside it, though Bounds ignores their points.
            for (var r = 0; r < Samples; r++)
            {
                if (rows[r] < need)
                {
                    continue;
                }
                if (first < 0)
                {
                    first = r;
                }
                last = r;
            }
            if (first < 0)
            {
                return default;
            }
            // Example: yMin 0, yMax 112, first 10 and last 49 give a body from 20 to 100, and with
            // FaceShare 0.45 a face from 64 to 100.
            var body = yMin + (yMax - yMin) * first / Samples;
            var bodyTop = yMin + (yMax - yMin) * (last + 1) / Samples;
            var faceBottom = bodyTop - FaceShare * (bodyTop - body);
            var bodyBox = Bounds(opaque, rows, need, yMin, yMax, body, bodyTop);
            var faceBox = Bounds(opaque, rows, need, yMin, yMax, faceBottom, bodyTop);
            // Bounds returns a zero-width Rect when it finds no horizontal spread, so a failure in
            // either band makes the whole result invalid.
            return bodyBox.width > 0f && faceBox.width > 0f
                ? new Boxes(bodyBox, faceBox)
                : default;
        }

        private static int Row(float y, float yMin, float yMax)
        {
            // Maps a local y to a row index, clamped so that yMax itself falls in the top row:
            // with yMin 0 and yMax 112, y 50 gives row 25.
            return Mathf.Clamp((int)((y - yMin) / (yMax - yMin) * Samples), 0, Samples - 1);
        }

        /// <summary>
        /// Horizontal extent of the massive rows' pixels between low and high:
        /// the fullest column bin and its neighbours down to 30% of its count,
        /// so stray pixels off to the side are left out.
        /// </summary>
        private static Rect Bounds(List<Vector2> points, int[] rows, int need,
            float yMin, float yMax, float low, float high)
        {
            const int bins = 40;
            var left = float.MaxValue;
            var right = float.MinValue;
            var xs = new List<float>();
            foreach (var point in points)
            {
                // Only points inside the band and in a row that met the mass threshold count.
                if (point.y < low || point.y > high || rows[Row(point.y, yMin, yMax)] < need)
                {
                    continue;
                }
                xs.Add(point.x);
                left = Mathf.Min(left, point.x);
                right = Mathf.Max(right, point.x);
            }
            if (xs.Count == 0 || right - left < 0.00001f)
            {
                return default;
            }
            var count = new int[bins];
            foreach (var x in xs)
            {
                // Example: left 0, right 8 and 40 bins give a step of 0.2; x 3.1 falls in bin 15,
                // and x 8 is clamped into bin 39.
                count[Mathf.Clamp((int)((x - left) / (right - left) * bins), 0, bins - 1)]++;
            }
            var modal = 0;
            for (var i = 1; i < bins; i++)
            {
                // The strict comparison keeps the leftmost bin when two tie for fullest.
                if (count[i] > count[modal])
                {
                    modal = i;
                }
            }
            // Neighbours must hold at least 30% of the fullest bin, and at least 1: a fullest bin
            // of 20 needs 6.
            var tall = Mathf.Max(1, Mathf.CeilToInt(count[modal] * 0.30f));
            var a = modal;
            var b = modal;
            // The run grows only through adjacent bins, so a dense clump beyond a thinner gap is
            // left out.
            while (a > 0 && count[a - 1] >= tall)
            {
                a--;
            }
            while (b < bins - 1 && count[b + 1] >= tall)
            {
                b++;
            }
            var step = (right - left) / bins;
            // The box spans from the left edge of bin a to the right edge of bin b, and vertically
            // from low to high, wherever the points actually fell.
            return Rect.MinMaxRect(left + a * step, low, left + (b + 1) * step, high);
        }

        private static AlphaMap PageOf(Texture2D texture)
        {
            var id = texture.GetInstanceID();
            if (pages.TryGetValue(id, out var cached))
            {
                return cached;
            }
            // Quarter resolution keeps the one readback a fraction of the
            // page's size.
            var width = Mathf.Max(1, texture.width / ReadDivisor);
            var height = Mathf.Max(1, texture.height / ReadDivisor);
            // Reads the whole page, a full 0..1 rect, into a width by height alpha array.
            var alpha = TextureAlphaReadback.Read(texture, new Rect(0f, 0f, 1f, 1f), width, height);
            var page = alpha == null ? null : new AlphaMap { Width = width, Height = height, Alpha = alpha };
            pages[id] = page;
            return page;
        }

        private sealed class AlphaMap
        {
            public int Width;
            public int Height;
            public byte[] Alpha;

            public float At(float u, float v)
            {
                // Nearest-sample lookup: u and v are scaled to the reduced map and clamped, so UVs
                // at or past 1 read the last column or row; the byte is returned on a 0..1 scale.
                var x = Mathf.Clamp((int)(u * Width), 0, Width - 1);
                var y = Mathf.Clamp((int)(v * Height), 0, Height - 1);
                return Alpha[y * Width + x] / 255f;
            }
        }
    }
}
