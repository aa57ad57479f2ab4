// Stand-in for uGUI's graphics (UnityEngine.UI): Graphic, MaskableGraphic, Image, RawImage, VertexHelper, mesh effects, masks, CanvasScaler, GraphicRaycaster.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    /// <summary>Collects the vertices and triangles a graphic would draw.</summary>
    public partial class VertexHelper : IDisposable
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector4> m_Uv0S = new List<Vector4>();
        private readonly List<Vector4> m_Uv1S = new List<Vector4>();
        private readonly List<Vector4> m_Uv2S = new List<Vector4>();
        private readonly List<Vector4> m_Uv3S = new List<Vector4>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Vector4> m_Tangents = new List<Vector4>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0S.Clear(); m_Uv1S.Clear(); m_Uv2S.Clear(); m_Uv3S.Clear();
            m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }

        public void Dispose() { Clear(); }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i];
            vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0S[i];
            vertex.uv1 = m_Uv1S[i];
            vertex.uv2 = m_Uv2S[i];
            vertex.uv3 = m_Uv3S[i];
            vertex.normal = m_Normals[i];
            vertex.tangent = m_Tangents[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Positions[i] = vertex.position;
            m_Colors[i] = vertex.color;
            m_Uv0S[i] = vertex.uv0;
            m_Uv1S[i] = vertex.uv1;
            m_Uv2S[i] = vertex.uv2;
            m_Uv3S[i] = vertex.uv3;
            m_Normals[i] = vertex.normal;
            m_Tangents[i] = vertex.tangent;
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0S.Add(uv0);
            m_Uv1S.Add(uv1);
            m_Uv2S.Add(uv2);
            m_Uv3S.Add(uv3);
            m_Normals.Add(normal);
            m_Tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => AddVert(position, color, uv0, Vector4.zero, UIVertex.simpleVert.normal, UIVertex.simpleVert.tangent);

        public void AddVert(UIVertex v) => AddVert(v.position, v.color, v.uv0, v.uv1, v.uv2, v.uv3, v.normal, v.tangent);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices)
            {
                var v = new UIVertex();
                PopulateUIVertex(ref v, i);
                stream.Add(v);
            }
        }

        /// <summary>
        /// Empty in this stub, so the mesh is left untouched; in uGUI this writes the collected
        /// vertices and indices into the mesh.
        /// </summary>
        public void FillMesh(Mesh mesh) { }
    }

    /// <summary>A UI element that would draw: keeps its colour, material and raycast flag; builds its mesh when rebuilt.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        private static Texture2D s_White;
        private static Material s_DefaultUI;

        protected static Texture2D s_WhiteTexture => s_White ??= new Texture2D(4, 4);
        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default"));

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;

        private RectTransform m_RectTransform;
        private CanvasRenderer m_CanvasRenderer;
        protected bool m_VertsDirty = true;
        protected bool m_MaterialDirty = true;
        private Coroutine m_ColorTween;
        private Coroutine m_AlphaTween;

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        /// <summary>
        /// Stays -1 in this stub; in uGUI depth comes from the canvas renderer's absolute depth
        /// once the graphic is drawn.
        /// </summary>
        public int depth { get; private set; } = -1;

        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = GetComponent<RectTransform>());
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } }
        }

        public virtual Material materialForRendering
        {
            get
            {
                var m = material;
                foreach (var c in GetComponents<Component>())
                    if (c is IMaterialModifier mod && (!(c is Behaviour b) || b.isActiveAndEnabled)) m = mod.GetModifiedMaterial(m);
                return m;
            }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (IsActive() && rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        /// <summary>
        /// Only sets a flag here, so nothing rebuilds until Rebuild is called by hand; uGUI also
        /// registers the graphic with the canvas update registry.
        /// </summary>
        public virtual void SetVerticesDirty() { m_VertsDirty = true; }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }
        protected override void OnTransformParentChanged() { SetAllDirty(); }
        protected override void OnCanvasHierarchyChanged() { }

        /// <summary>Builds the mesh (OnPopulateMesh, then every mesh modifier) and hands the material on, as a canvas rebuild would.</summary>
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
        }

        protected virtual void UpdateMaterial()
        {
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
        }

        /// <summary>
        /// Only counts the resulting vertices in this stub; uGUI fills a mesh and hands it to the
        /// canvas renderer.
        /// </summary>
        protected virtual void UpdateGeometry()
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                foreach (var c in GetComponents<Component>())
                    if (c is IMeshModifier mod && (!(c is Behaviour b) || b.isActiveAndEnabled)) mod.ModifyMesh(vh);
                lastVertexCount = vh.currentVertCount;
            }
        }

        /// <summary>How many vertices the last rebuild made.</summary>
        public int lastVertexCount { get; private set; }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;
        /// <summary>
        /// Returns the point unchanged here; uGUI snaps it to whole pixels when the canvas is pixel
        /// perfect.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) => point;

        public virtual void SetNativeSize() { }

        /// <summary>
        /// Only checks active and enabled in this stub; uGUI also honours canvas groups and any
        /// raycast filters on the object.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
            => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha) return;
            Color from = canvasRenderer.GetColor();
            Color to = targetColor;
            if (!useRGB) to = new Color(from.r, from.g, from.b, targetColor.a);
            else if (!useAlpha) to = new Color(targetColor.r, targetColor.g, targetColor.b, from.a);
            if (m_ColorTween != null) { StopCoroutine(m_ColorTween); m_ColorTween = null; }
            if (duration <= 0f || !isActiveAndEnabled) { canvasRenderer.SetColor(to); return; }
            m_ColorTween = StartCoroutine(Fade(duration, ignoreTimeScale, t => canvasRenderer.SetColor(Color.Lerp(from, to, t))));
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            float from = canvasRenderer.GetAlpha();
            if (m_AlphaTween != null) { StopCoroutine(m_AlphaTween); m_AlphaTween = null; }
            if (duration <= 0f || !isActiveAndEnabled) { canvasRenderer.SetAlpha(alpha); return; }
            m_AlphaTween = StartCoroutine(Fade(duration, ignoreTimeScale, t => canvasRenderer.SetAlpha(Mathf.Lerp(from, alpha, t))));
        }

        private static IEnumerator Fade(float duration, bool ignoreTimeScale, Action<float> apply)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                apply(Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            apply(1f);
        }
    }

    public abstract partial class MaskableGraphic : Graphic, IMaterialModifier
    {
        [SerializeField] private bool m_Maskable = true;
        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
        public bool isMaskingGraphic { get; set; }
        /// <summary>
        /// Returns the material unchanged here; uGUI swaps in a stencil material when the graphic
        /// sits under a mask.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    /// <summary>Shows a sprite; keeps its sprite, type, fill and aspect settings.</summary>
    public partial class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] private Sprite m_Sprite;
        private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private bool m_UseSpriteMesh;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { m_FillMethod = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillClockwise { get => m_FillClockwise; set { m_FillClockwise = value; SetVerticesDirty(); } }
        public int fillOrigin { get => m_FillOrigin; set { m_FillOrigin = value; SetVerticesDirty(); } }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set { m_UseSpriteMesh = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;

        /// <summary>The sprite's pixels per unit over the canvas's reference pixels per unit.</summary>
        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = overrideSprite != null ? overrideSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float refPpu = c != null ? c.referencePixelsPerUnit : 100f;
                return refPpu > 0f ? spritePpu / refPpu : spritePpu / 100f;
            }
        }

        public override Texture mainTexture
        {
            get
            {
                var s = overrideSprite;
                if (s != null) return s.texture;
                var m = material;
                return m != null && m.mainTexture != null ? m.mainTexture : s_WhiteTexture;
            }
        }

        public override void SetNativeSize()
        {
            var s = overrideSprite;
            if (s == null) return;
            float ppu = pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredWidth
        {
            get
            {
                var s = overrideSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.x + s.border.z) / (pixelsPerUnit * pixelsPerUnitMultiplier);
                return s.rect.width / pixelsPerUnit;
            }
        }
        public virtual float preferredHeight
        {
            get
            {
                var s = overrideSprite;
                if (s == null) return 0f;
                if (type == Type.Sliced || type == Type.Tiled) return (s.border.y + s.border.w) / (pixelsPerUnit * pixelsPerUnitMultiplier);
                return s.rect.height / pixelsPerUnit;
            }
        }
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set { if (m_Texture != value) { m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } } }
        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture != null ? m_Texture : (material != null && material.mainTexture != null ? material.mainTexture : s_WhiteTexture);

        public override void SetNativeSize()
        {
            var t = mainTexture;
            if (t == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(t.width * uvRect.width, t.height * uvRect.height);
        }
    }

    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        private Graphic m_Graphic;
        protected Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());

        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public partial class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] private bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        /// <summary>Adds a copy of the mesh shifted by the distance and tinted, under the original.</summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            var shadow = new List<UIVertex>(stream.Count);
            foreach (var v in stream)
            {
                var s = v;
                s.position = v.position + new Vector3(effectDistance.x, effectDistance.y, 0f);
                var c = effectColor;
                if (useGraphicAlpha) c.a *= v.color.a / 255f;
                s.color = c;
                shadow.Add(s);
            }
            shadow.AddRange(stream);
            vh.Clear();
            for (int i = 0; i < shadow.Count; i++) vh.AddVert(shadow[i]);
            for (int i = 0; i + 2 < shadow.Count; i += 3) vh.AddTriangle(i, i + 1, i + 2);
        }
    }

    public partial class Outline : Shadow
    {
    }

    public partial class Mask : UIBehaviour, IMaterialModifier
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;
        private Graphic m_Graphic;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
        public Graphic graphic => m_Graphic != null ? m_Graphic : (m_Graphic = GetComponent<Graphic>());
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        /// <summary>
        /// Returns the material unchanged in this stub; uGUI builds stencil materials so that
        /// children are masked.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    public partial class RectMask2D : UIBehaviour
    {
        [SerializeField] private Vector4 m_Padding;
        [SerializeField] private Vector2Int m_Softness;
        public Vector4 padding { get => m_Padding; set => m_Padding = value; }
        public Vector2Int softness { get => m_Softness; set => m_Softness = new Vector2Int(Mathf.Max(0, value.x), Mathf.Max(0, value.y)); }
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
    }

    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ScaleFactor = 1f;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100f;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Handle(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set { m_ReferencePixelsPerUnit = value; Handle(); } }

        protected override void OnEnable() { base.OnEnable(); Handle(); }

        protected virtual void Update() { Handle(); }

        /// <summary>Sets the canvas scale from the screen size the way the chosen mode says.</summary>
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            float scale = m_ScaleFactor;
            // ConstantPhysicalSize falls through to the fixed scale factor here, whereas uGUI
            // derives the scale from screen DPI.
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0f && m_ReferenceResolution.y > 0f)
            {
                float w = Screen.width, h = Screen.height;
                if (w > 0f && h > 0f)
                {
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.MatchWidthOrHeight:
                            float lw = Mathf.Log(w / m_ReferenceResolution.x, 2f);
                            float lh = Mathf.Log(h / m_ReferenceResolution.y, 2f);
                            scale = Mathf.Pow(2f, Mathf.Lerp(lw, lh, m_MatchWidthOrHeight));
                            break;
                        case ScreenMatchMode.Expand:
                            scale = Mathf.Min(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                            break;
                        case ScreenMatchMode.Shrink:
                            scale = Mathf.Max(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                            break;
                    }
                }
            }
            if (!Mathf.Approximately(canvas.scaleFactor, scale)) canvas.scaleFactor = scale;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
            canvas.DriveRootRect();
        }
    }

    /// <summary>Finds the raycast-target graphics under a screen point on its canvas.</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;

        public override Camera eventCamera
        {
            get
            {
                var c = GetComponent<Canvas>();
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera;
            }
        }

        /// <summary>
        /// ignoreReversedGraphics and blockingObjects are never read in this stub, unlike uGUI,
        /// which skips back-facing graphics and checks blocking 2D and 3D objects.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cam = eventCamera;
            var hits = new List<Graphic>();
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                if (!BlockedByGroup(g) && Contains(g.rectTransform, eventData.position, cam) && g.Raycast(eventData.position, cam)) hits.Add(g);
            }
            // Children draw after parents and later siblings after earlier ones: the last drawn is hit first.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = hits[i].gameObject,
                    module = this,
                    depth = i,
                    index = resultAppendList.Count,
                    screenPosition = eventData.position
                });
            }
        }

        private static bool Contains(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local)) return false;
            return rect.rect.Contains(local);
        }

        private static bool BlockedByGroup(Graphic g)
        {
            for (var t = g.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts) return true;
                    if (group.ignoreParentGroups) break;
                }
            }
            return false;
        }
    }
}
