using System;
using System.Collections.Generic;
using Spine;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// GoldTwinkle's service for skeleton rigs: the character's gilded attachments, which of them are drawn,
    /// and a spot at random on one's surface. Rescan caches; TryPick and TryLocate are per-frame.
    /// </summary>
    public sealed class SpineGoldPieces
    {
        /// <summary>A spot on a region stays this far clear of the quad's edges.</summary>
        public const float RegionInset = 0.15f;

        /// <summary>A spot on a drawn attachment: which slot shows it, and where in it - region by U,V,
        /// mesh by barycentrics (U,V) on one of its triangles.</summary>
        public readonly struct Spot
        {
            public Spot(int slotIndex, Attachment attachment, int triangle, float u, float v)
            {
                SlotIndex = slotIndex;
                Attachment = attachment;
                Triangle = triangle;
                U = u;
                V = v;
            }

            public int SlotIndex { get; }
            public Attachment Attachment { get; }
            public int Triangle { get; }
            public float U { get; }
            public float V { get; }
        }

        sealed class Piece
        {
            public Skin skin;
            public readonly List<int> slots = new List<int>();
            public readonly List<Attachment> attachments = new List<Attachment>();
        }

        readonly List<Piece> pieces = new List<Piece>();
        readonly List<Skin> scanned = new List<Skin>();
        readonly float[] point = new float[2];
        float[] vertices = new float[64];

        /// <summary>How many gilded skins of the given set the skeleton's current skin shows.</summary>
        public int Count { get; private set; }

        /// <summary>Re-reads the skeleton's skin: indices 0.. are the gilded skins, in the order given, of which
        /// the current skin shows at least one region or mesh attachment. True when the set of pieces changed.</summary>
        public bool Rescan(Skeleton skeleton, IReadOnlyList<string> goldSkins)
        {
            scanned.Clear();
            // The previous pieces' skins are saved before the cache is overwritten, so the change
            // test below can compare.
            for (int j = 0; j < Count; j++) scanned.Add(pieces[j].skin);
            Count = 0;

            var skin = skeleton?.Skin;
            if (skin != null && goldSkins != null)
                for (int j = 0; j < goldSkins.Count; j++)
                {
                    var piece = skeleton.Data.FindSkin(goldSkins[j]);
                    if (piece == null) continue;
                    // Piece objects and their lists are reused across rescans; entries past Count
                    // are stale and never read.
                    if (pieces.Count == Count) pieces.Add(new Piece());
                    var cached = pieces[Count];
                    cached.skin = piece;
                    cached.slots.Clear();
                    cached.attachments.Clear();
                    foreach (var entry in piece.Attachments)
                    {
                        var attachment = entry.Attachment;
                        // Only region and mesh attachments are kept, since those are the only
                        // kinds a spot can be placed on.
                        if (!(attachment is RegionAttachment or MeshAttachment)) continue;
                        // A piece's attachment only counts while the current skin shows it.
                        if (skin.GetAttachment(entry.SlotIndex, entry.Name) != attachment) continue;
                        cached.slots.Add(entry.SlotIndex);
                        cached.attachments.Add(attachment);
                    }
                    // A gilded skin with nothing showing on the current skin leaves its slot to be
                    // overwritten by the next one, so indices stay dense.
                    if (cached.slots.Count > 0) Count++;
                }

            // Changes are compared by count, then by skin in order, so a reordering also counts as
            // a change.
            if (scanned.Count != Count) return true;
            for (int j = 0; j < Count; j++) if (scanned[j] != pieces[j].skin) return true;
            return false;
        }

        /// <summary>True when any of the piece's attachments is still drawn.</summary>
        public bool IsDrawn(Skeleton skeleton, int piece) => DrawnCount(skeleton, piece) > 0;

        /// <summary>How many of the piece's attachments are still drawn.</summary>
        public int DrawnCount(Skeleton skeleton, int piece)
        {
            if (skeleton == null || piece < 0 || piece >= Count) return 0;
            var cached = pieces[piece];
            int drawn = 0;
            for (int j = 0; j < cached.slots.Count; j++)
                if (IsDrawn(skeleton, cached.slots[j], cached.attachments[j])) drawn++;
            return drawn;
        }

        /// <summary>A spot at random on one of the piece's drawn attachments - area-weighted across a mesh's
        /// triangles. False when nothing of the piece is drawn.</summary>
        public bool TryPick(Skeleton skeleton, int piece, System.Random random, out Spot spot)
        {
            spot = default;
            if (random == null) return false;
            int drawn = DrawnCount(skeleton, piece);
            if (drawn == 0) return false;

            var cached = pieces[piece];
            // Picks the n-th drawn attachment with equal odds per attachment; the loop below
            // counts down past undrawn ones.
            int pick = random.Next(drawn);
            for (int j = 0; j < cached.slots.Count; j++)
                if (IsDrawn(skeleton, cached.slots[j], cached.attachments[j]) && pick-- <= 0)
                    return TryPickOn(skeleton.Slots.Items[cached.slots[j]], cached.attachments[j], random, out spot);
            return false;
        }

        /// <summary>Where the spot currently sits, in skeleton space: region spots are bilinear points on the
        /// quad, mesh spots barycentric points on the triangle. False when the slot no longer shows the attachment.</summary>
        public bool TryLocate(Skeleton skeleton, in Spot spot, out Vector2 at)
        {
            at = default;
            if (skeleton == null || spot.Attachment == null || spot.SlotIndex >= skeleton.Slots.Count) return false;
            var slot = skeleton.Slots.Items[spot.SlotIndex];
            // A spot whose slot switched attachment or lost its bone is dropped rather than placed
            // on other art.
            if (slot.Attachment != spot.Attachment || !slot.Bone.Active) return false;

            switch (spot.Attachment)
            {
                case RegionAttachment region:
                    region.ComputeWorldVertices(slot, vertices, 0, 2);
                    // Vertices 0 and 3 form one edge and 1 and 2 the opposite one; U runs along
                    // those edges and V between them.
                    var top = Vector2.LerpUnclamped(Vertex(0), Vertex(3), spot.U);
                    var bottom = Vector2.LerpUnclamped(Vertex(1), Vertex(2), spot.U);
                    at = Vector2.LerpUnclamped(top, bottom, spot.V);
                    return true;
                case MeshAttachment mesh when mesh.Triangles is { } triangles && spot.Triangle >= 0 && spot.Triangle * 3 + 2 < triangles.Length:
                    int v = spot.Triangle * 3;
                    var a = MeshVertex(slot, mesh, triangles[v]);
                    var b = MeshVertex(slot, mesh, triangles[v + 1]);
                    var c = MeshVertex(slot, mesh, triangles[v + 2]);
                    // U weighs the second corner and V the third, matching how TryPickOn stores
                    // them.
                    at = a + spot.U * (b - a) + spot.V * (c - a);
                    return true;
                default:
                    return false;
            }
        }

        bool TryPickOn(Slot slot, Attachment attachment, System.Random random, out Spot spot)
        {
            spot = default;
            int slotIndex = slot.Data.Index;
            switch (attachment)
            {
                case RegionAttachment:
                    // With an inset of 0.15, U and V fall between 0.15 and 0.85, away from the
                    // quad's often transparent edges.
                    float u = Mathf.Lerp(RegionInset, 1f - RegionInset, (float)random.NextDouble());
                    float v = Mathf.Lerp(RegionInset, 1f - RegionInset, (float)random.NextDouble());
                    spot = new Spot(slotIndex, attachment, -1, u, v);
                    return true;
                case MeshAttachment mesh:
                    var triangles = mesh.Triangles;
                    int length = mesh.WorldVerticesLength;
                    if (vertices.Length < length) vertices = new float[Mathf.NextPowerOfTwo(length)];
                    mesh.ComputeWorldVertices(slot, 0, length, vertices, 0, 2);

                    float total = 0;
                    for (int j = 0; j + 2 < triangles.Length; j += 3) total += Area(triangles, j);
                    // A mesh whose triangles all have zero area gives no spot.
                    if (total <= 0) return false;

                    // Area-uniform over the mesh, by walking the cumulative area of its triangles.
                    float left = (float)random.NextDouble() * total;
                    int first = -1;
                    for (int j = 0; j + 2 < triangles.Length; j += 3)
                    {
                        float area = Area(triangles, j);
                        // Zero-area triangles are skipped so they can never be chosen.
                        if (area <= 0) continue;
                        // Remembers the last positive triangle, so rounding that leaves some area
                        // over still lands on a real triangle.
                        first = j;
                        if (left < area) break;
                        left -= area;
                    }
                    // Barycentric within it; folded back from the far half, which leaves the triangle.
                    float s = (float)random.NextDouble(), t = (float)random.NextDouble();
                    // Points with s plus t above 1 lie outside the triangle; mirroring them back
                    // keeps the spread uniform.
                    if (s + t > 1f) { s = 1f - s; t = 1f - t; }
                    spot = new Spot(slotIndex, attachment, first / 3, s, t);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>An attachment counts as drawn while its slot shows it on an active bone with alpha above
        /// zero - a region with its own alpha above zero, a mesh likewise and with at least one triangle.</summary>
        static bool IsDrawn(Skeleton skeleton, int slotIndex, Attachment attachment)
        {
            if (slotIndex >= skeleton.Slots.Count) return false;
            var slot = skeleton.Slots.Items[slotIndex];
            if (slot.Attachment != attachment || !slot.Bone.Active || slot.A <= 0) return false;

            switch (attachment)
            {
                case RegionAttachment region:
                    return region.A > 0;
                case MeshAttachment mesh:
                    // A mesh needs at least one full triangle to carry a spot.
                    return mesh.A > 0 && mesh.Triangles is { Length: >= 3 };
                default:
                    return false;
            }
        }

        float Area(int[] triangles, int first)
        {
            var a = Vertex(triangles[first]);
            var b = Vertex(triangles[first + 1]);
            var c = Vertex(triangles[first + 2]);
            // Half the absolute cross product, so the triangle's winding does not matter.
            return Mathf.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) * 0.5f;
        }

        /// <summary>
        /// Reads from the buffer last filled by ComputeWorldVertices, so it must follow that call.
        /// </summary>
        Vector2 Vertex(int index) => new Vector2(vertices[index * 2], vertices[index * 2 + 1]);

        /// <summary>One mesh vertex in skeleton space, computed on its own.</summary>
        Vector2 MeshVertex(Slot slot, MeshAttachment mesh, int index)
        {
            mesh.ComputeWorldVertices(slot, index * 2, 2, point, 0, 2);
            // Only this one vertex is computed, instead of the whole mesh, each time a spot is
            // located.
            return new Vector2(point[0], point[1]);
        }
    }
}
