using System.Collections;
using System.Collections.Generic;
using Syretec;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// Giant crate in a grid level, built from procedural panels: four walls, a lid,
/// taped straps and a paper warning sign. It can rattle while shut, burst open
/// (walls fold flat, the lid flies off) or be shown already open.
/// </summary>
public sealed class GiantCrateView : GridInteractable
{
    public const float Height = 1.6f;
    public const float HingeLift = 0.004f;

    private const float TapeWidth = 0.15f;
    private const float TapeBandHeight = 0.72f;
    private const float StrapInset = 0.19f;
    private const float SignCenterHeight = 0.95f;
    private const float SignTilt = -3f;
    private const float SignMountBorder = 0.035f;

    private const float FallSeconds = 0.42f;
    private const float BounceSeconds = 0.16f;
    private const float BounceDegrees = 7f;
    private const float LidFlightSeconds = 0.9f;

    private static readonly Vector2 SignPaperSize = new Vector2(1.50f, 0.92f);

    private static readonly int FadeId = Shader.PropertyToID("_Fade");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");

    [Header("Print")]
    [Tooltip("The papercraft crate's light print (Crate_Print).")]
    [SerializeField] private Material printMaterial;
    [Tooltip("The papercraft crate's dark print (Crate_Dark_Print): the inside of the crate.")]
    [SerializeField] private Material innerMaterial;

    [Header("Warning sign")]
    [SerializeField] private TMP_FontAsset signFont;
    [SerializeField] private Color signTextColor = new Color(0.69f, 0.12f, 0.10f, 1f);
    [SerializeField] private string signTextKey;

    private readonly List<Object> ownedAssets = new List<Object>();
    private readonly Hinge[] sides = new Hinge[4];
    private Transform box;
    private Transform lid;
    private Texture2D tapeTexture;
    private TextMeshPro signText;
    private Renderer signPaper;
    private float signAlpha = 1f;
    private bool built;
    private bool open;

    public bool IsBuilt => built;
    public bool IsOpen => open;
    public Vector2 Footprint { get; private set; }

    public override void SetInitialState(RoomObjectState state)
    {
        // A missing state, a missing Size or a short Size array falls back to one cell per axis.
        int width = state?.Size != null && state.Size.Length > 0 ? state.Size[0] : 1;
        int depth = state?.Size != null && state.Size.Length > 1 ? state.Size[1] : 1;
        Build(width, depth);
        base.SetInitialState(state);
    }

