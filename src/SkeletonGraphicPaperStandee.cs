using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A paper-standee backing for a <see cref="SkeletonGraphic"/>. A sibling <see cref="MaskableGraphic"/>
/// follows the live rig, copies its rendered silhouette, draws it into a small render target and
/// composites a keylined card behind the artwork.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class SkeletonGraphicPaperStandee : MaskableGraphic
{
    public const string ShaderName = "Hidden/Syretec/PaperStandee";

    const string BackingName = "Paper standee";
    static Shader backingShader;

    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int KeylineColorId = Shader.PropertyToID("_KeylineColor");
    static readonly int PopId = Shader.PropertyToID("_Pop");
    static readonly int GrowId = Shader.PropertyToID("_Grow");
    static readonly int LiftId = Shader.PropertyToID("_Lift");
    static readonly int KeylineId = Shader.PropertyToID("_Keyline");
    static readonly int KeylineSlantId = Shader.PropertyToID("_KeylineSlant");
    static readonly int KeylineWanderId = Shader.PropertyToID("_KeylineWander");
    static readonly int SwellId = Shader.PropertyToID("_Swell");
    static readonly int SwellFrequencyId = Shader.PropertyToID("_SwellFrequency");
    static readonly int CutSeedId = Shader.PropertyToID("_CutSeed");
    static readonly int FacingId = Shader.PropertyToID("_Facing");
    static readonly int FilletId = Shader.PropertyToID("_Fillet");
    static readonly int FieldSizeId = Shader.PropertyToID("_FieldSize");

    SkeletonGraphic source;
    readonly PaperStandeeSilhouette silhouette = new PaperStandeeSilhouette();
    PaperStandeeField field;
    Material backingMaterial;
    Color fill = Color.white;
    Color keyline = Color.black;
    bool hiddenWithRig;
    float pop;
    float cutSeed;
    float facing = 1f;

    public SkeletonGraphic Source => source;
    /// <summary>
    /// Values outside 0 to 1.25 are clamped; every setter pushes values to the material at once.
    /// </summary>
    public float Pop { get => pop; set { pop = Mathf.Clamp(value, 0f, 1.25f); ApplyMaterial(); } }
    public Color Fill { get => fill; set { fill = value; ApplyMaterial(); } }
    public Color Keyline { get => keyline; set { keyline = value; ApplyMaterial(); } }
    public PaperStandeeShape.FieldLayout Layout { get; private set; }

    /// <summary>Vertices in the copied silhouette.</summary>
    public int SilhouetteVertices => silhouette.Vertices;

    /// <summary>Effect vertices excluded from the silhouette.</summary>
    public int EffectVertices => silhouette.EffectVertices;

    /// <summary>The coarse render target.</summary>
    public RenderTexture Field => field?.Texture;

    /// <summary>Completed field renders.</summary>
    public int FieldDraws { get; private set; }

    public static SkeletonGraphicPaperStandee Attach(SkeletonGraphic graphic)
    {
        if (graphic == null) return null;

        // Never stack a second sibling under the rig.
        var parent = graphic.transform.parent;
        // Searches the whole parent subtree, inactive included, so a hidden earlier standee is
        // reused.
        if (parent != null)
            foreach (var existing in parent.GetComponentsInChildren<SkeletonGraphicPaperStandee>(true))
                if (existing.source == graphic) return existing;

        var shader = BackingShader();
        var field = shader != null ? PaperStandeeField.Create() : null;
        // Without the shader no field is made and no object is created.
        if (field == null) return null;

        var go = new GameObject(BackingName, typeof(RectTransform), typeof(LayoutElement));
        // Ignoring layout keeps a layout group from moving or sizing the card; Follow places it
        // instead.
        go.GetComponent<LayoutElement>().ignoreLayout = true;
        go.layer = graphic.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.SetSiblingIndex(graphic.transform.GetSiblingIndex());

        var standee = go.AddComponent<SkeletonGraphicPaperStandee>();
        standee.raycastTarget = false;
        standee.field = field;
        // A private copy, so the shared shader asset's defaults stay untouched.
        standee.backingMaterial = new Material(shader)
        {
            name = BackingName,
            hideFlags = HideFlags.DontSave,
        };
        standee.material = standee.backingMaterial;
        standee.Bind(graphic);
        PaperStandeeRigWatch.Watch(graphic, standee);
        return standee;
    }

    /// <summary>The field render target when there is one, otherwise the white texture.</summary>
    public override Texture mainTexture => field?.Texture != null ? field.Texture : Graphic.s_WhiteTexture;

    void Bind(SkeletonGraphic graphic)
    {
        source = graphic;
        cutSeed = CutSeed(graphic);

        // The quad carries data in UV1, so the root canvas must pass that channel through.
        var root = graphic.canvas != null ? graphic.canvas.rootCanvas : null;
        if (root != null) root.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;

        // Only subscribed while enabled; OnEnable subscribes otherwise, so binding cannot
        // subscribe twice.
        if (isActiveAndEnabled) source.OnMeshAndMaterialsUpdated += OnRigMeshUpdated;

        Follow();
        facing = transform.lossyScale.x < 0f ? -1f : 1f;
        ApplyMaterial();
        Rebuild();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (source == null) return;
        source.OnMeshAndMaterialsUpdated += OnRigMeshUpdated;
        Rebuild();
    }

    protected override void OnDisable()
    {
        if (source != null) source.OnMeshAndMaterialsUpdated -= OnRigMeshUpdated;
        // The render target is freed while disabled; OnEnable's rebuild draws it again.
        field?.Release();
        Layout = default;
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        field?.Dispose();
        silhouette.Dispose();
        if (backingMaterial != null) Destroy(backingMaterial);
        base.OnDestroy();
    }

    void LateUpdate()
    {
        // A destroyed rig takes its standee with it.
        if (source == null) { Destroy(gameObject); return; }

        Follow();

        // Hide together with a disabled rig.
        var rigOff = !source.isActiveAndEnabled;
        if (rigOff != hiddenWithRig)
        {
            hiddenWithRig = rigOff;
            // Culling hides the card without disabling it, so LateUpdate keeps running and can
            // show it again.
            canvasRenderer.cull = rigOff;
        }

        // Follow the rig's alpha.
        var alpha = source.color.a;
        // Only alpha follows the rig; the card's own colours come from the material.
        if (!Mathf.Approximately(alpha, color.a)) color = new Color(1f, 1f, 1f, alpha);

        var newFacing = transform.lossyScale.x < 0f ? -1f : 1f;
        if (newFacing != facing)
        {
            facing = newFacing;
            ApplyMaterial();
        }
    }

    /// <summary>
    /// Per-performer seed in [0, 100), derived from the skeleton-data name so the cut stays the same for
    /// the same card. A source without a data asset falls back to its GameObject name.
    /// </summary>
    static float CutSeed(SkeletonGraphic graphic)
    {
        var name = graphic.skeletonDataAsset != null ? graphic.skeletonDataAsset.name : graphic.name;
        var hash = 17;
        // Integer overflow wraps, which is fine for a hash. The low 16 bits divided by 655.36 give
        // 0 to just under 100, e.g. 0xFFFF gives about 99.998.
        foreach (var character in name) hash = hash * 31 + character;
        return (hash & 0xFFFF) / 655.36f;
    }

    void Follow()
    {
        var src = source.rectTransform;
        var mine = rectTransform;

        // Just before the rig in sibling order, so the artwork draws on top.
        if (mine.parent != src.parent) mine.SetParent(src.parent, false);
        var index = src.GetSiblingIndex();
        // Index minus one means directly before the rig. Moving from above shifts the rig down, so
        // index minus one is the target. Moving from below keeps the rig's index.
        if (mine.GetSiblingIndex() != index - 1)
            mine.SetSiblingIndex(mine.GetSiblingIndex() < index ? index - 1 : index);

        mine.anchorMin = src.anchorMin;
        mine.anchorMax = src.anchorMax;
        mine.pivot = src.pivot;
        mine.sizeDelta = src.sizeDelta;
        mine.anchoredPosition3D = src.anchoredPosition3D;
        mine.localRotation = src.localRotation;
        mine.localScale = src.localScale;
    }

    /// <summary>
    /// Root canvas scale relative to the source's own scale; 0 when there is no canvas or the source
    /// has no scale.
    /// </summary>
    float LocalPerCanvas()
    {
        var canvas = source.canvas;
        var scale = Mathf.Abs(source.transform.lossyScale.x);
        if (canvas == null || scale < 1e-6f) return 0f;
        // For example a root at scale 2 and a source at 0.5 give 4.
        return Mathf.Abs(canvas.rootCanvas.transform.lossyScale.x) / scale;
    }

    static Shader BackingShader()
    {
        if (backingShader != null) return backingShader;
        backingShader = Shader.Find(ShaderName);
        if (backingShader == null)
            Debug.LogWarning($"[{nameof(SkeletonGraphicPaperStandee)}] Shader '{ShaderName}' not found; no standee backing is drawn.");
        return backingShader;
    }

    void ApplyMaterial()
    {
        if (backingMaterial == null) return;

        Write(backingMaterial);

        // The renderer may hold its own material instance; give it the same values.
        var material = canvasRenderer.materialCount > 0 ? canvasRenderer.GetMaterial() : null;
        // Without this the renderer's copy keeps old colours and facing.
        if (material != null && material != backingMaterial) Write(material);
    }

    void Write(Material target)
    {
        target.SetColor(ColorId, fill);
        target.SetColor(KeylineColorId, keyline);
        target.SetFloat(PopId, pop);
        target.SetFloat(GrowId, 7f);
        target.SetFloat(LiftId, 3f);
        target.SetFloat(KeylineId, 3f);
        target.SetFloat(KeylineSlantId, 0.2f);
        target.SetFloat(KeylineWanderId, 0.1f);
        target.SetFloat(SwellId, 1.2f);
        target.SetFloat(SwellFrequencyId, 0.1f);
        target.SetFloat(CutSeedId, cutSeed);
        target.SetFloat(FacingId, facing);
        target.SetFloat(FilletId, 6f);
        var size = Layout.IsValid ? Layout.CanvasSize : Vector2.one;
        target.SetVector(FieldSizeId, new Vector4(size.x, size.y, 0f, 0f));
    }

    void OnRigMeshUpdated(SkeletonGraphic _) => Rebuild();

    void Rebuild()
    {
        if (!isActiveAndEnabled || field == null || source == null) return;

        // A failed copy clears the layout, so the quad is emptied and the material falls back to
        // unit size.
        if (!silhouette.Copy(source, out var probe))
        {
            SetLayout(default);
            return;
        }

        var perCanvas = LocalPerCanvas();
        var moved = SetLayout(PaperStandeeShape.Layout(probe, perCanvas, Layout));
        var layout = Layout;
        if (!layout.IsValid) return;

        // A stable rig at a stable scale needs no redraw.
        if (!moved && field.Texture != null && !silhouette.MovedSinceDrawn(0.75f * perCanvas)) return;

        var previous = field.Texture;
        field.Draw(silhouette.Mesh, source.mainTexture, layout);
        silhouette.MarkDrawn();
        FieldDraws++;
        // A new render target object needs the material to be set again to bind it.
        if (field.Texture != previous) SetMaterialDirty();
    }

    /// <summary>Stores <paramref name="layout"/>; true only when the compositor's canvas geometry changed.</summary>
    bool SetLayout(PaperStandeeShape.FieldLayout layout)
    {
        var previous = Layout;
        Layout = layout;
        // Only geometry counts; other layout fields changing alone do not rebuild the quad.
        if (previous.Local == layout.Local && previous.Width == layout.Width && previous.Height == layout.Height)
            return false;

        ApplyMaterial();
        SetVerticesDirty();
        return true;
    }

    /// <summary>
    /// The compositor's quad. UV0 spans the field; UV1 carries the local position divided by
    /// the layout's <c>LocalPerCanvas</c>.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper toFill)
    {
        toFill.Clear();

        var layout = Layout;
        if (!layout.IsValid) return;

        var local = layout.Local;
        var perCanvas = layout.LocalPerCanvas;
        var colour = color;

        void Corner(float u, float v)
        {
            var p = new Vector3(Mathf.Lerp(local.xMin, local.xMax, u), Mathf.Lerp(local.yMin, local.yMax, v));
            // The tangent is fixed at (1,0,0,-1) and the normal faces the camera.
            toFill.AddVert(p, colour, new Vector4(u, v), new Vector4(p.x / perCanvas, p.y / perCanvas),
                Vector3.back, new Vector4(1f, 0f, 0f, -1f));
        }

        Corner(0f, 0f);
        Corner(0f, 1f);
        Corner(1f, 1f);
        Corner(1f, 0f);
        // Corners go bottom-left, top-left, top-right, bottom-right, giving two triangles that
        // cover the quad.
        toFill.AddTriangle(0, 1, 2);
        toFill.AddTriangle(2, 3, 0);
    }

}
