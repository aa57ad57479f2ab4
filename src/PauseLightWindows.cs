using UnityEngine;
using UnityEngine.UI;
using Syretec.HostUi;

/// <summary>
/// The scrim's windows on the dungeon's light. Over the tavern those are the bulbs;
/// in a run they are the torches, read from the shader's fire globals and re-drawn every
/// frame so the flame's flicker plays through. A torch the pause book covers opens no
/// window, and a torch within another window's radius adds none of its own. Each open
/// window also hangs a tinted glow image under the scrim.
/// </summary>
public sealed class PauseLightWindows : MonoBehaviour
{
    /// <summary>The most windows open at once.</summary>
    public const int Max = 6;
    /// <summary>
    /// A glow's reach over its window's radius: the glow image is sized at 3.4 times the radius,
    /// which is 1.7 radii either way.
    /// </summary>
    public const float GlowReach = 1.7f;
    /// <summary>Where the glows hang (the scrim, so they fade in with it).</summary>
    [Tooltip("Where the glows hang (the scrim, so they fade in with it).")]
    [SerializeField] private RectTransform glowRoot;
    [SerializeField] private Sprite glowSprite;
    /// <summary>The pause book: a torch it covers opens no window.</summary>
    [Tooltip("The pause book: a torch it covers opens no window.")]
    [SerializeField] private RectTransform book;
    /// <summary>The dim's images (the scrim's umber and its vignette): they wear the window material.</summary>
    [Tooltip("The dim's images (the scrim's umber and its vignette): they wear the window material.")]
    [SerializeField] private Graphic[] dims = new Graphic[0];
    /// <summary>The tavern's own bulbs round the banner, in reference px from the screen's top left: x, y, radius, strength.</summary>
    [Tooltip("The tavern's own bulbs round the banner, in reference px from the screen's top left: x, y, radius, strength.")]
    [SerializeField] private Vector4[] lobbyWindows = new Vector4[0];
    [SerializeField] private Color lobbyGlow = new Color(1f, 0.77f, 0.43f);
    [SerializeField] private Color torchGlow = new Color(1f, 0.59f, 0.24f);
    /// <summary>A torch's window radius (reference px).</summary>
    [Tooltip("A torch's window radius (reference px).")]
    [SerializeField] private float torchRadius = 110f;
    [SerializeField, Range(0f, 1f)] private float glowAlpha = 0.34f;
    /// <summary>How far a torch's window flickers (a share of its strength).</summary>
    [Tooltip("How far a torch's window flickers (a share of its strength).")]
    [SerializeField, Range(0f, 0.3f)] private float flicker = 0.08f;

    /// <summary>
    /// The dim material's window array and count, read by its shader; the fire globals are read
    /// back from whatever shader code sets them.
    /// </summary>
    private static readonly int WindowsId = Shader.PropertyToID("_Windows");
    private static readonly int WindowCountId = Shader.PropertyToID("_WindowCount");
    private static readonly int FirePositionsId = Shader.PropertyToID("_PaperFirePositions");
    private static readonly int FireCountId = Shader.PropertyToID("_PaperFireCount");

    private readonly System.Collections.Generic.List<Vector4> windows =
        new System.Collections.Generic.List<Vector4>();
    private readonly System.Collections.Generic.List<Image> glows =
        new System.Collections.Generic.List<Image>();
    /// <summary>
    /// Always Max long, so the shader's array keeps one size; the unused tail is zeroed every draw.
    /// </summary>
    private readonly Vector4[] packed = new Vector4[Max];
    private readonly Vector3[] corners = new Vector3[4];
    private Material material;
    private bool torches;
    private float clock;

    /// <summary>The open windows, in the canvas's reference pixels from its own top left.</summary>
    public System.Collections.Generic.IReadOnlyList<Vector4> Windows => windows;

    /// <summary>Reopen the pass over what `context` shows.</summary>
    public void Apply(PauseContext context)
    {
        windows.Clear();
        // Only torches flicker by the flame noise; lobby bulbs breathe, and only in their glow.
        torches = !context.InLobby;
        if (context.InLobby) foreach (var c in lobbyWindows) Add(c);
        else AddTorches();
        Draw();
    }

