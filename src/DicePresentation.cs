/*
 * Drives the look of one die by pushing skin, tint, alpha, special-effect keywords and
 * result-number fade into the renderers' per-instance materials. Most body writes go through
 * ForEachBodyMaterial, so the x-ray copy of the body material, once it exists, gets the same
 * values as the main one. The rolled number is a lazily built billboard quad. The quad's material
 * and the body's _NumbersFade both follow one DiceResultNumberState, which a DOTween tween steps
 * and DiceResultNumberDisplay turns into shader values. X-ray mode appends extra materials to the
 * body and black-outline renderers, and Dispose destroys the billboard object and every material
 * instance held here.
 */
using System;
using DG.Tweening;
using Syretec;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class DicePresentation : IDisposable {
    public const float XRayBodyAlpha = 0.25f;
    public const float XRayBlackOutlineAlpha = 0.19f;
    private const string NumberlessMapProperty = "_NumberlessMap";
    /// <summary>
    /// The x-ray body material gets this as _StencilBit and the x-ray outline reads it through
    /// _StencilReadMask, so both sides use the same bit.
    /// </summary>
    private const int XRayBodyStencilBit = 8;

    /// <summary>
    /// These are shared by all instances. The atlas load is tried at most once, and the flag stops
    /// retries after a failed load. The quad mesh is built once, and Dispose leaves both alive.
    /// </summary>
    private static Texture2D resultGlyphAtlas;
    private static bool resultGlyphAtlasLoadAttempted;
    private static Mesh resultNumberQuad;

    private readonly Transform root;
    private readonly Transform visualsContainer;
    private readonly MeshRenderer bodyRenderer;
    private readonly MeshRenderer blackOutlineRenderer;
    private readonly Material bodyMaterial;
    private readonly Material whiteOutlineMaterial;
    private readonly Material blackOutlineMaterial;
    /// <summary>
    /// This is the single source of the shown value and reveal progress, and
    /// ApplyResultNumberParams turns it into shader values.
    /// </summary>
    private readonly DiceResultNumberState result = new DiceResultNumberState();
    /// <summary>
    /// Each of these stays null until EnsureResultNumberBillboard or EnsureXRayMaterials creates
    /// it, and every user checks for null.
    /// </summary>
    private Material resultNumberMaterial;
    private Material xRayBodyMaterial;
    private Material xRayBlackOutlineMaterial;
    private Tween resultNumberTween;
    /// <summary>
    /// These hold the last non-null textures given to SetTextures, and a later call with a null
    /// argument keeps them.
    /// </summary>
    private Texture skinTexture;
    private Texture2D numbersMaskTexture;
    /// <summary>
    /// The effect is stored even when there is no body material, because ShowSettledResultNumber
    /// uses it to map the landed face to the shown value.
    /// </summary>
    private SkillGameSpecialEffect specialEffect;

    public bool HasBodyMaterial => bodyMaterial != null;
    public Color TintColor => HasBodyMaterial ? bodyMaterial.color : Color.white;
    public int ShownResultNumber => result.Value;
    public MeshRenderer ResultNumberRenderer { get; private set; }
    public bool IsXRayEnabled { get; private set; }

    /// <summary>
    /// SyncXRayBodyMaterial copies these from the body to the x-ray body material when x-ray is
    /// switched on.
    /// </summary>
    private static readonly string[] BodyTextureProperties = { "_BaseMap", NumberlessMapProperty, "_NumbersMask" };

    private static readonly string[] BodyColorProperties = { "_Color", "_NumbersTint", "_NotNumbersTint" };

    public DicePresentation(Transform root, Transform visualsContainer, MeshRenderer bodyRenderer, MeshRenderer whiteOutlineRenderer, MeshRenderer blackOutlineRenderer) {
        this.root = root;
        // Without a visuals container, the billboard is parented straight to root.
        this.visualsContainer = visualsContainer != null ? visualsContainer : root;
        this.bodyRenderer = bodyRenderer;
        this.blackOutlineRenderer = blackOutlineRenderer;
        // Renderer.material hands back a copy for this renderer, so changes here affect only this
        // die; Dispose destroys these copies.
        bodyMaterial = bodyRenderer != null ? bodyRenderer.material : null;
        whiteOutlineMaterial = whiteOutlineRenderer != null ? whiteOutlineRenderer.material : null;
        blackOutlineMaterial = blackOutlineRenderer != null ? blackOutlineRenderer.material : null;
    }

    /// <summary>
    /// Applies the special effect, then the skin and numbers mask textures.
    /// </summary>
    public void Configure(Texture skin, Texture2D numbersMask, SkillGameSpecialEffect specialEffect) {
        ApplySpecialEffect(specialEffect);
        SetTextures(skin, numbersMask);
    }

    private void ApplySpecialEffect(SkillGameSpecialEffect specialEffect) {
        this.specialEffect = specialEffect;
        if (!HasBodyMaterial) return;

        // All three keywords are cleared before one is enabled, so an earlier effect never stays
        // on. Any value other than LuckyDice or TerribleDice selects the normal variant.
        bodyMaterial.DisableKeyword("_SPECIALEFFECT_NORMAL");
        bodyMaterial.DisableKeyword("_SPECIALEFFECT_LUCKY");
        bodyMaterial.DisableKeyword("_SPECIALEFFECT_TERRIBLE");
        bodyMaterial.EnableKeyword(specialEffect switch {
            SkillGameSpecialEffect.LuckyDice => "_SPECIALEFFECT_LUCKY",
            SkillGameSpecialEffect.TerribleDice => "_SPECIALEFFECT_TERRIBLE",
            _ => "_SPECIALEFFECT_NORMAL",
        });
    }

    /// <summary>Render-only setup for warming up a die with the given special effect and result number.</summary>
    public void PrepareWarmUpDraw(SkillGameSpecialEffect specialEffect, int resultNumber) {
        ApplySpecialEffect(specialEffect);
        // If the billboard can't be built because the atlas or shader is missing, only the keyword
        // is applied.
        if (!EnsureResultNumberBillboard()) return;

        // Any running reveal or hide is stopped so it cannot overwrite the final-state values set
        // below.
        resultNumberTween?.Kill(false);
        resultNumberTween = null;
        result.Show(resultNumber);
        // Progress 1 gives full fade-in, _NumbersFade 1 and the resting scale. This holds even
        // when Show returned false because the same value was already shown.
        result.SetProgress(1f);
        ApplyResultNumberParams();
    }

    /// <summary>Pre-bakes the numberless and styled maps of the current skin for this dice type.</summary>
    public void WarmUpBakes(DiceType diceType) {
        if (!HasBodyMaterial) return;

        // This reads the textures currently bound on the body material, so there is only work to
        // do once SetTextures has assigned both.
        Texture skin = bodyMaterial.HasProperty("_BaseMap") ? bodyMaterial.GetTexture("_BaseMap") : null;
        Texture2D mask = bodyMaterial.HasProperty("_NumbersMask") ? bodyMaterial.GetTexture("_NumbersMask") as Texture2D : null;
        if (skin == null || mask == null) return;

        DiceSkinInpainter.WarmUp(skin, mask);
        DiceStyleCompositor.WarmUp(skin, mask, diceType);
    }

    public void SetTextures(Texture skin, Texture2D numbersMask) {
        // A null argument leaves the earlier texture in place, so a call may update just one of
        // the two.
        if (skin != null) skinTexture = skin;
        if (numbersMask != null) numbersMaskTexture = numbersMask;

        ForEachBodyMaterial(material => {
            if (skinTexture != null && material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", skinTexture);
            if (numbersMaskTexture != null && material.HasProperty("_NumbersMask")) material.SetTexture("_NumbersMask", numbersMaskTexture);
        });

        // The numberless map needs both textures, and until both are known the body keeps whatever
        // _NumberlessMap it had.
        if (skinTexture == null || numbersMaskTexture == null) return;

        // The inpainter caches per skin/mask pair, so repeat calls reuse one bake. A null result
        // is bound as-is.
        var numberless = DiceSkinInpainter.GetNumberless(skinTexture, numbersMaskTexture);
        ForEachBodyMaterial(material => {
            if (material.HasProperty(NumberlessMapProperty)) material.SetTexture(NumberlessMapProperty, numberless);
        });
    }

    public void SetTintColor(Color color) {
        if (!HasBodyMaterial) return;
        // The current alpha is kept so that tinting never undoes SetAlpha.
        color.a = bodyMaterial.color.a;
        SetBodyColor(color);
    }

    public void SetAlpha(float alpha) {
        Color c = TintColor;
        // For example, SetAlpha(1.4) clamps to 1. The body, the x-ray body, the result number and
        // both outlines then get alpha 1, and the x-ray outline copies the black outline's whole
        // color.
        c.a = Mathf.Clamp01(alpha);
        SetBodyColor(c);

        SetMaterialAlpha(whiteOutlineMaterial, c.a);
        SetMaterialAlpha(blackOutlineMaterial, c.a);
        SyncXRayOutlineColor();
    }

    private void SetBodyColor(Color color) {
        ForEachBodyMaterial(material => material.color = color);
        // The result number shares the body color, so it tints and fades with the die.
        if (resultNumberMaterial != null) {
            resultNumberMaterial.color = color;
        }
    }

    private static void SetMaterialAlpha(Material material, float alpha) {
        if (material == null) return;
        Color color = material.color;
        color.a = alpha;
        material.color = color;
    }

    public void SetWhiteOutlineColor(Color color) {
        if (whiteOutlineMaterial == null) return;
        // Alpha stays as SetAlpha left it, and only RGB changes.
        color.a = whiteOutlineMaterial.color.a;
        whiteOutlineMaterial.color = color;
    }

    public void SetShineProgress(float progress) {
        // Only the main body material gets the shine value; the x-ray copy is not written here.
        if (HasBodyMaterial) bodyMaterial.SetFloat("_ShineProgress", progress);
    }

    public void SetNumbersTint(Color color) {
        ForEachBodyMaterial(material => {
            // The HasProperty guard lets either body material skip the value when its shader lacks
            // the property.
            if (material.HasProperty("_NumbersTint")) material.SetColor("_NumbersTint", color);
        });
        if (resultNumberMaterial != null) {
            resultNumberMaterial.SetColor("_NumbersTint", color);
        }
    }

    public void SetNotNumbersTint(Color color) {
        ForEachBodyMaterial(material => {
            if (material.HasProperty("_NotNumbersTint")) material.SetColor("_NotNumbersTint", color);
        });
    }

    /// <summary>Apply a per-instance body-material change to every displayed dice material in a fixed order.</summary>
    private void ForEachBodyMaterial(Action<Material> apply) {
        if (HasBodyMaterial) apply(bodyMaterial);
        // The x-ray copy exists only after EnsureXRayMaterials has succeeded. It keeps receiving
        // updates while x-ray is off, so it is current when switched back on.
        if (xRayBodyMaterial != null) apply(xRayBodyMaterial);
    }

    public void ShowSettledResultNumber(int landedFace, DiceType diceType) {
        // The landed face becomes the reported value for the stored special effect. A value
        // outside 1 to 20, or a billboard that can't be built, hides the number at once.
        int value = DiceResultNumberDisplay.DisplayValue(landedFace, diceType, specialEffect);
        if (!DiceResultNumberDisplay.IsDisplayable(value) || !EnsureResultNumberBillboard()) {
            HideResultNumber(instant: true);
            return;
        }
        // False means this value is already shown or being revealed, so a repeated settle does not
        // restart the animation.
        if (!result.Show(value)) return;

        AnimateResultNumber(1f, DiceResultNumberDisplay.RevealDuration);
    }

    public void HideResultNumber(bool instant)
    {
        resultNumberTween?.Kill(false);
        resultNumberTween = null;
        // Value drops to 0 right away only for an instant hide or when progress is already 0;
        // otherwise the old number stays and fades out over HideDuration.
        result.Hide(instant);
        if (result.Value == 0)
        {
            // With Value at 0, the hidden parameters are applied once and no tween is needed.
            ApplyResultNumberParams();
            return;
        }

        AnimateResultNumber(0f, DiceResultNumberDisplay.HideDuration);
    }

    private void AnimateResultNumber(float target, float duration)
    {
        // Only one tween runs at a time, and Kill(false) stops it without jumping to its end
        // value.
        resultNumberTween?.Kill(false);
        // Applying first shows the starting state at once, for example progress 0 right after
        // Show, before the tween's first update.
        ApplyResultNumberParams();
        // The tween is linear in progress, and the curves live in ComputeParams. It starts from
        // the current progress, so a hide that interrupts a reveal at 0.4 runs from 0.4 down to 0.
        resultNumberTween = DOTween.To(() => result.Progress, progress =>
        {
            result.SetProgress(progress);
            ApplyResultNumberParams();
        }, target, duration).SetEase(Ease.Linear).SetTarget(this);
    }

    private void ApplyResultNumberParams()
    {
        // Here x is the value, y the number's fade-in, z the body's numbers fade and w the scale.
        Vector4 parameters = DiceResultNumberDisplay.ComputeParams(result.Value, result.Progress);
        ForEachBodyMaterial(material =>
        {
            if (material.HasProperty(DiceResultNumberDisplay.NumbersFadeProperty)) material.SetFloat(DiceResultNumberDisplay.NumbersFadeProperty, parameters.z);
        });
        if (resultNumberMaterial != null) {
            // The billboard gets value, fade-in and scale packed as (x, y, w, 0), and only the
            // body materials get z.
            resultNumberMaterial.SetVector(DiceResultNumberDisplay.ResultParamsProperty, new Vector4(parameters.x, parameters.y, parameters.w, 0f));
        }
        if (ResultNumberRenderer != null) {
            // The quad draws only when the value is at least 1 and the fade-in is above 0.001, so
            // a hidden number costs no draw.
            ResultNumberRenderer.enabled = parameters.x >= 1f && parameters.y > 0.001f;
        }
    }

    private bool EnsureResultNumberBillboard()
    {
        // The billboard is built once per die, and later calls return here at once.
        if (ResultNumberRenderer != null) return true;

        // The flag is static, so after one failed load no die retries, and each later call returns
        // false below.
        if (!resultGlyphAtlasLoadAttempted) {
            resultGlyphAtlasLoadAttempted = true;
            resultGlyphAtlas = Resources.Load<Texture2D>(DiceResultNumberDisplay.GlyphAtlasResourcePath);
            if (resultGlyphAtlas == null) Debug.LogWarning("[DicePresentation] Result glyph atlas missing; dice will not show their rolled number.");
        }
        if (resultGlyphAtlas == null) return false;
        Shader shader = Shader.Find("Syretec/DiceResultNumber");
        if (shader == null)
        {
            Debug.LogWarning("[DicePresentation] Result number shader missing; dice will not show their rolled number.");
            return false;
        }

        var quad = new GameObject("Result Number");
        // Passing false for worldPositionStays keeps the quad's local transform relative to the
        // container.
        quad.transform.SetParent(visualsContainer, false);
        // The quad uses the same layer as the die, so camera culling masks treat them alike.
        quad.layer = root.gameObject.layer;
        quad.AddComponent<MeshFilter>().sharedMesh = ResultNumberQuad;
        ResultNumberRenderer = quad.AddComponent<MeshRenderer>();
        ResultNumberRenderer.shadowCastingMode = ShadowCastingMode.Off;
        ResultNumberRenderer.receiveShadows = false;
        ResultNumberRenderer.lightProbeUsage = LightProbeUsage.Off;
        ResultNumberRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        ResultNumberRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // The quad starts hidden, and ApplyResultNumberParams turns it on once the reveal is
        // visible.
        ResultNumberRenderer.enabled = false;

        resultNumberMaterial = new Material(shader) { name = "Dice Result Number (Instance)" };
        resultNumberMaterial.SetTexture(DiceResultNumberDisplay.GlyphAtlasProperty, resultGlyphAtlas);
        if (HasBodyMaterial) {
            // The current body color and numeral tint are copied here, because SetBodyColor and
            // SetNumbersTint reach this material only after it exists.
            resultNumberMaterial.color = bodyMaterial.color;
            if (bodyMaterial.HasProperty("_NumbersTint")) {
                resultNumberMaterial.SetColor("_NumbersTint", bodyMaterial.GetColor("_NumbersTint"));
            }
        }
        // Setting sharedMaterial binds this instance directly instead of making another copy.
        ResultNumberRenderer.sharedMaterial = resultNumberMaterial;
        return true;
    }

    private static Mesh ResultNumberQuad
    {
        get
        {
            if (resultNumberQuad != null) return resultNumberQuad;
            resultNumberQuad = new Mesh { name = "Dice Result Number Quad" };
            // This is a unit quad centred on the origin in the XY plane, with UVs running 0 to 1
            // across it.
            resultNumberQuad.SetVertices(new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            });
            resultNumberQuad.SetUVs(0, new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one });
            resultNumberQuad.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
            // The bounds are a 6-unit cube rather than the quad's 1x1 extent, so culling tests
            // against that larger box.
            resultNumberQuad.bounds = new Bounds(Vector3.zero, Vector3.one * 6f);
            // Passing false keeps the mesh data readable on the CPU.
            resultNumberQuad.UploadMeshData(false);
            return resultNumberQuad;
        }
    }

    public void SetXRayEnabled(bool enabled)
    {
        // Nothing happens if x-ray is already in the requested state or the die has no body.
        // IsXRayEnabled changes only at the end, so a failed enable can be tried again.
        if (IsXRayEnabled == enabled || bodyRenderer == null || !HasBodyMaterial) return;

        if (enabled)
        {
            if (!EnsureXRayMaterials()) return;
            // Syncing before attaching makes the ghost pass match the body on its first frame.
            SyncXRayBodyMaterial();
            SyncXRayOutlineColor();
            // A second material on a single-submesh renderer makes Unity draw the mesh again with
            // that material, so the ghost is an extra draw of the same body.
            bodyRenderer.sharedMaterials = new[] { bodyMaterial, xRayBodyMaterial };
            if (blackOutlineRenderer != null && blackOutlineMaterial != null)
            {
                blackOutlineRenderer.sharedMaterials = new[] { blackOutlineMaterial, xRayBlackOutlineMaterial };
            }
        }
        else
        {
            // The x-ray materials are dropped from the renderers but kept alive for the next
            // enable.
            bodyRenderer.sharedMaterials = new[] { bodyMaterial };
            if (blackOutlineRenderer != null && blackOutlineMaterial != null)
            {
                blackOutlineRenderer.sharedMaterials = new[] { blackOutlineMaterial };
            }
        }

        IsXRayEnabled = enabled;
    }

    private bool EnsureXRayMaterials()
    {
        // Both materials are made together, so checking the body one covers both.
        if (xRayBodyMaterial != null) return true;

        Shader bodyShader = Shader.Find("Syretec/DiceXRay");
        Shader outlineShader = Shader.Find("Syretec/DiceXRayOutline");
        // If either shader is missing, neither material is made and x-ray stays off.
        if (bodyShader == null || outlineShader == null)
        {
            Debug.LogWarning("[DicePresentation] X-ray shaders missing; dice x-ray disabled.");
            return false;
        }

        // Queues 3005 and 3006 draw the ghost body after Unity's ordinary transparent queue
        // (3000), and the ghost outline right after the ghost body.
        xRayBodyMaterial = new Material(bodyShader)
        {
            name = "Dice XRay Body (Instance)",
            renderQueue = 3005,
        };
        xRayBodyMaterial.SetFloat("_StencilBit", XRayBodyStencilBit);
        xRayBodyMaterial.SetFloat("_GhostAlpha", XRayBodyAlpha);

        xRayBlackOutlineMaterial = new Material(outlineShader)
        {
            name = "Dice XRay Black Outline (Instance)",
            renderQueue = 3006,
        };
        // Ref 0 with read mask 8 tests only the x-ray stencil bit, and write mask 0 leaves the
        // stencil unchanged.
        xRayBlackOutlineMaterial.SetFloat("_StencilRef", 0f);
        xRayBlackOutlineMaterial.SetFloat("_StencilReadMask", XRayBodyStencilBit);
        xRayBlackOutlineMaterial.SetFloat("_StencilWriteMask", 0f);
        xRayBlackOutlineMaterial.SetFloat("_GhostAlpha", XRayBlackOutlineAlpha);
        return true;
    }

    public void SetXRayGhostStrength(float bodyAlpha, float rimAlpha)
    {
        // This call may create the materials even while x-ray is off. Both values are clamped to 0
        // to 1 and replace the defaults from the constants.
        if (!EnsureXRayMaterials()) return;
        xRayBodyMaterial.SetFloat("_GhostAlpha", Mathf.Clamp01(bodyAlpha));
        xRayBlackOutlineMaterial.SetFloat("_GhostAlpha", Mathf.Clamp01(rimAlpha));
    }

    /// <summary>
    /// Copies textures, tints and numbers fade from the body, each only when both shaders have the
    /// property. This covers values set before the x-ray material existed and direct writes such as
    /// SetShineProgress.
    /// </summary>
    private void SyncXRayBodyMaterial()
    {
        foreach (var property in BodyTextureProperties)
        {
            if (bodyMaterial.HasProperty(property) && xRayBodyMaterial.HasProperty(property))
            {
                xRayBodyMaterial.SetTexture(property, bodyMaterial.GetTexture(property));
            }
        }

        foreach (var property in BodyColorProperties)
        {
            if (bodyMaterial.HasProperty(property) && xRayBodyMaterial.HasProperty(property))
            {
                xRayBodyMaterial.SetColor(property, bodyMaterial.GetColor(property));
            }
        }

        if (bodyMaterial.HasProperty("_NumbersFade"))
        {
            xRayBodyMaterial.SetFloat("_NumbersFade", bodyMaterial.GetFloat("_NumbersFade"));
        }
    }

    private void SyncXRayOutlineColor()
    {
        if (xRayBlackOutlineMaterial != null && blackOutlineMaterial != null)
        {
            // The x-ray outline follows the black outline's whole color, alpha included.
            xRayBlackOutlineMaterial.color = blackOutlineMaterial.color;
        }
    }

    public void Dispose()
    {
        // Killing the tween first stops its callback from touching the materials destroyed below.
        resultNumberTween?.Kill();
        resultNumberTween = null;
        // This destroys only the billboard object; the shared quad mesh and glyph atlas stay.
        if (ResultNumberRenderer != null) DestroyOwned(ResultNumberRenderer.gameObject);
        // Null entries, such as x-ray materials that were never made, are passed through and
        // skipped.
        foreach (Material owned in new[] { bodyMaterial, whiteOutlineMaterial, blackOutlineMaterial, xRayBodyMaterial, xRayBlackOutlineMaterial, resultNumberMaterial })
        {
            DestroyOwned(owned);
        }
    }

    private static void DestroyOwned(UnityEngine.Object owned)
    {
        if (owned == null)
        {
        }
        else if (Application.isPlaying)
        {
            // Destroy is deferred and works only in play mode, so DestroyImmediate is used in the
            // editor.
            UnityEngine.Object.Destroy(owned);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(owned);
        }
    }
}
