using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A directional key-light shadow map for the papercraft casters. Each frame the casters are
/// drawn into a depth map from the light's direction, and the map, its matrix and its
/// parameters are published as shader globals for the receivers to sample.
/// </summary>
public static class PaperWallShadows
{
    /// <summary>Square resolution of the shadow map.</summary>
    public const int Resolution = 1024;

    /// <summary>
    /// How far beyond the casters the map's depth range extends along the light, so surfaces
    /// behind them still fall inside the map.
    /// </summary>
    public const float Reach = 1.5f;

    /// <summary>Depth bias, passed to the shader as a fraction of the map's depth range.</summary>
    private const float Bias = 0.004f;

    public static bool Drawing { get; private set; }

    private static readonly int MapId = Shader.PropertyToID("_PaperWallShadowMap");
    private static readonly int MatrixId = Shader.PropertyToID("_PaperWallShadowMatrix");
    private static readonly int LightId = Shader.PropertyToID("_PaperWallShadowLight");
    private static readonly int ParamsId = Shader.PropertyToID("_PaperWallShadowParams");

    private static readonly List<MeshRenderer> casters = new List<MeshRenderer>();
    private static CommandBuffer commands;
    private static Material casterMaterial;
    private static RenderTexture map;
    private static Quaternion rotation = Quaternion.identity;
    private static float strength, softness;

    /// <summary>
    /// Set the key light's direction, strength and softness. A positive strength hooks the
    /// shadow pass into the render pipeline; zero unhooks it and turns the sampling off.
    /// </summary>
    public static void Apply(Vector3 lightEuler, float shadowStrength, float shadowSoftness)
    {
        rotation = Quaternion.Euler(lightEuler);
        strength = Mathf.Clamp01(shadowStrength);
        softness = Mathf.Max(0f, shadowSoftness);
        bool drawing = strength > 0f;
        // Zeroing the parameters on every call with no strength keeps receivers off even when the
        // hook state does not change.
        if (!drawing) Shader.SetGlobalVector(ParamsId, Vector4.zero);
        if (drawing == Drawing) return;
        Drawing = drawing;
        // Both handlers are removed before any are added, so repeated toggling never subscribes
        // them twice.
        RenderPipelineManager.beginContextRendering -= Render;
        RenderPipelineManager.endContextRendering -= Release;
        if (drawing)
        {
            RenderPipelineManager.beginContextRendering += Render;
            RenderPipelineManager.endContextRendering += Release;
        }
        // The casters are told to cast their own key shadows only while this pass is off.
        PaperWallShadowCaster.CastKeyShadows(!drawing);
    }

    /// <summary>Stand the light down.</summary>
    public static void Clear() => Apply(Vector3.zero, 0f, 0f);