    private void LateUpdate()
    {
        // With no windows open the material and glows keep their last state and nothing is
        // redrawn.
        if (windows.Count == 0) return;
        // With motion off the flicker rests at its still frame.
        if (!HostUiMotion.Enabled) { if (clock != 0f) { clock = 0f; Draw(); } return; }
        // Unscaled time keeps the flicker going while the game's time scale is paused.
        clock += Time.unscaledDeltaTime;
        Draw();
    }

    /// <summary>
    /// A torch's window at `seconds`: noise re-cast per index, so two windows never
    /// flicker as one flame.
    /// </summary>
    public static float Flicker(float seconds, int index, float depth)
    {
        // At rest the factor is exactly 1, never the noise's value at zero.
        if (seconds <= 0f) return 1f;
        // Perlin noise in 0..1 maps to 1 ± depth; with depth 0.08 the factor stays in 0.92..1.08.
        return 1f + depth * (2f * Mathf.PerlinNoise(seconds * 0.45f + index * 7.31f, index * 3.17f) - 1f);
    }

    /// <summary>A lobby bulb's breath at `seconds` (the lobby has no flame to read).</summary>
    public static float Breathe(float seconds, int index)
    {
        if (seconds <= 0f) return 1f;
        // A 2.6 second sine between 0.85 and 1; the 0.383 phase per index keeps neighbouring bulbs
        // out of step.
        return 0.925f + 0.075f * Mathf.Sin(Mathf.PI * 2f * (seconds / 2.6f + index * 0.383f));
    }

    private void Add(Vector4 window)
    {
        // Windows past Max are dropped silently, first come first kept.
        if (windows.Count < Max) windows.Add(window);
    }

    private void AddTorches()
    {
        var count = Shader.GetGlobalInt(FireCountId);
        var camera = RoomCamera();
        var screen = Screen();
        if (count <= 0 || camera == null || screen == null) return;
        var positions = Shader.GetGlobalVectorArray(FirePositionsId);
        if (positions == null) return;
        var hidden = BookRect(screen);
        var size = screen.rect.size;
        for (var i = 0; i < count && i < positions.Length && windows.Count < Max; i++)
        {
            var viewport = camera.WorldToViewportPoint(positions[i]);
            // A point behind the camera (z at or below 0) would project mirrored; a 2% margin past
            // the viewport edges still lets a torch just off-screen light the rim.
            if (viewport.z <= 0f || viewport.x < -0.02f || viewport.x > 1.02f ||
                viewport.y < -0.02f || viewport.y > 1.02f) continue;
            // Viewport y runs up from the bottom; windows are kept from the top left, hence the
            // flip.
            var at = new Vector2(viewport.x * size.x, (1f - viewport.y) * size.y);
            if (hidden.Contains(at)) continue; // the cover blocks the light outright
            var blended = false;
            foreach (var existing in windows)
                blended |= Vector2.Distance(existing, at) < torchRadius;
            if (!blended) Add(new Vector4(at.x, at.y, torchRadius, 1f));
        }
    }

    /// <summary>The dungeon's camera, or null where none is active.</summary>
    private static Camera RoomCamera()
    {
        var room = FindFirstObjectByType<GridCameraController>();
        return room != null && room.Camera != null && room.Camera.isActiveAndEnabled ? room.Camera : null;
    }

    private RectTransform Screen()
    {
        var canvas = GetComponentInParent<Canvas>();
        return canvas != null ? (RectTransform)canvas.rootCanvas.transform : null;
    }

    /// <summary>The book's box in this overlay's reference pixels, inset by a margin.</summary>
    private Rect BookRect(RectTransform screen)
    {
        // An empty rect at the origin, so no torch counts as covered.
        if (book == null) return Rect.zero;
        book.GetWorldCorners(corners);
        // World corners run bottom-left, top-left, top-right, bottom-right; corners 1 and 3 give
        // the top-left and bottom-right in top-left coordinates.
        var min = FromTopLeft(screen, corners[1]);
        var max = FromTopLeft(screen, corners[3]);
        // Inset 40 px on three sides and 20 px at the bottom, so a torch just inside the book's
        // edge still opens a window.
        return Rect.MinMaxRect(min.x + 40f, min.y + 40f, max.x - 40f, max.y - 20f);
    }

