// Stand-in for the Unity engine's UI module (UnityEngine namespace): Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility, UIVertex and friends.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16
    }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    [Flags]
    public enum DrivenTransformProperties
    {
        None = 0, All = -1,
        AnchoredPositionX = 2, AnchoredPositionY = 4, AnchoredPositionZ = 8,
        Rotation = 16, ScaleX = 32, ScaleY = 64, ScaleZ = 128,
        AnchorMinX = 256, AnchorMinY = 512, AnchorMaxX = 1024, AnchorMaxY = 2048,
        SizeDeltaX = 4096, SizeDeltaY = 8192, PivotX = 16384, PivotY = 32768,
        AnchoredPosition = AnchoredPositionX | AnchoredPositionY,
        AnchoredPosition3D = AnchoredPositionX | AnchoredPositionY | AnchoredPositionZ,
        Scale = ScaleX | ScaleY | ScaleZ,
        AnchorMin = AnchorMinX | AnchorMinY,
        AnchorMax = AnchorMaxX | AnchorMaxY,
        Anchors = AnchorMin | AnchorMax,
        SizeDelta = SizeDeltaX | SizeDeltaY,
        Pivot = PivotX | PivotY
    }

    /// <summary>Records which rect properties a driver controls; nothing is locked here.</summary>
    public struct DrivenRectTransformTracker
    {
        private List<(Object driver, RectTransform rect, DrivenTransformProperties props)> entries;

        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties)
        {
            if (entries == null) entries = new List<(Object, RectTransform, DrivenTransformProperties)>();
            entries.Add((driver, rectTransform, drivenProperties));
        }

        public void Clear() { entries?.Clear(); }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero, uv1 = Vector4.zero, uv2 = Vector4.zero, uv3 = Vector4.zero
        };
    }

    /// <summary>
    /// The UI's root: keeps its render settings. A root canvas drawn on the screen drives its own rect as the engine
    /// does: the screen's size over the scale factor, scaled by it, centred on the screen.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; DriveRootRect(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = value; DriveRootRect(); } }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        /// <summary>The top-most Canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;

        private static readonly List<Canvas> s_Canvases = new List<Canvas>();

        internal override void OnAttached()
        {
            base.OnAttached();
            s_Canvases.Add(this);
            DriveRootRect();
        }

        /// <summary>Sizes a root screen-space canvas to the screen (nothing for world-space or nested canvases).</summary>
        internal void DriveRootRect()
        {
            if (m_RenderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            float w = Screen.width, h = Screen.height;
            if (w <= 0f || h <= 0f) return;
            float s = m_ScaleFactor > 0f ? m_ScaleFactor : 1f;
            var size = new Vector2(w / s, h / s);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.localScale != new Vector3(s, s, s)) rt.localScale = new Vector3(s, s, s);
            if (rt.anchoredPosition != new Vector2(w * 0.5f, h * 0.5f)) rt.anchoredPosition = new Vector2(w * 0.5f, h * 0.5f);
        }

        /// <summary>Sizes the root canvases and runs the pending layout rebuilds.</summary>
        public static void ForceUpdateCanvases()
        {
            s_Canvases.RemoveAll(c => c == null);
            foreach (var c in s_Canvases.ToArray()) if (c.isActiveAndEnabled) c.DriveRootRect();
            UnityEngine.UI.LayoutRebuilder.PerformPendingRebuilds();
        }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        private float m_Alpha = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public partial class CanvasRenderer : Component
    {
        private float m_Alpha = 1f;
        private Color m_Color = Color.white;
        private readonly List<Material> m_Materials = new List<Material>();

        /// <summary>
        /// Only stored in this stub; in Unity a culled CanvasRenderer is not drawn.
        /// </summary>
        public bool cull { get; set; }
        public int materialCount { get => m_Materials.Count; set { while (m_Materials.Count < value) m_Materials.Add(null); while (m_Materials.Count > value) m_Materials.RemoveAt(m_Materials.Count - 1); } }

        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) { m_Alpha = alpha; }
        public Color GetColor() => m_Color;
        public void SetColor(Color color) { m_Color = color; }

        /// <summary>Own alpha times the alpha of every CanvasGroup above (stopping at one that ignores parents).</summary>
        public float GetInheritedAlpha()
        {
            float a = m_Alpha;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    a *= g.alpha;
                    if (g.ignoreParentGroups) break;
                }
            }
            return a;
        }

        public Material GetMaterial() => GetMaterial(0);
        public Material GetMaterial(int index) => index >= 0 && index < m_Materials.Count ? m_Materials[index] : null;
        public void SetMaterial(Material material, int index) { if (materialCount <= index) materialCount = index + 1; m_Materials[index] = material; }
        /// <summary>
        /// The texture is ignored in this stub, unlike Unity, whose overload also sets it as the
        /// renderer's texture.
        /// </summary>
        public void SetMaterial(Material material, Texture texture) { SetMaterial(material, 0); }
        /// <summary>
        /// These three do nothing in this stub; in Unity SetTexture and SetMesh give the renderer
        /// what it draws, and Clear empties it.
        /// </summary>
        public void SetTexture(Texture texture) { }
        public void SetMesh(Mesh mesh) { }
        public void Clear() { }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>A screen point to the rect's local space: with no camera (overlay) world space is screen space; with one, the camera's ray meets the rect's plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 world;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            if (cam == null)
            {
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
