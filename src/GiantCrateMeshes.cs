/*
 * Builds the crate's front panel, tape strips and sign card as Unity meshes, and draws a caution
 * tape texture that tiles. Plan splits the panel width into alternating posts and bays, and
 * BuildPanel turns that plan into raised and flat quads through a MeshWriter. Every textured quad
 * picks its region of one square atlas through the Rect fields that AtlasRect builds. MeshWriter
 * gathers vertices, normals, UVs and per-submesh triangle lists, and ToMesh turns them into a
 * Mesh, so all Add calls must come before it. AddTapeStrip writes into a writer the caller owns
 * instead of returning a mesh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Procedural meshes for the giant crates: the front panel of posts, rails and bays, caution tape strips,
/// the sign card, and the caution tape texture.
/// </summary>
public static class GiantCrateMeshes
{
    /// <summary>
    /// These values match the submesh numbers BuildPanel writes to: 0 for the outward face and 1
    /// for the copy seen from behind.
    /// </summary>
    public const int OuterSubmesh = 0;
    public const int InnerSubmesh = 1;

    // ------------------------------------------------------------------ atlas coordinates

    /// <summary>Atlas texture pixels, top-left origin.</summary>
    internal static readonly Rect BayUv         = AtlasRect(241f, 213f, 978f, 945f);

    /// <summary>
    /// The three post pieces meet at pixel rows 225 and 932. The three quads stacked for each post
    /// therefore sample one continuous run of the atlas.
    /// </summary>
    internal static readonly Rect PostTopUv     = AtlasRect(133f, 69f, 241f, 225f);
    internal static readonly Rect PostMiddleUv  = AtlasRect(133f, 225f, 241f, 932f);
    internal static readonly Rect PostBottomUv  = AtlasRect(133f, 932f, 241f, 1083f);

    /// <summary>
    /// The rail regions sit directly above and below BayUv's pixel rows 213 to 945. A bay and its
    /// two rails therefore sample adjacent strips of the atlas.
    /// </summary>
    internal static readonly Rect RailTopUv     = AtlasRect(252f, 69f, 964f, 213f);
    internal static readonly Rect RailBottomUv  = AtlasRect(252f, 945f, 964f, 1083f);
    internal static readonly Rect FrameSideUv   = AtlasRect(170f, 420f, 200f, 720f);

    /// <summary>
    /// InkUv covers only 5 by 160 pixels, and every face of the sign mount stretches that narrow
    /// strip across its whole area.
    /// </summary>
    internal static readonly Rect PaperUv       = AtlasRect(140f, 1160f, 372f, 1264f);
    internal static readonly Rect InkUv         = AtlasRect(244f, 480f, 249f, 640f);

    // ------------------------------------------------------------------ geometry

    /// <summary>Every number is in the crate's own local units, depth measured off the card.</summary>
    public const float CardThickness = 0.012f;
    public const float PostWidth = 0.18f;
    public const float RailHeight = 0.24f;
    public const float PostRelief = 0.018f;
    public const float RailRelief = 0.014f;
    /// <summary>
    /// Rim is the margin from the panel's left edge to the first post and from the panel's bottom
    /// to the bottom rail. Twice Rim is the 0.03 that Plan subtracts from both width and height.
    /// </summary>
    public const float Rim = 0.015f;
    /// <summary>
    /// Flat front quads sit this far in front of the card face at z = 0, so they never share a
    /// plane with the card.
    /// </summary>
    private const float PrintLift = 0.0015f;

    /// <summary>
    /// Posts stand FaceDepth out from the card face and rails stand RailRelief out, so posts sit
    /// 0.004 further forward than the rails they meet.
    /// </summary>
    public const float FaceDepth = 0.018f;

    private const float AtlasSize = 1280f;

    /// <summary>
    /// The mount box behind the paper ends at 0.004, so the paper stands 0.004 proud of the mount.
    /// </summary>
    public const float SignFrontDepth = 0.008f;

    /// <summary>
    /// This converts top-left pixel corners to bottom-left UVs and insets each side by 1.5 pixels,
    /// which keeps samples off neighbouring atlas regions. For example, BayUv's pixels 241..978 by
    /// 213..945 become u 0.1895..0.7629 and v 0.2629..0.8324.
    /// </summary>
    private static Rect AtlasRect(float x0, float y0, float x1, float y1)
        => Rect.MinMaxRect((x0 + 1.5f) / AtlasSize,
                           1f - (y1 - 1.5f) / AtlasSize,
                           (x1 - 1.5f) / AtlasSize,
                           1f - (y0 + 1.5f) / AtlasSize);

    // ------------------------------------------------------------------ test surface

    public readonly struct FacePlan
    {
        /// <summary>
        /// Plan supplies Bays, BayWidth and InnerHeight; Left and Bottom are where the first post
        /// and the bottom rail start in panel coordinates.
        /// </summary>
        public readonly int Bays;
        public readonly float BayWidth, Left, Bottom, InnerHeight;

        public FacePlan(int bays, float bayWidth, float left, float bottom, float innerHeight)
        {
            Bays = bays; BayWidth = bayWidth; Left = left; Bottom = bottom; InnerHeight = innerHeight;
        }

        /// <summary>
        /// Posts and bays alternate from Left, and each step is one bay plus one post wide. With
        /// Left -0.985, BayWidth 0.4167 and PostWidth 0.18, post 1 starts at -0.388 and bay 1
        /// starts at -0.208.
        /// </summary>
        public float PostX(int index) => Left + index * (BayWidth + PostWidth);
        public float BayX(int index) => PostX(index) + PostWidth;
    }

    /// <summary>
    /// The value equals BayUv's pixel width over its height, 737 / 732. A bay with this
    /// width-to-height ratio shows the atlas picture unstretched.
    /// </summary>
    private static readonly float BayAspect = 1.0068306f;   // measured off the atlas

    /// <summary>How the frame is cut: the bay count is chosen so that each bay's opening stays close to
    /// <see cref="BayAspect"/>, and the remaining width is shared equally between the bays.</summary>
    public static FacePlan Plan(float width, float height)
    {
        // Worked example for width 2 and height 1: outer is 1.97, innerHeight is 0.97, aspect is
        // 0.49 × 1.0068 ≈ 0.493, and bays is round(1.79 / 0.673) = 3. That gives bayWidth (1.97 −
        // 4 × 0.18) / 3 ≈ 0.417 and Left -0.985.
        float outer       = width - 0.03f;
        float innerHeight = height - 0.03f;

        // aspect is the bay width that would match BayAspect for the opening between the two
        // rails. The 0.01 floor keeps it positive when the height leaves no room between the
        // rails.
        float aspect   = Mathf.Max(innerHeight - RailHeight * 2f, 0.01f) * BayAspect;
        // The bay count is the whole number of bay-plus-post units closest to the width left after
        // the first post, and it is never below 1.
        int bays       = Mathf.Max(1, Mathf.RoundToInt((outer - PostWidth) / (aspect + PostWidth)));
        // The width left after the bays + 1 posts is shared evenly, so bays drift from the ideal
        // aspect in order to fill the width exactly.
        float bayWidth = (outer - (bays + 1) * PostWidth) / bays;

        return new FacePlan(bays, bayWidth, -width * 0.5f + Rim, Rim, innerHeight);
    }

    // ------------------------------------------------------------------ meshes

    /// <summary>
    /// The whole front face as one mesh: submesh 0 faces outwards, submesh 1 is the same plan seen from behind.
    /// </summary>
    public static Mesh BuildPanel(string name, float width, float height)
    {
        // Submesh 0 collects the card and the raised front pieces, and submesh 1 collects the flat
        // copy that faces backwards.
        var writer = new MeshWriter(2);
        FacePlan plan = Plan(width, height);

        // the full card behind everything else
        writer.AddBox(0,
                      new Vector3(-width * 0.5f, 0f, -CardThickness),
                      new Vector3(width * 0.5f, height, 0f),
                      PaperUv);

        // The top rail band is the RailHeight just below topOfBay, the bottom rail band is the
        // RailHeight just above Bottom, and the bay picture fills the gap between them.
        float topOfBay     = plan.Bottom + plan.InnerHeight;
        float railBottom   = plan.Bottom + RailHeight;
        float railTop      = topOfBay - RailHeight;

        // There are Bays + 1 posts, one on each side of every bay. Each post is split into three
        // segments that line up with the top rail, picture and bottom rail bands.
        for (int post = 0; post <= plan.Bays; post++)
        {
            float x0 = plan.PostX(post), x1 = x0 + PostWidth;
            writer.AddRaised(0, x0, x1, topOfBay - RailHeight, topOfBay, FaceDepth, PostTopUv, FrameSideUv, false);
            writer.AddRaised(0, x0, x1, railBottom, railTop, FaceDepth, PostMiddleUv, FrameSideUv, false);
            writer.AddRaised(0, x0, x1, plan.Bottom, railBottom, FaceDepth, PostBottomUv, FrameSideUv, false);

            // The back copies are flat and face backwards, so from behind the same plan shows
            // without any relief.
            writer.AddFlat(1, x0, x1, topOfBay - RailHeight, topOfBay, PostTopUv, true, false);
            writer.AddFlat(1, x0, x1, railBottom, railTop, PostMiddleUv, true, false);
            writer.AddFlat(1, x0, x1, plan.Bottom, railBottom, PostBottomUv, true, false);
        }

        for (int bay = 0; bay < plan.Bays; bay++)
        {
            float x0 = plan.BayX(bay), x1 = x0 + plan.BayWidth;
            // Odd bays flip their texture horizontally, so neighbouring bays show mirrored copies
            // of the same atlas picture.
            bool mirror = bay % 2 == 1;

            // Rails are raised by RailRelief, which is less than the posts' FaceDepth, and the
            // picture between the rails lies flat at PrintLift.
            writer.AddRaised(0, x0, x1, railTop, topOfBay, RailRelief, RailTopUv, FrameSideUv, mirror);
            writer.AddFlat(0, x0, x1, railBottom, railTop, BayUv, false, mirror);
            writer.AddRaised(0, x0, x1, plan.Bottom, railBottom, RailRelief, RailBottomUv, FrameSideUv, mirror);

            writer.AddFlat(1, x0, x1, railTop, topOfBay, RailTopUv, true, mirror);
            writer.AddFlat(1, x0, x1, railBottom, railTop, BayUv, true, mirror);
            writer.AddFlat(1, x0, x1, plan.Bottom, railBottom, RailBottomUv, true, mirror);
        }

        return writer.ToMesh(name);
    }

    /// <summary>
    /// One strip of tape from <paramref name="from"/> to <paramref name="to"/> (plan coordinates) as a
    /// flat ribbon at <paramref name="depth"/>, its texture repeated along its length.
    /// </summary>
    public static void AddTapeStrip(MeshWriter writer, Vector2 from, Vector2 to, float tapeWidth, float depth)
    {
        Vector2 delta = to - from;
        float length = delta.magnitude;
        // A strip shorter than this adds nothing, which also avoids dividing by a near-zero length
        // below.
        if (length < 0.0001f)
            return;

        // along is the unit direction of the strip. Crossing it with forward gives the in-plane
        // perpendicular that AddFacing uses as up, so the quad's width runs along the strip and
        // its height runs across it.
        var along = new Vector3(delta.x / length, delta.y / length, 0f);
        Vector2 center = (from + to) * 0.5f;

        // U runs from 0 to length / tapeWidth, giving one texture repeat per tape width; a strip
        // 1.2 long and 0.1 wide gets u from 0 to 12. This depends on the Repeat wrap mode set in
        // CreateTapeTexture.
        writer.AddFacing(0,
                         new Vector3(center.x, center.y, depth),
                         Vector3.forward,
                         Vector3.Cross(Vector3.forward, along),
                         length,
                         tapeWidth,
                         new Rect(0f, 0f, length / tapeWidth, 1f),
                         false);
    }

    /// <summary>A sign card: the paper sheet over a dark mount border.</summary>
    public static Mesh BuildSignCard(string name, Vector2 paperSize, float mountBorder)
    {
        var writer = new MeshWriter(1);
        // The mount grows by the border on every side: paper of 0.4 by 0.3 with a border of 0.02
        // gives a mount of 0.44 by 0.34.
        Vector2 mounted = paperSize + Vector2.one * (mountBorder * 2f);

        // The mount fills depth 0 to 0.004, and the paper box starts at its front. From the front,
        // only the border of the mount shows around the paper.
        writer.AddBox(0,
                      new Vector3(-mounted.x * 0.5f, -mounted.y * 0.5f, 0f),
                      new Vector3(mounted.x * 0.5f, mounted.y * 0.5f, 0.004f),
                      InkUv);
        writer.AddBox(0,
                      new Vector3(-paperSize.x * 0.5f, -paperSize.y * 0.5f, 0.004f),
                      new Vector3(paperSize.x * 0.5f, paperSize.y * 0.5f, SignFrontDepth),
                      PaperUv);

        return writer.ToMesh(name);
    }

    // ------------------------------------------------------------------ tape texture

    /// <summary>Wobbly diagonal yellow and dark caution stripes with dark top and bottom edges, soft-edged
    /// and repeating.</summary>
    public static Texture2D CreateTapeTexture(int size = 128)
    {
        // The texture is created with mipmaps, and Repeat wrap lets tape strips use u values
        // beyond 1.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "CautionTape" };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Bilinear;
        texture.anisoLevel = 4;

        var yellow = new Color32(0xf3, 0xc4, 0x30, 0xff);
        var darkInk = new Color32(0x1e, 0x19, 0x22, 0xff);

        var pixels = new Color32[size * size];

        // Each dark edge band covers 7.5% of the height. softness is 1.5 pixels in UV units, which
        // is 0.0117 at size 128.
        const float edgeBand = 0.075f;
        float softness = 1.5f / size;

        for (int y = 0; y < size; y++)
        {
            // Samples are taken at pixel centres, so v runs from 0.5 / size to 1 − 0.5 / size.
            float v = (y + 0.5f) / size;
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size;

                // Shifting u or v by 1 moves the sine argument by a whole multiple of 2π and moves
                // phase by exactly 1. The texture therefore tiles without seams in both
                // directions.
                float wobble = 0.018f * Mathf.Sin((u + v * 0.5f) * Mathf.PI * 4f);
                // Stripes run diagonally because phase grows with u + v, and each unit of phase
                // holds one yellow stripe and one dark stripe.
                float phase = Mathf.Repeat(u + v + wobble, 1f);

                // signed distance to the nearest stripe boundary, positive inside the dark half
                float stripeDistance = phase >= 0.5f
                    ? Mathf.Min(phase - 0.5f, 1f - phase)
                    : -Mathf.Min(0.5f - phase, phase);
                // The distance maps to darkness from 0 to 1 and reaches 0 or 1 half a softness
                // from the boundary, so each stripe edge blends over about 1.5 pixels.
                float stripe = Mathf.Clamp01(stripeDistance / softness + 0.5f);

                // The edge bands use the same ramp. A pixel turns dark when its distance to the
                // nearer of top or bottom falls below edgeBand.
                float edge = Mathf.Clamp01((edgeBand - Mathf.Min(v, 1f - v)) / softness + 0.5f);
                // Taking the maximum lets the edge bands cover both stripe colours.
                float darkness = Mathf.Max(stripe, edge);

                pixels[y * size + x] = Color32.Lerp(yellow, darkInk, darkness);
            }
        }

        texture.SetPixels32(pixels);
        // Apply rebuilds the mipmaps from the new pixels and drops the CPU copy, so the pixels
        // cannot be read or written after this call.
        texture.Apply(true, true);
        return texture;
    }

    // ------------------------------------------------------------------ mesh building

    /// <summary>Collects quads into per-submesh triangle lists and turns them into a Mesh.</summary>
    public sealed class MeshWriter
    {
        /// <summary>
        /// There is one index list per submesh, and every list indexes into the shared vertex,
        /// normal and UV lists.
        /// </summary>
        private readonly List<int>[] triangles;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();

        public MeshWriter(int submeshes)
        {
            triangles = new List<int>[submeshes];
            for (int i = 0; i < submeshes; i++)
                triangles[i] = new List<int>();
        }

        /// <summary>
        /// Each quad gets four vertices of its own, so neighbouring quads never share a vertex and
        /// each quad keeps a flat normal. The triangles are a-b-c and a-c-d, so the corners must be
        /// given in order around the quad.
        /// </summary>
        public void AddQuad(int submesh, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal,
                            Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
        {
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);

            for (int i = 0; i < 4; i++)
                normals.Add(normal);

            uvs.Add(uvA);
            uvs.Add(uvB);
            uvs.Add(uvC);
            uvs.Add(uvD);

            List<int> list = triangles[submesh];
            list.Add(start);
            list.Add(start + 1);
            list.Add(start + 2);
            list.Add(start);
            list.Add(start + 2);
            list.Add(start + 3);
        }

        /// <summary>
        /// The corners are built as −right−up, −right+up, +right+up and +right−up. v rises along
        /// up, and u runs from uLeft to uRight, which are swapped when mirrorU is set.
        /// </summary>
        public void AddFacing(int submesh, Vector3 center, Vector3 normal, Vector3 up, float width, float height,
                              Rect uv, bool mirrorU)
        {
            Vector3 right = Vector3.Cross(normal, up).normalized * (width * 0.5f);
            Vector3 upHalf = up.normalized * (height * 0.5f);
            float uLeft = mirrorU ? uv.xMax : uv.xMin;
            float uRight = mirrorU ? uv.xMin : uv.xMax;

            AddQuad(submesh,
                    center - right - upHalf,
                    center - right + upHalf,
                    center + right + upHalf,
                    center + right - upHalf,
                    normal,
                    new Vector2(uLeft, uv.yMin),
                    new Vector2(uLeft, uv.yMax),
                    new Vector2(uRight, uv.yMax),
                    new Vector2(uRight, uv.yMin));
        }

        /// <summary>
        /// The box has six faces, one per axis direction, each placed on the matching side of
        /// min..max with its outward normal. Every face stretches the whole uv rect.
        /// </summary>
        public void AddBox(int submesh, Vector3 min, Vector3 max, Rect uv)
        {
            Vector3 size = max - min;
            Vector3 center = (min + max) * 0.5f;

            AddFacing(submesh, new Vector3(center.x, center.y, max.z), Vector3.forward, Vector3.up, size.x, size.y, uv, false);
            AddFacing(submesh, new Vector3(center.x, center.y, min.z), Vector3.back, Vector3.up, size.x, size.y, uv, false);
            AddFacing(submesh, new Vector3(min.x, center.y, center.z), Vector3.left, Vector3.up, size.z, size.y, uv, false);
            AddFacing(submesh, new Vector3(max.x, center.y, center.z), Vector3.right, Vector3.up, size.z, size.y, uv, false);
            AddFacing(submesh, new Vector3(center.x, max.y, center.z), Vector3.up, Vector3.forward, size.x, size.z, uv, false);
            AddFacing(submesh, new Vector3(center.x, min.y, center.z), Vector3.down, Vector3.forward, size.x, size.z, uv, false);
        }

        /// <summary>
        /// The block runs from the card face at z = 0 out to relief. Its front sits at relief, and
        /// its four side walls are centred at half depth, are relief deep and use sideUv. It has no
        /// back face.
        /// </summary>
        public void AddRaised(int submesh, float x0, float x1, float y0, float y1, float relief, Rect uv, Rect sideUv, bool mirrorU)
        {
            float width = x1 - x0;
            float height = y1 - y0;
            float centerX = (x0 + x1) * 0.5f;
            float centerY = (y0 + y1) * 0.5f;

            AddFacing(submesh, new Vector3(centerX, centerY, relief), Vector3.forward, Vector3.up, width, height, uv, mirrorU);
            AddFacing(submesh, new Vector3(x0, centerY, relief * 0.5f), Vector3.left, Vector3.up, relief, height, sideUv, false);
            AddFacing(submesh, new Vector3(x1, centerY, relief * 0.5f), Vector3.right, Vector3.up, relief, height, sideUv, false);
            AddFacing(submesh, new Vector3(centerX, y1, relief * 0.5f), Vector3.up, Vector3.forward, width, relief, sideUv, false);
            AddFacing(submesh, new Vector3(centerX, y0, relief * 0.5f), Vector3.down, Vector3.forward, width, relief, sideUv, false);
        }

        public void AddFlat(int submesh, float x0, float x1, float y0, float y1, Rect uv, bool back, bool mirrorU)
        {
            // Back quads sit at -0.0135, which is 0.0015 behind the card's rear face at
            // -CardThickness and mirrors PrintLift on the front.
            float depth = back ? -0.0135f : PrintLift;
            Vector3 normal = back ? Vector3.back : Vector3.forward;

            AddFacing(submesh,
                      new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, depth),
                      normal,
                      Vector3.up,
                      x1 - x0,
                      y1 - y0,
                      uv,
                      mirrorU);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = triangles.Length;

            // Bounds are skipped for each submesh and recalculated once after all triangles are
            // set.
            for (int i = 0; i < triangles.Length; i++)
                mesh.SetTriangles(triangles[i], i, false);

            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
