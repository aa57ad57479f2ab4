/*
 * Sets up a camera like the gameplay overview camera: fixed lens and clip planes, URP
 * post-processing, the rig pose computed from the grid centre, a global volume using the shared
 * room art profile, a vignette and tilt-shift. ExecuteAlways lets this run in edit mode as well.
 * Attach is the entry point. Build reuses any Camera, Volume or tilt-shift component already on
 * the object, so calling Attach again reconfigures the same components instead of adding new ones.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Editor-visible Labyrinth preview camera. It reuses the gameplay camera
/// setup (post-processing, overview rig pose, vignette, tilt-shift).
/// </summary>
[ExecuteAlways]
public sealed class LabyrinthPreviewCamera : MonoBehaviour
{
    public const string ObjectName = "PreviewCamera";

    /// <summary>
    /// Serialized so the references persist with the object, but hidden from the inspector.
    /// </summary>
    [SerializeField, HideInInspector] private Camera previewCamera;
    [SerializeField, HideInInspector] private Volume volume;

    public Camera Camera => previewCamera;
    public Volume Volume => volume;

    /// <summary>
    /// Returns null for a null host. Otherwise it gets or adds the component and runs the full
    /// build on every call.
    /// </summary>
    public static LabyrinthPreviewCamera Attach(GameObject host, Vector3 gridCenter,
        float backWallLift = 0f, float backWallDepth = 0f)
    {
        if (host == null)
            return null;

        var preview = host.GetComponent<LabyrinthPreviewCamera>();
        if (preview == null)
            preview = host.AddComponent<LabyrinthPreviewCamera>();
        preview.Build(gridCenter, backWallLift, backWallDepth);
        return preview;
    }

    private void Build(Vector3 gridCenter, float backWallLift, float backWallDepth)
    {
        var camera = GetComponent<Camera>();
        if (camera == null)
            camera = gameObject.AddComponent<Camera>();
        previewCamera = camera;
        // The MainCamera tag is what Camera.main looks for.
        gameObject.tag = "MainCamera";

        // Solid black background.
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.black;
        camera.nearClipPlane = 1f;
        camera.farClipPlane = 100f;
        camera.fieldOfView = 33f;
        // Renders every layer except UI.
        camera.cullingMask = ~(1 << LayerMask.NameToLayer("UI"));

        UniversalAdditionalCameraData data = GridCameraPostProcessing.ConfigureCamera(camera);
        GridCameraController.ComputeOverviewRigPose(gridCenter, out Vector3 rigPosition, out Quaternion rigRotation,
            backWallLift, backWallDepth);
        transform.SetPositionAndRotation(rigPosition, rigRotation);

        if (volume == null)
            volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.weight = 1f;
        var art = PapercraftRoomAssets.Load();
        // If the art asset does not load, the profile is null and the volume has no effect.
        volume.sharedProfile = art != null ? art.postProcessing : null;
        // Adds this object's own layer to the camera's volume mask so the camera picks up the
        // volume created here.
        data.volumeLayerMask |= 1 << gameObject.layer;

        GridCameraVignette.Attach(camera);
        var tiltShift = GetComponent<GridCameraTiltShift>();
        if (tiltShift == null)
            tiltShift = gameObject.AddComponent<GridCameraTiltShift>();
        tiltShift.InitializeForPreview();
    }
}