    private Vector2 FromTopLeft(RectTransform screen, Vector3 world)
    {
        var local = screen.InverseTransformPoint(world);
        return new Vector2(local.x - screen.rect.xMin, screen.rect.yMax - local.y);
    }

    private Vector3 ToWorld(RectTransform screen, Vector2 fromTopLeft)
    {
        return screen.TransformPoint(new Vector3(
            screen.rect.xMin + fromTopLeft.x, screen.rect.yMax - fromTopLeft.y, 0f));
    }

    private void Draw()
    {
        var screen = Screen();
        if (screen == null) return;
        EnsureMaterial();
        for (var i = 0; i < Max; i++)
        {
            if (i >= windows.Count) { packed[i] = Vector4.zero; continue; }
            var window = windows[i];
            var f = window.w * (torches ? Flicker(clock, i, flicker) : 1f);
            // The dims may sit on another canvas; the windows must be given in that canvas's local
            // space.
            var dimWorld = dims.Length > 0 && dims[0] != null && dims[0].canvas != null
                ? dims[0].canvas.transform
                : screen;
            var local = dimWorld.InverseTransformPoint(ToWorld(screen, window));
            // the radius in reference px, whichever transforms walk the two canvases
            var scale = screen.lossyScale.x / Mathf.Max(1e-6f, dimWorld.lossyScale.x);
            packed[i] = new Vector4(local.x, local.y, window.z * scale, f);
        }
        if (material != null)
        {
            material.SetVectorArray(WindowsId, packed);
            // The count lets the shader skip the zeroed tail of the packed array.
            material.SetFloat(WindowCountId, windows.Count);
        }
        HangGlows(screen);
    }

    /// <summary>
    /// The dim's own images' material, copied from their first image and shared by all
    /// of them so they wear the windows.
    /// </summary>
    private void EnsureMaterial()
    {
        if (material != null) return;
        var image = dims.Length > 0 ? dims[0] : null;
        if (image == null || image.material == null || image.material.shader == null ||
            !image.material.HasProperty(WindowsId)) return;
        // A copy, so the shared source material is never changed; it is destroyed in OnDestroy.
        material = new Material(image.material) { name = image.material.name + " (pause)" };
        foreach (var graphic in dims)
            if (graphic != null) graphic.material = material;
    }

    private void HangGlows(RectTransform screen)
    {
        if (glowRoot == null || glowSprite == null) return;
        var tint = torches ? torchGlow : lobbyGlow;
        for (var i = 0; i < Max; i++)
        {
            var lit = i < windows.Count;
            // Glows are only created up to the highest open window; later unused slots need no
            // hiding.
            if (!lit && i >= glows.Count) break;
            var glow = i < glows.Count ? glows[i] : NewGlow(i);
            if (glow.gameObject.activeSelf != lit) glow.gameObject.SetActive(lit);
            if (!lit) continue;
            var window = windows[i];
            var rect = glow.rectTransform;
            var local = glowRoot.InverseTransformPoint(ToWorld(screen, window));
            rect.localPosition = new Vector3(local.x, local.y, 0f);
            rect.sizeDelta = Vector2.one * (3.4f * window.z);
            var strength = torches
                ? packed[i].w
                : window.w * Breathe(clock, i);
            glow.color = new Color(tint.r, tint.g, tint.b, glowAlpha * strength);
        }
    }

    private Image NewGlow(int index)
    {
        var go = new GameObject("Glow" + index, typeof(RectTransform)) { layer = gameObject.layer };
        go.SetActive(false); // born inactive: HangGlows shows it when its window is open
        go.transform.SetParent(glowRoot, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        var image = go.AddComponent<Image>();
        image.sprite = glowSprite;
        image.raycastTarget = false;
        glows.Add(image);
        return image;
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