    /// <summary>
    /// Builds the four walls standing, the lid over them, and the sign on the
    /// front. Coordinates are local, centered on the object, one unit per cell.
    /// </summary>
    public void Build(int widthCells, int depthCells)
    {
        // A second Build call does nothing: the first size wins. SetInitialState builds before
        // calling the base class, so the crate exists by the time the base class runs.
        if (built)
        {
            return;
        }

        built = true;
        // Both dimensions are floored at one cell, so a zero or negative size still builds a
        // one-cell crate. Example: Size [0, 3] gives a footprint of 1 by 3.
        float width = Mathf.Max(1, widthCells);
        float depth = Mathf.Max(1, depthCells);
        Footprint = new Vector2(width, depth);

        // Panel thickness. The sides are shortened by two thicknesses so they fit between the
        // front and back; the lid sits this much above the wall tops.
        float t = 0.012f;
        box = new GameObject("Box").transform;
        box.SetParent(transform, false);

        tapeTexture = GiantCrateMeshes.CreateTapeTexture(128);
        ownedAssets.Add(tapeTexture);

        // Front and back span the footprint edge to edge; the sides stand between
        // them. Each hinge sits on the wall's bottom edge, so turning it about its
        // local X lays it down outward.
        float sideWidth = depth - 2f * t;
        // The array is indexed by Side, so the order here must match the enum. BurstOpen's delays
        // and firstToLand also index it this way, and Front (index 0) is the wall that lands
        // first.
        sides[(int)Side.Front] = BuildSide("Front", width, new Vector3(0f, HingeLift, depth * 0.5f), 0f);
        sides[(int)Side.Back] = BuildSide("Back", width, new Vector3(0f, HingeLift, -depth * 0.5f), 180f);
        sides[(int)Side.Left] = BuildSide("Left", sideWidth, new Vector3(-width * 0.5f, HingeLift, 0f), -90f);
        sides[(int)Side.Right] = BuildSide("Right", sideWidth, new Vector3(width * 0.5f, HingeLift, 0f), 90f);

        // Straps sit StrapInset of the width in from each edge. Example: a width of 2 gives strapX
        // = 1 - 0.38 = 0.62.
        float strapX = width * 0.5f - width * StrapInset;
        var tape = new GiantCrateMeshes.MeshWriter(1);
        AddTapeBand(tape, width);
        AddStraps(tape, strapX, Height);
        AddTape(sides[(int)Side.Front].Transform, tape, "FrontTape");
        // Only the side walls get the horizontal band. The back wall gets no tape at all.
        foreach (Side side in new[] { Side.Left, Side.Right })
        {
            var sideTape = new GiantCrateMeshes.MeshWriter(1);
            AddTapeBand(sideTape, sideWidth);
            AddTape(sides[(int)side].Transform, sideTape, $"{side}Tape");
        }

        lid = BuildPanelObject("Lid", width, depth, box);
        // The lid is pivoted on its front edge at z = depth/2 and turned -90 degrees about X, so
        // that it lies flat over the box.
        lid.localPosition = new Vector3(0f, Height + HingeLift + t, depth * 0.5f);
        lid.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var lidTape = new GiantCrateMeshes.MeshWriter(1);
        AddStraps(lidTape, strapX, depth);
        AddTape(lid, lidTape, "LidTape");

        BuildSign(sides[(int)Side.Front].Transform);
    }

    /// <summary>
    /// One wall: a child of the box pivoted on its bottom edge and facing outward
    /// at yaw degrees about +y.
    /// </summary>
    private Hinge BuildSide(string name, float width, Vector3 hingePosition, float yaw)
    {
        Transform panel = BuildPanelObject(name, width, Height, box);
        panel.localPosition = hingePosition;
        panel.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return new Hinge { Transform = panel, Yaw = yaw, Width = width };
    }

    private Transform BuildPanelObject(string name, float width, float height, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var mesh = GiantCrateMeshes.BuildPanel($"GiantCrate_{name}", width, height);
        ownedAssets.Add(mesh);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { printMaterial, innerMaterial };
        return go.transform;
    }

    private static void AddTapeBand(GiantCrateMeshes.MeshWriter writer, float width)
    {
        // Band height is a fraction of the wall height: 1.6 * 0.72 = 1.152.
        const float y = Height * TapeBandHeight;
        GiantCrateMeshes.AddTapeStrip(
            writer,
            new Vector2(-width * 0.5f, y),
            new Vector2(width * 0.5f, y),
            TapeWidth,
            0.021f);
    }

    private static void AddStraps(GiantCrateMeshes.MeshWriter writer, float strapX, float length)
    {
        foreach (float x in new[] { -strapX, strapX })
        {
            GiantCrateMeshes.AddTapeStrip(
                writer,
                new Vector2(x, 0f),
                new Vector2(x, length),
                TapeWidth,
                0.023f);
        }
    }

    /// <summary>
    /// A tape layer: its own renderer over the parent, drawn with the print
    /// material and the tape texture bound through a property block.
    /// </summary>
    private Renderer AddTape(Transform parent, GiantCrateMeshes.MeshWriter writer, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var mesh = writer.ToMesh($"GiantCrate_{name}");
        ownedAssets.Add(mesh);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = printMaterial;
        // A property block lets every tape renderer share printMaterial while drawing the tape
        // texture instead. The scale/offset is reset to identity so the material's own tiling
        // doesn't carry over.
        var properties = new MaterialPropertyBlock();
        properties.SetTexture(BaseMapId, tapeTexture);
        properties.SetVector(BaseMapStId, new Vector4(1f, 1f, 0f, 0f));
        renderer.SetPropertyBlock(properties);
        return renderer;
    }