    /// <summary>
    /// The box the map covers: the renderers' extent in the light's orthonormal frame, squared
    /// up and padded by the margin, with the depth range running from the nearest caster to
    /// the reach beyond the farthest.
    /// </summary>
    public static bool Fit(IReadOnlyList<Renderer> renderers, Quaternion light, float margin,
        out Matrix4x4 view, out Matrix4x4 projection, out Matrix4x4 worldToMap, out float side, out float depth)
    {
        Vector3 right = light * Vector3.right, up = light * Vector3.up, forward = light * Vector3.forward;
        Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
        bool any = false;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            Bounds b = renderer.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 s = new Vector3(Vector3.Dot(corner, right), Vector3.Dot(corner, up), Vector3.Dot(corner, forward));
                lo = Vector3.Min(lo, s);
                hi = Vector3.Max(hi, s);
            }
            any = true;
        }
        // With no usable renderers, outputs are set to identity and zero so the out parameters are
        // always assigned.
        if (!any) { view = projection = worldToMap = Matrix4x4.identity; side = depth = 0f; return false; }

        side = Mathf.Max(hi.x - lo.x, hi.y - lo.y) + 2f * margin;
        // The map's left and bottom are chosen so the squared-up side is centred on the casters'
        // extent; with lo.x 2, hi.x 6 and side 10, the map runs from -1 to 9.
        float cx = (lo.x + hi.x - side) * 0.5f, cy = (lo.y + hi.y - side) * 0.5f;
        float near = lo.z - margin, far = hi.z + Reach + margin;
        depth = far - near;

        // The view matrix has its z axis negated so that camera space looks down negative z, as
        // Unity's view matrices expect, while the light looks down its own forward.
        view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Rotate(Quaternion.Inverse(light));
        projection = Matrix4x4.Ortho(cx, cx + side, cy, cy + side, near, far);
        worldToMap = Matrix4x4.identity;
        worldToMap.SetRow(0, new Vector4(right.x / side, right.y / side, right.z / side, -cx / side));
        worldToMap.SetRow(1, new Vector4(up.x / side, up.y / side, up.z / side, -cy / side));
        // The third row maps the depth range to 0 at near and 1 at far, matching the normalized
        // depth the caster shader writes.
        worldToMap.SetRow(2, new Vector4(forward.x / depth, forward.y / depth, forward.z / depth, -near / depth));
        return true;
    }

    private static void Render(ScriptableRenderContext context, List<Camera> cameras)
    {
        // Any map left from an earlier context this frame is returned before a new one is taken,
        // so at most one temporary is held at a time.
        Release(context, cameras);

        casters.Clear();
        PaperWallShadowCaster.CollectRenderers(casters);

        // The margin adds a small fixed pad to the softness so filtered samples near the edge
        // still land inside the map.
        if (!Fit(casters, rotation, softness + 0.05f, out Matrix4x4 view, out Matrix4x4 projection,
            out Matrix4x4 worldToMap, out float side, out float depth) || !EnsureResources())
        {
            // With no casters or no caster shader, the parameters are zeroed so receivers sample
            // no shadow from a stale map.
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
            return;
        }

        map = RenderTexture.GetTemporary(Descriptor());
        commands.Clear();
        commands.SetRenderTarget(map);
        // Cleared to white, the far end of the depth range, so texels with no caster read as
        // unshadowed.
        commands.ClearRenderTarget(true, true, Color.white);
        commands.SetViewProjectionMatrices(view, projection);
        commands.SetGlobalMatrix(MatrixId, worldToMap);
        foreach (MeshRenderer renderer in casters)
        {
            Mesh mesh = renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            if (mesh == null) continue;
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                commands.DrawRenderer(renderer, casterMaterial, submesh, 0);
        }
        context.ExecuteCommandBuffer(commands);
        commands.Clear();

        Vector3 forward = rotation * Vector3.forward;
        float texel = side / Resolution;
        Shader.SetGlobalTexture(MapId, map);
        Shader.SetGlobalMatrix(MatrixId, worldToMap);
        Shader.SetGlobalVector(LightId, new Vector4(forward.x, forward.y, forward.z, Resolution));
        // Softness goes in as a filter radius in texels, a third of the world softness divided by
        // texel size. With a side of 20 and softness 0.6, that is 0.2 / (20/1024), about 10
        // texels. Bias and reach are divided by depth so the shader compares them in normalized
        // depth.
        Shader.SetGlobalVector(ParamsId, new Vector4(strength, softness / 3f / texel, Bias / depth, Reach / depth));
    }

    private static void Release(ScriptableRenderContext context, List<Camera> cameras)
    {
        if (map == null) return;
        RenderTexture.ReleaseTemporary(map);
        map = null;
    }

    private static bool EnsureResources()
    {
        if (casterMaterial == null)
        {
            Shader shader = Shader.Find("Hidden/Syretec/PaperWallShadowCaster");
            if (shader == null) return false;
            casterMaterial = new Material(shader)
            {
                name = "Paper hung shadow depth",
                hideFlags = HideFlags.HideAndDontSave
            };
        }
        commands ??= new CommandBuffer { name = "Paper hung shadows" };
        return true;
    }

    /// <summary>
    /// Linear depth in a single 16 bit channel: normalized where the device supports it,
    /// half float otherwise.
    /// </summary>
    private static RenderTextureDescriptor Descriptor()
    {
        RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R16)
            ? RenderTextureFormat.R16 : RenderTextureFormat.RHalf;
        return new RenderTextureDescriptor(Resolution, Resolution, format, 16)
        {
            msaaSamples = 1,
            useMipMap = false,
            autoGenerateMips = false
        };
    }
}
