using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The paper-cut treatment on an arena combat figure, so it reads as a standee (a card with a
    /// visible rim) rather than a sprite standing on the floor.
    ///
    ///  * A character that HAS coloured outline slots is left flat: the spine's two-tone already
    ///    is the lit edge. It is given a white character outline instead.
    ///
    ///  * A character with NO outline slots is given a rim in the house palette: eight offset
    ///    copies of each paper surface, drawn in linen behind it.
    /// </summary>
    public sealed class VoteCombatArenaStandeeRim : MonoBehaviour
    {
        /// <summary>Rim mesh copies under each surface. Many small offsets are what draws a closed border.</summary>
        public const int Copies = 8;

        /// <summary>How far each rim copy is offset from the surface, in world units.</summary>
        public const float RimWidth = 0.016f;

        /// <summary>How far a rimmed figure is lifted so the rim clears its feet, in world units.</summary>
        public const float RimFootLift = 0.016f;

        /// <summary>How far a pixel-art figure is set down, in world units.</summary>
        public const float PixelFootDrop = 0.06f;

        /// <summary>How far the rim copies sit from the surface along its depth, in world units.</summary>
        public const float RimDepth = 0.012f;

        /// <summary>Art-alpha floor written onto every rimmed surface's material.</summary>
        public const float ArtCutoff = 0.4f;

        /// <summary>Shader on every rim material.</summary>
        public const string ShaderName = "Hidden/Syretec/VoteCombatStandeeRim";

        private const string OutlineSlotToken = "OUTLINE";
        private const string RimName = "Paper rim";

        /// <summary>
        /// Minimum texel size, in world units, for a point-filtered texture to be called pixel art.
        /// </summary>
        public const float PixelArtMinTexelWorldSize = 0.004f;

        /// <summary>
        /// Loaded lazily on the first rimmed Sync and cached for every instance; while the shader
        /// cannot be found, rim drawing is skipped, but printing still runs.
        /// </summary>
        private static Shader shader;
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
        private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int PixelSmoothId = Shader.PropertyToID("_PixelSmooth");

        /// <summary>
        /// One rim material per card texture, shared by the eight copies on every card that texture
        /// is on.
        /// </summary>
        private static readonly Dictionary<Texture, Material> Materials = new Dictionary<Texture, Material>();

        /// <summary>Linen — the house bone colour.</summary>
        public static readonly Color RimColor = new Color(0.863f, 0.824f, 0.745f, 1f);

        /// <summary>Ghostly members' rim tint.</summary>
        public static readonly Color GhostRimTint = new Color(0.33f, 0.31f, 0.54f, 1f);

        /// <summary>Print colour of a ghostly member's surface.</summary>
        public static readonly Color GhostPrint = new Color(0.78f, 0.78f, 0.8f, 1f);

        /// <summary>Emission given to a ghostly member's surface.</summary>
        public static readonly Color GhostGlow = new Color(0.2f, 0.2f, 0.25f, 1f);

        private MaterialPropertyBlock block;
        private GridCharacterVisual visual;
        /// <summary>
        /// Set once the skeleton and at least one paper surface material exist. After that, the rim
        /// choice, scale and foot offsets are never applied again, so they do not pile up frame
        /// after frame.
        /// </summary>
        private bool decided;
        private bool rimmed;
        private bool pixelArt;

        /// <summary>
        /// Keyed by the source surface. An entry whose first copy has been destroyed is rebuilt in
        /// Bind rather than reused.
        /// </summary>
        private readonly Dictionary<MeshRenderer, (MeshRenderer[] copies, MeshFilter[] filters)> rims =
            new Dictionary<MeshRenderer, (MeshRenderer[] copies, MeshFilter[] filters)>();
        private readonly List<MeshRenderer> surfaces = new List<MeshRenderer>();
        private readonly List<MeshFilter> surfaceFilters = new List<MeshFilter>();
        /// <summary>
        /// The child count seen at the last surface scan; -1 forces the first scan.
        /// </summary>
        private int surfacesFoundAt = -1;

        /// <summary>Size over the standee's own, applied once when the rim is decided.</summary>
        public float ArtScale { get; set; } = 1f;

        /// <summary>Tint the print and give it a glow; the rim takes <see cref="GhostRimTint"/>.</summary>
        public bool Ghostly { get; set; }

        /// <summary>Draw the paper cut even where the sprite carries outline slots.</summary>
        public bool ForceRim { get; set; }

        /// <summary>Do not draw the paper cut at all.</summary>
        public bool Rimless { get; set; }

        /// <summary>Extra set-down for the figure, in world units.</summary>
        public float FootDrop { get; set; }

        /// <summary>Adds the rim to a figure's visual, or returns the one it already has.</summary>
        public static VoteCombatArenaStandeeRim Attach(GridCharacterVisual visual)
        {
            // A null visual yields a null rim, so callers must check the result.
            if (visual == null)
            {
                return null;
            }

            VoteCombatArenaStandeeRim rim = visual.GetComponent<VoteCombatArenaStandeeRim>();
            if (rim == null)
            {
                rim = visual.gameObject.AddComponent<VoteCombatArenaStandeeRim>();
            }

            // Set on every call, so attaching again rebinds an existing rim to the visual it was
            // asked for.
            rim.visual = visual;
            return rim;
        }

        /// <summary>
        /// Whether the skeleton carries an outline slot with a second colour set.
        /// </summary>
        public static bool HasOutlineSlots(Spine.Unity.SkeletonGraphic graphic)
        {
            if (graphic == null || graphic.Skeleton == null)
            {
                return false;
            }

            foreach (Spine.Slot slot in graphic.Skeleton.Slots)
            {
                if (slot == null)
                {
                    continue;
                }

                // The match is a case-insensitive substring, so any slot whose name contains the
                // token counts, not only a slot named exactly that.
                string name = slot.Data?.Name;
                if (name != null && name.IndexOf(OutlineSlotToken, StringComparison.OrdinalIgnoreCase) >= 0
                    && slot.HasSecondColor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used only for the log line. It reports all outline slots and how many of them have a
        /// second colour, while the rim decision only asks whether any such slot exists.
        /// </summary>
        private static (int total, int coloured) CountOutlineSlots(Spine.Unity.SkeletonGraphic graphic)
        {
            int total = 0;
            int coloured = 0;
            if (graphic == null || graphic.Skeleton == null)
            {
                return (0, 0);
            }

            foreach (Spine.Slot slot in graphic.Skeleton.Slots)
            {
                if (slot == null)
                {
                    continue;
                }

                string name = slot.Data?.Name;
                if (name != null && name.IndexOf(OutlineSlotToken, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    total++;
                    coloured += slot.HasSecondColor ? 1 : 0;
                }
            }

            return (total, coloured);
        }

        /// <summary>
        /// True when the first textured paper surface is point-filtered and its texels are large
        /// enough in world space to be pixels the artist drew, or cannot be measured at all.
        /// </summary>
        private bool DrawsPixelArt()
        {
            // Only the first surface whose material has a base texture decides the result; the
            // surfaces after it are never looked at.
            foreach (MeshRenderer surface in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!surface.gameObject.name.StartsWith("Animated paper surface", StringComparison.Ordinal))
                {
                    continue;
                }

                Material material = surface.sharedMaterial;
                Texture texture = material != null && material.HasProperty(BaseMapId)
                    ? material.GetTexture(BaseMapId)
                    : null;
                if (texture == null)
                {
                    continue;
                }

                // Bilinear or trilinear filtering means painted art regardless of texel size.
                if (texture.filterMode != FilterMode.Point)
                {
                    return false;
                }

                MeshFilter filter = surface.GetComponent<MeshFilter>();
                float texel = TexelWorldSize(filter != null ? filter.sharedMesh : null, surface.transform, texture);
                // A point-filtered texture that cannot be measured (-1) counts as pixel art. For
                // example, 0.005 world units per texel is at least 0.004, so it is pixel art;
                // 0.002 is not.
                return texel < 0f || texel >= PixelArtMinTexelWorldSize;
            }

            return false;
        }

        /// <summary>
        /// Median world size of one texel over up to 24 of the mesh's triangle edges. Edges under
        /// four texels are skipped. Returns -1 when it cannot be measured.
        /// </summary>
        public static float TexelWorldSize(Mesh mesh, Transform space, Texture texture)
        {
            if (mesh == null || space == null || texture == null || !mesh.isReadable)
            {
                return -1f;
            }

            Vector3[] vertices = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] triangles = mesh.triangles;
            if (vertices.Length == 0 || uv.Length != vertices.Length || triangles.Length < 3)
            {
                return -1f;
            }

            List<float> sizes = new List<float>();
            // Scanning stops once 24 sizes are collected, which bounds the cost on large meshes.
            // Each triangle adds up to three edges, so the list can end with as many as 26
            // entries.
            for (int t = 0; t + 2 < triangles.Length && sizes.Count < 24; t += 3)
            {
                for (int edge = 0; edge < 3; edge++)
                {
                    int apex = triangles[t + edge];
                    int across = triangles[t + (edge + 1) % 3];
                    Vector2 spanUv = uv[across] - uv[apex];
                    // The UV span is converted to texels on each axis separately so that
                    // non-square textures are measured correctly. For example, a UV span of (0.1,
                    // 0) on a 256-wide texture is 25.6 texels.
                    float pixels = new Vector2(spanUv.x * texture.width, spanUv.y * texture.height).magnitude;
                    // Edges shorter than four texels are dropped, because rounding in such short
                    // spans would skew the ratio.
                    if (pixels < 4f)
                    {
                        continue;
                    }

                    float world = Vector3.Distance(space.TransformPoint(vertices[apex]), space.TransformPoint(vertices[across]));
                    sizes.Add(world / pixels);
                }
            }

            if (sizes.Count == 0)
            {
                return -1f;
            }

            sizes.Sort();
            // The upper median is taken. With 5 sizes this is index 2; with 4 sizes it is index 2,
            // the larger middle value.
            return sizes[sizes.Count / 2];
        }

        /// <summary>
        /// Sync runs both here and before every camera renders. That way, copies follow surfaces
        /// that animation has moved late in the frame.
        /// </summary>
        private void LateUpdate()
        {
            Sync();
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled or destroyed
            // rim from being called by the pipeline.
            RenderPipelineManager.beginCameraRendering += BeforeRendering;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeRendering;
        }

        private void BeforeRendering(ScriptableRenderContext context, Camera camera)
        {
            Sync();
        }

        public void Sync()
        {
            if (visual == null)
            {
                visual = GetComponent<GridCharacterVisual>();
            }

            if (!decided)
            {
                Spine.Unity.SkeletonGraphic graphic = GetComponentInChildren<Spine.Unity.SkeletonGraphic>(true);
                if (graphic == null || graphic.Skeleton == null)
                {
                    return;
                }

                // The decision waits until at least one paper surface has a material. Otherwise
                // DrawsPixelArt would find no texture and return false for good.
                bool artReady = false;
                foreach (MeshRenderer surface in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!surface.gameObject.name.StartsWith("Animated paper surface", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (surface.sharedMaterial != null)
                    {
                        artReady = true;
                    }
                }

                if (!artReady)
                {
                    return;
                }

                decided = true;
                // Rimless overrides ForceRim. Only an unrimmed figure that is not Rimless gets the
                // white character outline.
                rimmed = !Rimless && (ForceRim || !HasOutlineSlots(graphic));
                if (!rimmed && !Rimless && visual != null)
                {
                    visual.SetCharacterOutline(Color.white);
                }

                if (Math.Abs(ArtScale - 1f) > 0.001f)
                {
                    // This multiplies the scale once, and only because decided blocks any second
                    // pass.
                    graphic.transform.localScale *= ArtScale;
                }

                pixelArt = DrawsPixelArt();
                if (pixelArt)
                {
                    // A rimmed pixel figure drops by PixelFootDrop minus RimWidth, so the net is
                    // 0.06 - 0.016 = 0.044 down. A rimmed non-pixel figure is lifted by 0.016
                    // instead.
                    graphic.transform.position -= graphic.transform.up.normalized * (PixelFootDrop - (rimmed ? RimWidth : 0f));
                }
                else if (rimmed)
                {
                    graphic.transform.position += graphic.transform.up.normalized * RimWidth;
                }

                // FootDrop is added on top of the other offsets, and only positive values apply.
                if (FootDrop > 0f)
                {
                    graphic.transform.position -= graphic.transform.up.normalized * FootDrop;
                }

                (int total, int coloured) = CountOutlineSlots(graphic);
                Debug.Log($"[VoteCombatStage] {name}: paper rim {(rimmed ? "drawn" : "authored")} (OUTLINE slots {total}, flat {coloured}){(pixelArt ? ", pixel art set down " + PixelFootDrop.ToString("0.00") : string.Empty)}");
            }

            // Printing and turning off shadows run every frame, even for unrimmed figures. That is
            // why the early return for !rimmed comes after them.
            FindSurfaces();
            if (Ghostly)
            {
                PrintGhostly();
            }
            else
            {
                PrintLit();
            }

            foreach (MeshRenderer surface in surfaces)
            {
                // The check before assigning avoids writing the property when it is already off.
                if (surface.shadowCastingMode != ShadowCastingMode.Off)
                {
                    surface.shadowCastingMode = ShadowCastingMode.Off;
                }
            }

            if (!rimmed)
            {
                return;
            }

            if (shader == null)
            {
                shader = Shader.Find(ShaderName);
            }

            if (shader == null)
            {
                return;
            }

            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }

            for (int i = 0; i < surfaces.Count; i++)
            {
                Bind(surfaces[i], surfaceFilters[i]);
            }
        }

        private void FindSurfaces()
        {
            // Bails out when the cached set is still whole rather than re-walking it every frame.
            int depth = transform.hierarchyCount;
            // A changed hierarchy count, or a surface that has been destroyed, forces a rescan.
            bool cached = depth == surfacesFoundAt;
            for (int i = 0; cached && i < surfaces.Count; i++)
            {
                cached = surfaces[i] != null;
            }

            if (cached)
            {
                return;
            }

            surfacesFoundAt = depth;
            surfaces.Clear();
            surfaceFilters.Clear();

            foreach (MeshRenderer surface in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!surface.gameObject.name.StartsWith("Animated paper surface", StringComparison.Ordinal))
                {
                    continue;
                }

                surfaces.Add(surface);
                // Kept index-aligned with surfaces, so a filter here may be null; Bind then hides
                // that surface's copies.
                surfaceFilters.Add(surface.GetComponent<MeshFilter>());
            }
        }

        /// <summary>
        /// Gives every surface still at plain white or the lit print colour the ghost print and
        /// glow. A colour the skeleton painted is kept.
        /// </summary>
        private void PrintGhostly()
        {
            foreach (MeshRenderer surface in surfaces)
            {
                // These edits go to the shared material, so every renderer that uses it changes
                // too.
                Material material = surface.sharedMaterial;
                if (material == null || !material.HasProperty(BaseColorId))
                {
                    continue;
                }

                Color current = material.GetColor(BaseColorId);
                // Only the plain white and lit print colours are matched exactly. Any other
                // colour, even a near-white one, is left alone.
                if (current == Color.white || current == VoteCombatArenaStandee.LitPrint)
                {
                    material.SetColor(BaseColorId, GhostPrint);
                    if (material.HasProperty(EmissionColorId))
                    {
                        material.SetColor(EmissionColorId, GhostGlow);
                    }
                }
            }
        }

        /// <summary>
        /// Gives every surface still at plain white the lit print colour.
        /// </summary>
        private void PrintLit()
        {
            foreach (MeshRenderer surface in surfaces)
            {
                Material material = surface.sharedMaterial;
                if (material == null || !material.HasProperty(BaseColorId))
                {
                    continue;
                }

                Color current = material.GetColor(BaseColorId);
                // After this call the surface is no longer white, so later frames leave it as it
                // is.
                if (current == Color.white)
                {
                    material.SetColor(BaseColorId, VoteCombatArenaStandee.LitPrint);
                }
            }
        }

        /// <summary>
        /// Places the rim copies around a surface, sharing its mesh and a per-texture rim material,
        /// tinted halfway between white and the surface's colour, or with the ghost tint.
        /// </summary>
        private void Bind(MeshRenderer surface, MeshFilter filter)
        {
            Material material = surface.sharedMaterial;
            if (!rims.TryGetValue(surface, out (MeshRenderer[] copies, MeshFilter[] filters) set) || set.copies == null || set.copies[0] == null)
            {
                set = CreateCopies(surface.transform);
                rims[surface] = set;
            }

            MeshRenderer[] copies = set.copies;

            // This only raises the alpha floor, never lowers it, and the edit is made on the
            // shared material.
            if (material != null && material.HasProperty(CutoffId) && material.GetFloat(CutoffId) < ArtCutoff)
            {
                material.SetFloat(CutoffId, ArtCutoff);
            }

            // A surface material whose pixel smoothing is below 0.5 has it turned on, but only for
            // pixel-art figures.
            if (pixelArt && material != null && material.HasProperty(PixelSmoothId) && material.GetFloat(PixelSmoothId) < 0.5f)
            {
                material.SetFloat(PixelSmoothId, 1f);
            }

            Texture texture = material != null && material.HasProperty(BaseMapId) ? material.GetTexture(BaseMapId) : null;
            Material rimMat = texture != null ? RimMaterial(texture) : null;

            surface.GetPropertyBlock(block);
            // The surface's own fade is carried over to the copies, so the rim fades along with
            // the figure. An empty block means fully opaque.
            float fade = block.isEmpty ? 1f : block.GetFloat(FadeId);

            Color baseColor = material != null && material.HasProperty(BaseColorId)
                ? material.GetColor(BaseColorId)
                : Color.white;
            // The rim tint sits halfway to the surface colour. For example, a surface colour of
            // (0.6, 0.6, 0.6) gives a tint of (0.8, 0.8, 0.8).
            Color rimTint = Color.Lerp(Color.white, baseColor, 0.5f);
            if (Ghostly)
            {
                rimTint = GhostRimTint;
            }

            // One block is shared across surfaces, so it is cleared before each surface's values
            // are written.
            block.Clear();
            block.SetFloat(FadeId, fade);
            block.SetColor(TintId, rimTint);

            // World-space offsets in the surface's own plane, back through its scale so a change
            // of size cannot make the rim uneven.
            float scale = Mathf.Max(0.000001f, Mathf.Abs(surface.transform.lossyScale.x));
            float radius = VoteCombatArenaStandeeRim.RimWidth / scale;
            float radiusZ = VoteCombatArenaStandeeRim.RimDepth / scale;

            // A hidden surface, a missing mesh, or a missing rim material turns off all eight
            // copies instead of leaving stale ones drawn.
            bool live = surface.enabled && surface.gameObject.activeInHierarchy && filter != null && filter.sharedMesh != null && rimMat != null;
            for (int i = 0; i < copies.Length; i++)
            {
                MeshRenderer copy = copies[i];
                bool draw = live;

                copy.enabled = draw;
                if (!draw)
                {
                    continue;
                }

                set.filters[i].sharedMesh = filter.sharedMesh;
                copy.sharedMaterial = rimMat;
                copy.SetPropertyBlock(block);

                // The copies are spaced evenly around a circle; with 8 copies they sit 45° apart.
                float angle = i * (Mathf.PI * 2f / copies.Length);
                // A positive local z places the copies on the surface's far side along its depth.
                copy.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, radiusZ);
            }
        }

        private (MeshRenderer[] copies, MeshFilter[] filters) CreateCopies(Transform surface)
        {
            MeshRenderer[] copies = new MeshRenderer[VoteCombatArenaStandeeRim.Copies];
            MeshFilter[] filters = new MeshFilter[VoteCombatArenaStandeeRim.Copies];

            for (int i = 0; i < copies.Length; i++)
            {
                GameObject holder = new GameObject("Paper rim " + i);
                holder.layer = surface.gameObject.layer;
                // Parented to the surface with identity rotation and scale, so each copy inherits
                // the surface's transform and only its local offset differs.
                holder.transform.SetParent(surface, false);
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;

                MeshFilter filter = holder.AddComponent<MeshFilter>();
                MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                copies[i] = renderer;
                filters[i] = filter;
            }

            return (copies, filters);
        }

        private static Material RimMaterial(Texture texture)
        {
            // Materials are cached by texture across all rims. An entry whose material has been
            // destroyed is replaced.
            if (Materials.TryGetValue(texture, out Material existing) && existing != null)
            {
                return existing;
            }

            Material material = new Material(shader)
            {
                name = "VoteCombat standee rim (" + texture.name + ")"
            };
            material.SetTexture(BaseMapId, texture);
            material.SetColor(RimColorId, RimColor);
            // Pixel smoothing on the rim follows the texture's point filtering.
            material.SetFloat(PixelSmoothId, texture.filterMode == FilterMode.Point ? 1f : 0f);
            Materials[texture] = material;
            return material;
        }

        private void OnDestroy()
        {
            // Only the copy objects are destroyed here; the shared rim materials outlive the
            // component.
            foreach ((MeshRenderer[] copies, MeshFilter[] _) in rims.Values)
            {
                if (copies == null)
                {
                    continue;
                }

                foreach (MeshRenderer copy in copies)
                {
                    if (copy != null)
                    {
                        UnityEngine.Object.Destroy(copy.gameObject);
                    }
                }
            }

            rims.Clear();
        }
    }
}