    /// <summary>
    /// The paper warning sign on the front wall, slightly tilted, with tape strips
    /// over its top corners and, when a font and text key are set, its localized
    /// text.
    /// </summary>
    private void BuildSign(Transform front)
    {
        var mount = new GameObject("WarningSign").transform;
        mount.SetParent(front, false);
        // The small z keeps the sign just off the front wall.
        mount.localPosition = new Vector3(0f, SignCenterHeight, 0.025f);
        mount.localRotation = Quaternion.Euler(0f, 0f, SignTilt);

        var card = new GameObject("Paper");
        card.transform.SetParent(mount, false);
        var cardMesh = GiantCrateMeshes.BuildSignCard("GiantCrate_SignCard", SignPaperSize, SignMountBorder);
        ownedAssets.Add(cardMesh);
        card.AddComponent<MeshFilter>().sharedMesh = cardMesh;
        signPaper = card.AddComponent<MeshRenderer>();
        signPaper.sharedMaterial = printMaterial;

        const float pinZ = 0.01f;
        var pins = new GiantCrateMeshes.MeshWriter(1);
        float cardHalfW = SignPaperSize.x * 0.5f;
        float cardHalfH = SignPaperSize.y * 0.5f;
        GiantCrateMeshes.AddTapeStrip(
            pins,
            new Vector2(-cardHalfW - 0.09f, cardHalfH - 0.12f),
            new Vector2(-cardHalfW + 0.12f, cardHalfH + 0.09f),
            0.105f,
            pinZ);
        GiantCrateMeshes.AddTapeStrip(
            pins,
            new Vector2(cardHalfW + 0.09f, cardHalfH - 0.12f),
            new Vector2(cardHalfW - 0.12f, cardHalfH + 0.09f),
            0.105f,
            pinZ);
        AddTape(mount, pins, "SignPins");

        // Without a font or key the sign is paper only, so signText stays null. RefreshSignText
        // and LateUpdate both return early on that.
        if (signFont == null || string.IsNullOrEmpty(signTextKey))
        {
            return;
        }

        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(mount, false);
        textGo.transform.localPosition = new Vector3(0f, 0f, 0.009f);
        // The text is turned 180 degrees about Y so that it reads from the outward face of the
        // front wall.
        textGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        signText = textGo.AddComponent<TextMeshPro>();
        signText.font = signFont;
        signText.color = signTextColor;
        signText.alignment = TextAlignmentOptions.Center;
        signText.textWrappingMode = TextWrappingModes.NoWrap;
        signText.enableAutoSizing = true;
        signText.fontSizeMin = 0.5f;
        signText.fontSizeMax = 5f;
        // The text box is inset from the paper (0.18 by 0.20), so the auto-sized text stays inside
        // the card.
        signText.rectTransform.sizeDelta = new Vector2(SignPaperSize.x - 0.18f, SignPaperSize.y - 0.20f);
        RefreshSignText();
    }

    private void RefreshSignText()
    {
        if (signText == null)
        {
            return;
        }

        signText.text = Localization.ToUpper(Localization.T(signTextKey));
    }

    private void OnEnable()
    {
        // The sign is relocalized on every locale change while the crate is enabled. It is
        // unsubscribed on disable, so a disabled or destroyed crate receives no calls.
        Localization.OnLocaleChanged += RefreshSignText;
    }

    private void OnDisable()
    {
        Localization.OnLocaleChanged -= RefreshSignText;
    }

    /// <summary>
    /// Mirrors the sign paper material's _Fade onto the text's alpha, so the text
    /// fades together with its paper.
    /// </summary>
    private void LateUpdate()
    {
        if (signText == null || signPaper == null)
        {
            return;
        }

        Material sign = signPaper.sharedMaterial;
        // A material without _Fade counts as fully opaque. The text alpha is written only when the
        // value changes.
        float alpha = sign != null && sign.HasProperty(FadeId) ? sign.GetFloat(FadeId) : 1f;
        if (Mathf.Approximately(alpha, signAlpha))
        {
            return;
        }

        signAlpha = alpha;
        signText.alpha = alpha;
    }

