// Stand-in for the Unity engine: Camera (projection math for world/viewport/screen points, settings kept, renders nothing) and Light (settings kept).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4, Pyramid = 5, Box = 6, Tube = 7, Global = 8 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }
    public enum TransparencySortMode { Default = 0, Perspective = 1, Orthographic = 2, CustomAxis = 3 }

    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        private float? aspectOverride;
        private Rect viewportRect = new Rect(0f, 0f, 1f, 1f);

        internal override void OnAttached()
        {
            base.OnAttached();
            lock (cameras) cameras.Add(this);
        }

        internal override void OnDestroyedByEngine()
        {
            lock (cameras) cameras.Remove(this);
            base.OnDestroyedByEngine();
        }

        private static List<Camera> Live()
        {
            var result = new List<Camera>();
            lock (cameras)
            {
                cameras.RemoveAll(c => !c);
                foreach (Camera c in cameras)
                    if (c.isActiveAndEnabled) result.Add(c);
            }
            result.Sort((a, b) => a.depth.CompareTo(b.depth));
            return result;
        }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Live())
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>
        /// Unity returns the camera that is rendering at that moment, such as during its render
        /// callbacks; this stub always returns null.
        /// </summary>
        public static Camera current => null;
        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count;

        public static int GetAllCameras(Camera[] result)
        {
            List<Camera> live = Live();
            int n = Math.Min(result.Length, live.Count);
            for (int i = 0; i < n; i++) result[i] = live[i];
            return n;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public OpaqueSortMode opaqueSortMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);
        public int targetDisplay { get; set; }
        public int RenderCount { get; private set; }

        public Rect rect { get => viewportRect; set => viewportRect = value; }

        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                return new Rect(viewportRect.x * w, viewportRect.y * h, viewportRect.width * w, viewportRect.height * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                viewportRect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        private float TargetWidth => targetTexture != null ? targetTexture.width : Math.Max(1, Screen.width);
        private float TargetHeight => targetTexture != null ? targetTexture.height : Math.Max(1, Screen.height);

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        /// <summary>Width over height of the view (from the target) unless set.</summary>
        public float aspect
        {
            get
            {
                if (aspectOverride.HasValue) return aspectOverride.Value;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => aspectOverride = value;
        }

        public void ResetAspect() => aspectOverride = null;

        private Matrix4x4? projectionOverride;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projectionOverride.HasValue) return projectionOverride.Value;
                if (orthographic)
                {
                    float hh = orthographicSize, hw = orthographicSize * aspect;
                    return Matrix4x4.Ortho(-hw, hw, -hh, hh, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => projectionOverride = value;
        }

        public void ResetProjectionMatrix() => projectionOverride = null;

        /// <summary>World to camera space (camera looks down -z, as in the engine's view matrix).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Transform t = transform;
                Matrix4x4 camToWorld = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camToWorld.inverse;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) > 1e-7f ? clip.w : 1e-7f;
            // The z of the result is the distance in front of the camera, in world units.
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        /// <summary>
        /// Unity maps viewport points through the camera's real projection matrix. This stub builds
        /// the point from fieldOfView or orthographicSize, so a projectionMatrix that was set is
        /// ignored here, though WorldToViewportPoint uses it.
        /// </summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float distance = position.z;
            Vector3 view;
            if (orthographic)
            {
                float hh = orthographicSize, hw = orthographicSize * aspect;
                view = new Vector3((position.x * 2f - 1f) * hw, (position.y * 2f - 1f) * hh, -distance);
            }
            else
            {
                float tanHalf = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                view = new Vector3((position.x * 2f - 1f) * tanHalf * aspect * distance, (position.y * 2f - 1f) * tanHalf * distance, -distance);
            }
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        /// <summary>Nothing is drawn: the target keeps what it held.</summary>
        public void Render() => RenderCount++;

        /// <summary>
        /// Unity copies every camera setting and the GameObject layer. This stub copies only the
        /// fields below, so layer, eventMask, targetDisplay, the sort modes, occlusion culling and
        /// dynamic resolution are left as they were.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            viewportRect = other.viewportRect;
            aspectOverride = other.aspectOverride;
            projectionOverride = other.projectionOverride;
            if (transform != null && other.transform != null)
            {
                transform.position = other.transform.position;
                transform.rotation = other.transform.rotation;
            }
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
    }
}
