using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A quad parented to a camera that always fills the camera's near plane, so a
/// full-screen material on it effectively renders over everything the camera shows.
///
/// The quad is re-fit to the frustum every LateUpdate and, under URP, again in
/// <see cref="RenderPipelineManager.beginCameraRendering"/>, so it tracks
/// FOV / aspect / near-clip changes without listening for individual events.
/// </summary>
public class CameraFrustumQuad : MonoBehaviour
{
    // Clears the near plane so the quad is never clipped away by floating-point
    // rounding when it's sitting dead on that plane.
    public const float NearMargin = 0.05f;

    private Camera targetCamera;
    private Material material;

    public Material Material => material;

    // Builds a quad under the given camera with its own material instance
    // created from the shader.
    public static CameraFrustumQuad Attach(Camera camera, Shader shader, string objectName)
    {
        // Returns null without creating anything when the camera or shader is missing.
        if (camera == null || shader == null) return null;

        var go = new GameObject(objectName);
        // worldPositionStays is false, so the local pose is relative to the camera and
        // FitToFrustum can place the quad along the camera's local +Z.
        go.transform.SetParent(camera.transform, false);
        go.transform.localRotation = Quaternion.identity;

        var instance = go.AddComponent<CameraFrustumQuad>();
        instance.targetCamera = camera;
        // The material is owned by this component and destroyed in OnDestroy.
        instance.material = new Material(shader) { name = objectName };
        instance.BuildQuad();

        return instance;
    }

    private void BuildQuad()
    {
        var mesh = new Mesh { name = gameObject.name + "Quad" };
        // A unit quad centered on the origin, so localScale equals its size in camera units.
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(-0.5f,  0.5f, 0f),
            new Vector3( 0.5f,  0.5f, 0f),
            new Vector3( 0.5f, -0.5f, 0f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(1f, 0f),
        };
        // Winding 0-1-2, 0-2-3 faces the quad toward the camera looking down +Z.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();

        var meshFilter = gameObject.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = mesh;

        var renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Fitting once here means the quad is sized correctly before its first LateUpdate.
        FitToFrustum();
    }

    private void OnEnable()
    {
        // No-ops under the built-in RP, but harmless to always subscribe.
        RenderPipelineManager.beginCameraRendering += BeforeRendering;
    }

    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= BeforeRendering;
    }

    private void LateUpdate()
    {
        // Catches any camera property change since the last frame — the built-in RP
        // fires no callback to piggy-back on.
        FitToFrustum();
    }

    private void BeforeRendering(ScriptableRenderContext context, Camera camera)
    {
        // Fitting again right before this camera renders keeps the quad aligned
        // for a camera changed after LateUpdate.
        if (camera == targetCamera) FitToFrustum();
    }

    private void FitToFrustum()
    {
        if (targetCamera == null) return;

        float distance = targetCamera.nearClipPlane + NearMargin;
        // Frustum height at the given distance. Example: FOV 60, near 0.3 gives distance 0.35 and
        // height 2·0.35·tan30° ≈ 0.404.
        float height = 2f * distance * Mathf.Tan(targetCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float width = height * targetCamera.aspect;

        // 2% overscan so the quad never exposes an uncovered edge.
        transform.localPosition = new Vector3(0f, 0f, distance);
        // Z scale stays 1 because the mesh is flat.
        transform.localScale = new Vector3(width * 1.02f, height * 1.02f, 1f);
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
        var meshFilter = GetComponent<MeshFilter>();
        // The mesh was created in BuildQuad and belongs to this object, so it is destroyed with
        // the object.
        if (meshFilter != null && meshFilter.sharedMesh != null) Destroy(meshFilter.sharedMesh);
    }
}
