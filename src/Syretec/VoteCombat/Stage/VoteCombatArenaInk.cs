using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// Inks vote props. Every MeshRenderer of a prop gets two children that share its
    /// mesh: a MASK that writes a per-slot stencil over the piece's footprint, and a HULL
    /// that draws an ink ring around it, clipped by that stencil. The ring width is given
    /// in screen pixels; the hull shader receives it together with the mesh's centre.
    /// Light quads and anything under a flame are left alone.
    public static class VoteCombatArenaInk
    {
        // sRGB 27-24-45: the colour of a prop's ink.
        public static readonly Color Ink = new Color32(0x1B, 0x18, 0x2D, 0xFF);

        // The shaders of the two internal sub-renderers.
        public const string HullShaderName = "Hidden/Syretec/VoteCombatInkHull";
        public const string MaskShaderName = "Hidden/Syretec/VoteCombatInkMask";

        public const float PropInkWidth = 3.4f;
        public const float InkWobble = 0.3f;

        // Names of the child objects; a renderer that already carries a hull is left alone.
        public const string HullName = "VoteCombatInk";
        public const string MaskName = "VoteCombatInkMask";

        // Stencil slots handed out round-robin, numbered 1 to StencilSlots.
        public const int StencilSlots = 7;
        static int nextSlot;

        static readonly int CentreId = Shader.PropertyToID("_InkCenterOS");
        static readonly int WidthId = Shader.PropertyToID("_InkWidth");
        static readonly int ColorId = Shader.PropertyToID("_InkColor");
        static readonly int WobbleId = Shader.PropertyToID("_InkWobble");
        static readonly int StencilId = Shader.PropertyToID("_InkStencil");

        static readonly Material[] hulls = new Material[StencilSlots + 1];
        static readonly Material[] masks = new Material[StencilSlots + 1];

        /// Ink a prop in place: build a mask and a hull under each of its renderers.
        /// Returns how many renderers were inked; renderers already inked are skipped.
        public static int Outline(GameObject prop, float widthPixels = PropInkWidth)
        {
            if (prop == null) return 0;

            // Slots run 1 to StencilSlots, so index 0 of the material arrays stays empty. With 7
            // slots the eighth prop gets slot 1 again and shares stencil and materials with the
            // first.
            int slot = nextSlot++ % StencilSlots + 1;
            Material hull = SlotMaterial(hulls, HullShaderName, slot);
            Material mask = SlotMaterial(masks, MaskShaderName, slot);
            // The slot counter has already moved on even when a shader is missing and nothing is
            // inked.
            if (hull == null || mask == null) return 0;

            var block = new MaterialPropertyBlock();
            int inked = 0;
            foreach (var renderer in prop.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
            {
                // Skips the children this method creates, so a second call never inks an ink
                // shell.
                if (renderer.name == HullName || renderer.name == MaskName) continue;
                if (renderer.GetComponent<VoteCombatArenaLightQuad>() != null) continue;
                if (InFlame(renderer.transform, prop.transform)) continue;

                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                // A renderer that already has a hull child is treated as inked and counted no
                // more.
                if (renderer.transform.Find(HullName) != null) continue;

                // Mask first, then the hull ring that the mask's stencil clips.
                Child(renderer, MaskName, filter.sharedMesh, mask);
                // Every hull in one prop shares the slot material. Only the property block carries
                // the per-mesh centre and width.
                MeshRenderer band = Child(renderer, HullName, filter.sharedMesh, hull);
                // One block is reused across renderers; it is cleared so no value from the
                // previous mesh carries over.
                block.Clear();
                // The centre is in the mesh's object space, taken from its local bounds.
                block.SetVector(CentreId, filter.sharedMesh.bounds.center);
                block.SetFloat(WidthId, widthPixels);
                band.SetPropertyBlock(block);

                inked++;
            }
            return inked;
        }

        static MeshRenderer Child(MeshRenderer of, string name, Mesh mesh, Material material)
        {
            // The child copies the layer so the same cameras and culling masks draw it with its
            // parent.
            var child = new GameObject(name) { layer = of.gameObject.layer };
            child.transform.SetParent(of.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // The children start enabled or disabled to match the renderer they ink.
            renderer.enabled = of.enabled;
            return renderer;
        }

        static Material SlotMaterial(Material[] cache, string shaderName, int slot)
        {
            // There is one material per slot and shader, built once and then shared by every prop
            // in that slot.
            if (cache[slot] != null) return cache[slot];

            var shader = Shader.Find(shaderName);
            if (shader == null)
            {
                Debug.LogWarning("[VoteCombatStage] " + shaderName + " not found; the props keep their paper edges");
                return null;
            }
            var material = new Material(shader)
            {
                name = shaderName.Substring(shaderName.LastIndexOf('/') + 1) + " " + slot
            };
            // The mask writes this value and the hull tests for it, so they must carry the same
            // slot number.
            material.SetFloat(StencilId, slot);
            if (material.HasProperty(ColorId)) material.SetColor(ColorId, Ink);
            if (material.HasProperty(WobbleId)) material.SetFloat(WobbleId, InkWobble);
            cache[slot] = material;
            return material;
        }

        /// True when the piece or any ancestor up to the prop root is a flame: its name
        /// contains "Flame" or it carries a PapercraftFlameAnimator.
        internal static bool InFlame(Transform piece, Transform root)
        {
            // The walk stops before the root, so the prop root's own name and components are never
            // tested.
            for (var t = piece; t != null && t != root; t = t.parent)
                if (t.name.IndexOf("Flame", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.GetComponent<PapercraftFlameAnimator>() != null)
                    return true;
            return false;
        }

        /// Swaps every flame animator's frames under the root for their inked copies.
        /// Returns how many animators were reconfigured.
        public static int InkFlames(Transform root)
        {
            if (root == null) return 0;

            int touched = 0;
            foreach (var animator in root.GetComponentsInChildren<PapercraftFlameAnimator>(true))
            {
                var frames = animator.Frames;
                if (frames == null || frames.Count == 0) continue;

                var posed = new Mesh[frames.Count];
                bool changed = false;
                for (int i = 0; i < frames.Count; i++)
                {
                    posed[i] = InkedPose(frames[i]);
                    // Only a reference compare: any pose that InkedPose returns unchanged leaves
                    // the flag false.
                    changed |= posed[i] != frames[i];
                }
                if (!changed) continue;

                // The animator keeps its frame rate; only its meshes are swapped.
                animator.Configure(posed, animator.FramesPerSecond);
                touched++;
            }
            return touched;
        }

        static readonly Dictionary<Mesh, Mesh> inkedPoses = new Dictionary<Mesh, Mesh>();

        // How far the outer layer is pulled in towards the inner one, as a share of the
        // gap between their half-extents.
        public const float FlameInkShare = 0.55f;

        public static Mesh InkedPose(Mesh pose)
        {
            // An inked copy is returned as it is; an already inked pose comes from the cache.
            if (pose == null) return null;
            // Passing in a copy returned earlier yields it again, so calling InkFlames twice does
            // not ink twice.
            if (inkedPoses.ContainsValue(pose)) return pose;
            if (inkedPoses.TryGetValue(pose, out var cached) && cached != null) return cached;

            if (!pose.isReadable) return pose;
            var xs = pose.vertices;
            var colors = pose.colors;
            if (xs.Length == 0 || colors.Length != xs.Length) return pose;

            // The bounds of each layer, keyed by the vertices' depth.
            var triBounds = new Dictionary<int, (float minX, float maxX, float minY, float maxY)>();
            for (int i = 0; i < xs.Length; i++)
            {
                // Layers are keyed by depth rounded to thousandths, for example z 0.0124 and
                // 0.0121 both give key 12 and count as one layer.
                int key = Mathf.RoundToInt(xs[i].z * 1000f);
                var v = xs[i];
                triBounds[key] = triBounds.TryGetValue(key, out var b)
                    ? (Mathf.Min(b.minX, v.x), Mathf.Max(b.maxX, v.x), Mathf.Min(b.minY, v.y), Mathf.Max(b.maxY, v.y))
                    : (v.x, v.x, v.y, v.y);
            }
            if (triBounds.Count < 2) return pose; // a one-layer pose

            int outer = 0, innerKey = 0;
            float outerArea = -1, innerArea = -1;
            foreach (var kv in triBounds)
            {
                float area = (kv.Value.maxX - kv.Value.minX) * (kv.Value.maxY - kv.Value.minY);
                // Keeps the largest footprint as the outer layer and the second largest as the
                // inner one. A layer that displaces the outer becomes the new inner.
                if (area > outerArea) { innerArea = outerArea; innerKey = outer; outerArea = area; outer = kv.Key; }
                else if (area > innerArea) { innerArea = area; innerKey = kv.Key; }
            }
            var outerB = triBounds[outer];
            var innerB = triBounds[innerKey];
            // The outer layer is pulled towards the inner layer's centre, not towards its own.
            float cx = (innerB.minX + innerB.maxX) * 0.5f, cy = (innerB.minY + innerB.maxY) * 0.5f;

            // Scale that moves the outer layer's half-extent FlameInkShare of the way
            // towards the inner layer's.
            float Share(float innerHalf, float outerHalf) =>
                outerHalf > 1e-5f ? (innerHalf + FlameInkShare * (outerHalf - innerHalf)) / outerHalf : 1f;

            // The outer half-extent is measured from the inner centre on the farther side. With an
            // inner half of 1 and an outer half of 2, the share is (1 + 0.55 × 1) / 2 = 0.775.
            float shareX = Share((innerB.maxX - innerB.minX) * 0.5f, Mathf.Max(outerB.maxX - cx, cx - outerB.minX));
            float shareY = Share((innerB.maxY - innerB.minY) * 0.5f, Mathf.Max(outerB.maxY - cy, cy - outerB.minY));

            var inked = Object.Instantiate(pose);
            inked.name = pose.name + "_Inked";

            var uvs = new List<Vector4>();
            inked.GetUVs(3, uvs);
            // Alpha is forced to 1 so the recoloured ink layer is opaque.
            var ink = new Color(Ink.r, Ink.g, Ink.b, 1f);
            for (int i = 0; i < xs.Length; i++)
            {
                if (Mathf.RoundToInt(xs[i].z * 1000f) != outer) continue;

                colors[i] = ink;
                // UV channel 3 of outer vertices is set to (0, 0, 0, 1), but only where the mesh
                // already had that channel.
                if (i < uvs.Count) uvs[i] = new Vector4(0f, 0f, 0f, 1f);
                // Vertices move only when both axes shrink. An outer layer no wider than the inner
                // on either axis keeps its shape, but is still recoloured.
                if (shareX > 0f && shareX < 1f && shareY > 0f && shareY < 1f)
                    xs[i] = new Vector3(
                        cx + (xs[i].x - cx) * shareX,
                        cy + (xs[i].y - cy) * shareY,
                        xs[i].z);
            }

            inked.vertices = xs;
            inked.colors = colors;
            if (uvs.Count == xs.Length) inked.SetUVs(3, uvs);
            // Passing false keeps the CPU copy, so the copy stays readable.
            inked.UploadMeshData(false);

            inkedPoses[pose] = inked;
            return inked;
        }
    }
}