    /// <summary>
    /// A shudder while the crate is still shut: a thud, two poofs at the front
    /// base, a small hop and a decaying sway. strength scales all of it.
    /// </summary>
    public IEnumerator Rattle(float strength)
    {
        // A crate that is already open or not built never rattles.
        if (!built || open)
        {
            yield break;
        }

        SoundEffectManager.Instance?.PlaySound(
            (UnityEngine.Random.value < 0.5f
                ? SoundEffectCommon.Whirtip_Object_Thud_Light_1
                : SoundEffectCommon.Whirtip_Object_Thud_Heavy_1).ToSoundEffectKey(),
            Mathf.Clamp01(0.55f + strength * 0.35f),
            UnityEngine.Random.Range(0.85f, 0.95f));

        foreach (float side in new[] { -0.4f, 0.4f })
        {
            GridCreaturePoof.Vanish(
                box.TransformPoint(new Vector3(Footprint.x * side, 0f, Footprint.y * 0.5f)),
                0.45f * strength);
        }

        const float duration = 0.55f;
        for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
        {
            // The hop is a single half-sine lasting 0.14 s, peaking at 0.045 * strength. The sway
            // and lean then decay by e^-6.5t, which is about 3 % at the 0.55 s end.
            float hop = elapsed < 0.14f ? Mathf.Sin(elapsed / 0.14f * Mathf.PI) * 0.045f * strength : 0f;
            float decay = Mathf.Exp(-elapsed * 6.5f);
            float sway = Mathf.Sin(elapsed * 41f) * 1.1f * strength * decay;
            float lean = Mathf.Sin(elapsed * 33f + 1.3f) * 0.8f * strength * decay;
            box.localPosition = new Vector3(0f, hop, 0f);
            box.localRotation = Quaternion.Euler(lean, 0f, sway);
            yield return null;
        }

        // Resets the box exactly, because the loop stops on a frame with an arbitrary offset still
        // applied.
        box.localPosition = Vector3.zero;
        box.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// The burst: every wall folds down flat and the lid flies off. IsOpen turns
    /// true the moment this starts; the coroutine ends when every wall has landed.
    /// </summary>
    public IEnumerator BurstOpen()
    {
        if (!built || open)
        {
            yield break;
        }

        // open is set before anything yields, so a Rattle or second BurstOpen started during the
        // burst exits at once.
        open = true;
        // Clears any leftover Rattle offset before the walls start to fold.
        box.localPosition = Vector3.zero;
        box.localRotation = Quaternion.identity;

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Generic_Object_Wood_Destroyed_1.ToSoundEffectKey());
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Generic_Impact_Huge_Crumble_1.ToSoundEffectKey(), 0.7f);
        MMCameraShakeEvent.Trigger(0.35f, 0.6f, 22f, 0f, 0f, 0f);

        // Poofs spread across the top of the crate.
        foreach (float side in new[] { -0.32f, 0f, 0.32f })
        {
            GridCreaturePoof.Appear(
                box.TransformPoint(new Vector3(Footprint.x * side, 1.44f, 0f)),
                1.2f);
        }

        StartCoroutine(FlyLid());

        int falling = 0;
        // Delays are in Side order: Front starts first, the sides at 0.05 s and the back last at
        // 0.09 s.
        float[] delays = { 0f, 0.09f, 0.05f, 0.05f };
        for (int i = 0; i < sides.Length; i++)
        {
            falling++;
            // Each Fall decrements the counter when its bounce ends. The loop below waits for all
            // four walls, while the lid flight runs independently.
            StartCoroutine(Fall(sides[i], delays[i], firstToLand: i == 0, done: () => falling--));
        }

