/*
 * Turns the meshes a SkeletonGraphic generates into geometry drawn by child MeshRenderers instead
 * of the UI canvas. Initialize changes the Spine mesh settings, hooks the mesh-override events and
 * clears the canvas renderers, so each generated submesh reaches Assign. Assign keeps one child
 * per submesh index and one material per texture, cloned from the paper template, with its grain
 * size set once from MeshUnitsPerTexel. LateUpdate keeps the slot depth spacing matched to the
 * current scale and passes the canvas alpha on as a fade. OnDestroy removes the hooks, restores
 * the settings and destroys the children and materials.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>Draws actual animated mesh faces in papercraft-matched world space.</summary>
[RequireComponent(typeof(SkeletonGraphic))]
public sealed class PapercraftSpineRenderer : MonoBehaviour
{
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int FadeId = Shader.PropertyToID("_Fade");
    private static readonly int PaperTexelId = Shader.PropertyToID("_PaperTexel");

    /// <summary>
    /// Slot depth gap in world units; SlotSpacingForScale divides it by the mesh's world scale, so
    /// the generator, which works in mesh units, yields this gap once scaled.
    /// </summary>
    private const float SlotSpacing = -0.000015f;

    /// <summary>
    /// Parallel lists indexed by submesh: filters[i] and renderers[i] sit on the same child, and
    /// children are only added until OnDestroy removes them all.
    /// </summary>
    private readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
    private readonly List<MeshFilter> filters = new List<MeshFilter>();
    /// <summary>
    /// One clone of the template per texture, shared by every submesh sampling that texture;
    /// printed holds the clones whose grain texel size is already set.
    /// </summary>
    private readonly Dictionary<Texture, Material> materials = new Dictionary<Texture, Material>();
    private readonly HashSet<Material> printed = new HashSet<Material>();
    private SkeletonGraphic source;
    private Material template;
    private MaterialPropertyBlock block;
    private MeshGenerator.Settings originalSettings;
    /// <summary>
    /// Absolute x of the world scale, read once in Initialize; the grain size uses this value,
    /// while the slot spacing rereads the scale every frame.
    /// </summary>
    private float paperScale;
    /// <summary>
    /// Scratch buffers shared by all instances and refilled on each MeshUnitsPerTexel call, so
    /// measuring a mesh allocates no new lists.
    /// </summary>
    private static readonly List<Vector3> Positions = new List<Vector3>();
    private static readonly List<Vector2> Coordinates = new List<Vector2>();
    private static readonly List<int> Triangles = new List<int>();

    public bool IsRendering => source != null;

    public void Initialize(Material paper)
    {
        // A second call is ignored, so originalSettings is never overwritten with already modified
        // settings.
        if (IsRendering) return;
        template = paper;
        source = GetComponent<SkeletonGraphic>();
        paperScale = Mathf.Abs(transform.lossyScale.x);
        originalSettings = source.MeshGenerator.settings;
        var settings = originalSettings;
        // The generator emits normals and tint-black data and stops premultiplying vertex colors;
        // canvas-group alpha is instead passed as _Fade in LateUpdate.
        settings.addNormals = true;
        settings.pmaVertexColors = false;
        settings.canvasGroupCompatible = false;
        settings.tintBlack = true;
        settings.zSpacing = SlotSpacingForScale();
        source.MeshGenerator.settings = settings;
        // From here on the generated meshes reach AssignSingle or AssignMultiple instead of the
        // canvas.
        source.AssignMeshOverrideSingleRenderer += AssignSingle;
        source.AssignMeshOverrideMultipleRenderers += AssignMultiple;
        // Clearing removes what the UI had already drawn, and UpdateMesh regenerates at once so
        // the children are filled without waiting for the next skeleton change.
        source.canvasRenderer.Clear();
        foreach (var renderer in source.canvasRenderers) renderer.Clear();
        source.UpdateMesh();
    }

    /// <summary>
    /// Example: lossyScale.x 0.01 and MeshScale 1 give -0.000015 / 0.01 = -0.0015 mesh units; the
    /// 0.0001 floor keeps a zero scale from dividing by zero.
    /// </summary>
    private float SlotSpacingForScale()
        => SlotSpacing / Mathf.Max(0.0001f, Mathf.Abs(transform.lossyScale.x) * source.MeshScale);

    private void AssignSingle(Mesh mesh, Material material, Texture texture)
    {
        Assign(0, mesh, texture);
        // Children left from an earlier frame with more submeshes are hidden.
        Trim(1);
    }

    private void AssignMultiple(int count, Mesh[] meshes, Material[] sourceMaterials, Texture[] textures)
    {
        for (var i = 0; i < count; i++) Assign(i, meshes[i], textures[i]);
        Trim(count);
    }

    private void Assign(int index, Mesh mesh, Texture texture)
    {
        while (renderers.Count <= index)
        {
            var child = new GameObject("Animated paper surface " + index);
            child.layer = 0;
            child.transform.SetParent(transform, false);
            filters.Add(child.AddComponent<MeshFilter>());
            var renderer = child.AddComponent<MeshRenderer>();
            // Two-sided shadow casting makes the flat faces cast shadows whichever side faces the
            // light.
            renderer.shadowCastingMode = ShadowCastingMode.TwoSided;
            renderers.Add(renderer);
        }
        // With no texture the child exists but keeps whatever mesh, material and enabled state it
        // already had.
        if (texture == null) return;
        if (!materials.TryGetValue(texture, out var material))
        {
            // Each clone sets alpha clipping at cutoff 0.25 and a _Cull value of 0, which in
            // Unity's CullMode means no face is culled.
            material = new Material(template);
            material.SetTexture(BaseMapId, texture);
            material.SetFloat("_SpineTint", 1f);
            material.SetFloat("_AlphaClip", 1f);
            material.SetFloat("_Cutoff", 0.25f);
            material.SetFloat("_Cull", 0f);
            material.SetTextureScale(BaseMapId, Vector2.one);
            material.SetTextureOffset(BaseMapId, Vector2.zero);
            materials.Add(texture, material);
        }
        // A measurement that returns 0 leaves the material unmarked, so the next mesh with this
        // texture tries again.
        if (!printed.Contains(material)) PrintGrain(material, mesh, texture);
        // Bounds are recomputed from this frame's vertices so the renderer's culling box follows
        // the animated pose.
        mesh.RecalculateBounds();
        filters[index].sharedMesh = mesh;
        renderers[index].sharedMaterial = material;
        renderers[index].enabled = true;
    }

    private void Trim(int count)
    {
        // Surplus renderers are disabled, not destroyed, so they are reused when more submeshes
        // return.
        for (var i = count; i < renderers.Count; i++) renderers[i].enabled = false;
    }

    void PrintGrain(Material material, Mesh mesh, Texture texture)
    {
        // The mesh area against its spritesheet UV area gives the texel scale, so differently
        // shaped meshes print the same grain.
        var units = MeshUnitsPerTexel(mesh, texture);
        if (units <= 0f) return;
        // Multiplying by paperScale turns mesh units into world units at the scale captured in
        // Initialize.
        material.SetFloat(PaperTexelId, units * paperScale);
        printed.Add(material);
    }

    /// <summary>
    /// Both sums are twice the triangle areas (cross product length and 2D determinant), so the
    /// halves cancel; scaling the UV sum by width times height gives texel area, and the square
    /// root of world area per texel is a length. Example: 1 square unit covering UV area 0.01 of a
    /// 100x100 texture spans 100 texels, so sqrt(1/100) = 0.1 units per texel.
    /// </summary>
    public static float MeshUnitsPerTexel(Mesh mesh, Texture texture)
    {
        if (mesh == null || texture == null) return 0f;
        mesh.GetVertices(Positions);
        mesh.GetUVs(0, Coordinates);
        // A null input or a mesh without one UV per vertex yields 0, which PrintGrain treats as no
        // measurement.
        if (Coordinates.Count != Positions.Count) return 0f;
        var world = 0.0; var uv = 0.0;
        for (var s = 0; s < mesh.subMeshCount; s++)
        {
            mesh.GetTriangles(Triangles, s);
            // The t + 2 < Count test skips any trailing incomplete triangle.
            for (var t = 0; t + 2 < Triangles.Count; t += 3)
            {
                var p = Positions[Triangles[t]]; var u = Coordinates[Triangles[t]];
                world += Vector3.Cross(Positions[Triangles[t + 1]] - p, Positions[Triangles[t + 2]] - p).magnitude;
                var du = Coordinates[Triangles[t + 1]] - u; var dv = Coordinates[Triangles[t + 2]] - u;
                uv += Mathf.Abs(du.x * dv.y - du.y * dv.x);
            }
        }
        uv *= (double)texture.width * texture.height;
        // The negated comparison returns 0 for a NaN sum as well as for zero.
        return !(uv > 0d) ? 0f : Mathf.Sqrt((float)(world / uv));
    }

    private void LateUpdate()
    {
        if (!IsRendering) return;
        // zSpacing is recomputed each frame because the world scale or MeshScale can change after
        // Initialize.
        var settings = source.MeshGenerator.settings;
        settings.zSpacing = SlotSpacingForScale();
        source.MeshGenerator.settings = settings;
        block ??= new MaterialPropertyBlock();
        // One shared block carries the canvas's inherited alpha, so canvas-group fading still
        // fades the child renderers.
        block.SetFloat(FadeId, source.canvasRenderer.GetInheritedAlpha());
        foreach (var renderer in renderers) renderer.SetPropertyBlock(block);
    }

    private void OnDestroy()
    {
        if (source != null)
        {
            source.AssignMeshOverrideSingleRenderer -= AssignSingle;
            source.AssignMeshOverrideMultipleRenderers -= AssignMultiple;
            // Restoring the saved settings and regenerating while active hands the mesh back to
            // the canvas renderers.
            source.MeshGenerator.settings = originalSettings;
            if (source.isActiveAndEnabled) source.UpdateMesh();
            source = null;
        }
        foreach (var renderer in renderers) if (renderer != null) Destroy(renderer.gameObject);
        // These materials were made with new Material here, so they are destroyed along with the
        // child objects.
        foreach (var material in materials.Values) Destroy(material);
        renderers.Clear(); filters.Clear(); materials.Clear(); printed.Clear();
    }
}