        while (falling > 0)
        {
            yield return null;
        }
    }

    /// <summary>
    /// Shows the crate already open, walls flat and lid hidden, without animation.
    /// </summary>
    public void ShowOpen()
    {
        if (!built)
        {
            return;
        }

        open = true;
        box.localPosition = Vector3.zero;
        box.localRotation = Quaternion.identity;
        foreach (Hinge side in sides)
        {
            SetFall(side, 90f);
        }

        // The lid is hidden rather than moved. Calling this after or during BurstOpen leaves the
        // walls flat.
        lid.gameObject.SetActive(false);
    }

    private IEnumerator Fall(Hinge side, float delay, bool firstToLand, System.Action done)
    {
        for (float waited = 0f; waited < delay; waited += Time.deltaTime)
        {
            yield return null;
        }

        for (float elapsed = 0f; elapsed < FallSeconds; elapsed += Time.deltaTime)
        {
            float t = elapsed / FallSeconds;
            // The fall angle eases in quadratically, so a wall accelerates as it falls. At half
            // time it is at 22.5 degrees.
            SetFall(side, 90f * t * t);
            yield return null;
        }

        SetFall(side, 90f);
        Landed(side, firstToLand);

        for (float elapsed = 0f; elapsed < BounceSeconds; elapsed += Time.deltaTime)
        {
            // After landing, the wall lifts back up to 7 degrees and down again over 0.16 s, then
            // is snapped flat.
            SetFall(side, 90f - Mathf.Sin(elapsed / BounceSeconds * Mathf.PI) * BounceDegrees);
            yield return null;
        }

        SetFall(side, 90f);
        done();
    }

    private void Landed(Hinge side, bool firstToLand)
    {
        if (firstToLand)
        {
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Generic_Impact_Thud_Light_1.ToSoundEffectKey(), 1f, 0.7f);
            MMCameraShakeEvent.Trigger(0.25f, 0.45f, 18f, 0f, 0f, 0f);
        }

        // Walls wider than 3 units get three puffs at -W/3, 0 and +W/3 along the top edge, which
        // lies on the floor once the wall is flat. Narrower walls get one puff at the center.
        int puffs = side.Width > 3f ? 3 : 1;
        for (int i = 0; i < puffs; i++)
        {
            float x = puffs == 1 ? 0f : side.Width * (i - 1) / 3f;
            GridCreaturePoof.Vanish(side.Transform.TransformPoint(new Vector3(x, Height, 0f)), 0.7f);
        }
    }

    /// <summary>
    /// Turns a wall about its hinge (local X) after its outward yaw.
    /// </summary>
    private static void SetFall(Hinge side, float degrees)
    {
        // The yaw is applied first, so the fold happens about the wall's own bottom edge, whatever
        // direction the wall faces.
        side.Transform.localRotation = Quaternion.Euler(0f, side.Yaw, 0f) * Quaternion.Euler(degrees, 0f, 0f);
    }

    /// <summary>
    /// The lid flies up and away on a parabola with a spin, then is hidden.
    /// </summary>
    private IEnumerator FlyLid()
    {
        Vector3 start = lid.localPosition;
        Quaternion startRotation = lid.localRotation;
        Vector3 velocity = new Vector3(0.5f, 11f, -1.1f);
        Vector3 spin = new Vector3(240f, 30f, 65f);
        const float flight = LidFlightSeconds;
        for (float elapsed = 0f; elapsed < flight; elapsed += Time.deltaTime)
        {
            // Height follows 11t - 3t², which peaks at about 1.83 s. The 0.9 s flight therefore
            // ends while the lid is still rising, and then the lid is hidden.
            lid.localPosition = start + velocity * elapsed + new Vector3(0f, -3f * elapsed * elapsed, 0f);
            lid.localRotation = Quaternion.Euler(spin * elapsed) * startRotation;
            yield return null;
        }

        lid.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // Meshes and the tape texture were created at runtime by this object, so they are
        // destroyed with it. Entries already destroyed are skipped.
        foreach (Object asset in ownedAssets)
        {
            if (asset != null)
            {
                SyretecObjectUtil.DestroySafely(asset);
            }
        }

        ownedAssets.Clear();
    }

    private enum Side
    {
        Front,
        Back,
        Left,
        Right,
    }

    /// <summary>
    /// A wall child of the box: pivoted on its bottom edge, facing outward
    /// at yaw degrees about +y.
    /// </summary>
    private sealed class Hinge
    {
        public Transform Transform;
        public float Yaw;
        public float Width;
    }
}
