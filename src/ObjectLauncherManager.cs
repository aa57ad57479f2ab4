using System;
using System.Collections.Generic;
using Syretec;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Central manager for the object launcher view: aspect-ratio sizing for the render texture,
/// dice launching via <see cref="DiceLauncher"/>, and switching between camera views.
/// </summary>
public class ObjectLauncherManager : MonoBehaviour
{
    /// <summary>
    /// Default frames the cage top-down for dice; Upright frames the upright launch scene for
    /// darts, picked in SetCameraViewInternal.
    /// </summary>
    public enum LauncherCameraView
    {
        Default,
        Upright
    }

    [Header("Launchers")]
    [SerializeField]
    private DiceLauncher diceLauncher;

    [Header("Setup")]
    [SerializeField]
    private Camera objectLauncherViewCamera;

    [Header("Camera Positions")]
    [Tooltip("Default camera placement (top-down look at the Physical Cage). Used for dice / generic launches.")]
    [SerializeField]
    private Transform defaultCameraPosition;

    [Tooltip("Upright camera placement (looks horizontally at the UprightLaunchScene). Used for darts.")]
    [SerializeField]
    private Transform uprightCameraPosition;

    public static ObjectLauncherManager Instance { get; private set; }
	private RenderTexture objectLauncherViewRenderTexture;

    public DiceLauncher DiceLauncher => diceLauncher;

    public Camera ObjectLauncherViewCamera => objectLauncherViewCamera;

    public RenderTexture ObjectLauncherViewTexture => objectLauncherViewRenderTexture;
    // Scaled on X so the physical cage follows the screen's aspect ratio
    [SerializeField]
    private Transform aspectRatioSizer;

    // 16:9 reference aspect ratio
    private const float ReferenceAspectRatio = 1.7777778f;

    // Height of the plane used by TryGetCagePointAt, relative to the aspect-ratio sizer
    private const float ReadingHeight = 1.5f;

    [Header("Target Zones")]
    [SerializeField]
    private TargetZoneMap targetZoneMap;
    public TargetZoneMap TargetZoneMap => targetZoneMap;

    private void Awake()
    {
        // A second manager destroys its own GameObject, so the first registered instance keeps
        // owning the render texture.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        MatchScreenSize();
    }

    private void LateUpdate()
    {
        // Only the registered instance resizes, so a duplicate awaiting destruction never
        // reallocates the shared texture.
        if (Instance != this)
            return;

        // Checked every frame because window resizes raise no event here; MatchScreenSize returns
        // early when the size is unchanged.
        MatchScreenSize();
    }

    private void OnDestroy()
    {
        // The render texture is created in code, so it must be released and destroyed here or its
        // GPU memory outlives the manager.
        if (objectLauncherViewRenderTexture != null)
        {
            objectLauncherViewRenderTexture.Release();
            Destroy(objectLauncherViewRenderTexture);
            objectLauncherViewRenderTexture = null;
        }

        // Cleared only when this object is the registered one, so a destroyed duplicate never
        // unregisters the live manager.
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Clears every launched dice and dart still in flight (fade-out), e.g. when a gameplay round ends.
    /// </summary>
    public static void ClearAllLaunchedObjects(float diceFadeOutDuration = 0f)
    {
        if (Instance == null)
            return;

        // The dice fade time also drives the dart clear, so both kinds of object vanish together.
        Instance.diceLauncher?.FadeOutAndReturnAllDiceToPool(diceFadeOutDuration);

        DartLauncher dartLauncher = DartLauncher.FindInLoadedScene();
        if (dartLauncher != null)
            dartLauncher.ClearAllDarts(diceFadeOutDuration);
    }

    /// <summary>
    /// Shows or hides the launcher viewport camera (which renders the physical cage).
    /// </summary>
    public static void SetViewVisible(bool visible)
    {
        if (Instance == null || Instance.objectLauncherViewCamera == null)
            return;

        // Assigned only on change, so repeated calls with the same value do not touch the camera.
        if (Instance.objectLauncherViewCamera.enabled != visible)
            Instance.objectLauncherViewCamera.enabled = visible;
    }

    /// <summary>
    /// Whether the launcher viewport camera (and thus the physical cage the minigame renders) is currently visible.
    /// </summary>
    public static bool IsViewVisible => Instance != null
        && Instance.objectLauncherViewCamera != null
        && Instance.objectLauncherViewCamera.enabled;

    public static void SetCameraView(LauncherCameraView view)
    {
        if (Instance == null) return;
        Instance.SetCameraViewInternal(view);
    }

    private void SetCameraViewInternal(LauncherCameraView view)
    {
        if (objectLauncherViewCamera == null)
        {
            Debug.LogError("[ObjectLauncherManager] No launcher view camera assigned.", this);
            return;
        }

        // Any view other than Upright falls back to the default position.
        Transform targetPosition = view == LauncherCameraView.Upright
            ? uprightCameraPosition
            : defaultCameraPosition;

        if (targetPosition == null)
        {
            Debug.LogWarning($"[ObjectLauncherManager] No camera position assigned for view '{view}'.", this);
            return;
        }

        // The camera snaps to the target with no transition.
        objectLauncherViewCamera.transform.SetPositionAndRotation(
            targetPosition.position,
            targetPosition.rotation
        );
    }

    /// <summary>
    /// Spawns and launches a batch of dice deterministically; forwards to <see cref="DiceLauncher"/>.
    /// Does nothing when the manager or launcher is missing.
    /// </summary>
    public static void LaunchDiceDeterministic(
        IReadOnlyList<(DiceType Type, int DiceMaskIndex)> diceRequests,
        SkillGameSpecialEffect specialEffect = SkillGameSpecialEffect.Normal,
        Vector3? requestedThrowVelocity = null,
        DiceSkinId requestedDiceSkin = DiceSkinId.Red,
        DiceSkinId fallbackDiceSkin = DiceSkinId.Red,
        bool playCriticalVFXAndSFXOnLanding = false,
        Vector3? landOn = null,
        float horizontalSpawnpointOffset = 0f,
        bool enableShadowSprite = false,
        bool enableDustTrail = false,
        Action<DeterministicDice, int> onDiceLanded = null,
        string diceStyle = null)
    {
        if (Instance == null)
            return;

        if (Instance.diceLauncher == null)
        {
            Debug.LogError("[ObjectLauncherManager] No DiceLauncher assigned.", Instance);
            return;
        }

        // DiceLauncher takes the spawn offset fourth, not in this method's parameter order, so the
        // arguments are reordered here on purpose.
        Instance.diceLauncher.LaunchDiceDeterministic(
            diceRequests,
            specialEffect,
            requestedThrowVelocity,
            horizontalSpawnpointOffset,
            requestedDiceSkin,
            fallbackDiceSkin,
            playCriticalVFXAndSFXOnLanding,
            landOn,
            enableShadowSprite,
            enableDustTrail,
            onDiceLanded,
            diceStyle);
    }

    /// <summary>
    /// Non-deterministic dice launch; forwards to <see cref="DiceLauncher.LaunchDiceNonDeterministic"/>.
    /// Returns the spawned dice, or <c>null</c> if the manager or launcher is missing.
    /// </summary>
    public static List<DeterministicDice> LaunchDiceNonDeterministic(
        IReadOnlyList<DiceType> types,
        SkillGameSpecialEffect specialEffect = SkillGameSpecialEffect.Normal,
        Vector3? requestedThrowVelocity = null,
        float horizontalSpawnpointOffset = 0f,
        DiceSkinId requestedDiceSkin = DiceSkinId.Red,
        DiceSkinId fallbackDiceSkin = DiceSkinId.Red,
        bool playCriticalVFXAndSFXOnLanding = false,
        bool enableShadowSprite = false,
        bool enableDustTrail = false,
        Action<DeterministicDice, int> onDiceCameToRest = null,
        string diceStyle = null)
    {
        if (Instance == null)
            return null;

        if (Instance.diceLauncher == null)
        {
            Debug.LogError("[ObjectLauncherManager] No DiceLauncher assigned.", Instance);
            return null;
        }

        return Instance.diceLauncher.LaunchDiceNonDeterministic(
            types,
            specialEffect,
            requestedThrowVelocity,
            horizontalSpawnpointOffset,
            requestedDiceSkin,
            fallbackDiceSkin,
            playCriticalVFXAndSFXOnLanding,
            enableShadowSprite,
            enableDustTrail,
            onDiceCameToRest,
            diceStyle);
    }

    /// <summary>
    /// Fades out and returns every dice in the launcher to the pool.
    /// </summary>
    /// <param name="fadeOutDuration">
    /// Seconds each dice is faded before returning; <c>0</c> returns them immediately.
    /// </param>
    public static void FadeOutAndClearAllDice(float fadeOutDuration)
    {
        if (Instance == null)
            return;

        Instance.diceLauncher?.FadeOutAndReturnAllDiceToPool(fadeOutDuration);
    }

    public static (DiceSkinId ComputedDiceSkin, DiceSkinId PlayerDiceSkin, string DiceStyle) ResolveDiceSkinsForPlayer(
        Player player,
        PlayerSlot playerSlot,
        DiceType diceType)
    {
        // A missing slot falls back to the global default skin; the player's own skin still wins
        // in ResolveDiceLookForPlayer.
        DiceSkinId fallbackDiceSkin = playerSlot != null
            ? playerSlot.GetDefaultDiceSkin()
            : DiceTextureAddressableService.GlobalFallbackDiceSkinId;

        // diceType is not used in resolving the look.
        return ResolveDiceLookForPlayer(player, fallbackDiceSkin);
    }

    /// <summary>
    /// Parses <see cref="Player.DiceSkin"/> into a <see cref="DiceSkinId"/>, returning the parsed
    /// skin when present, otherwise the supplied slot skin, along with the slot skin and the player's dice style.
    /// </summary>
    public static (DiceSkinId ComputedDiceSkin, DiceSkinId PlayerDiceSkin, string DiceStyle) ResolveDiceLookForPlayer(
        Player player,
        DiceSkinId slotDiceSkin)
    {
        DiceSkinId fallbackDiceSkin = slotDiceSkin;

        DiceSkinId diceSkin;
        // A blank or unknown skin name, matched without regard to case, yields the slot skin
        // instead of failing.
        if (player != null
            && !string.IsNullOrWhiteSpace(player.DiceSkin)
            && Enum.TryParse(player.DiceSkin, ignoreCase: true, out DiceSkinId parsedDiceSkin))
        {
            diceSkin = parsedDiceSkin;
        }
        else
        {
            diceSkin = fallbackDiceSkin;
        }

        // The returned PlayerDiceSkin is always the slot skin, never the parsed one.
        return (diceSkin, fallbackDiceSkin, DiceStyleRecipe.StyleOfItem(player != null ? player.DiceStyle : null, null));
    }

    /// <summary>
    /// Casts a viewport ray onto the cage plane lying <see cref="ReadingHeight"/> above the aspect-ratio sizer.
    /// </summary>
    public bool TryGetCagePointAt(Vector2 viewport, out Vector3 point)
    {
        point = default;
        if (objectLauncherViewCamera == null || aspectRatioSizer == null)
            return false;

        Ray ray = objectLauncherViewCamera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0f));
        // The plane follows the sizer's rotation and scale, so hit points stay right after the
        // aspect-ratio stretch.
        Plane xzPlane = new Plane(aspectRatioSizer.up, aspectRatioSizer.TransformPoint(new Vector3(0f, ReadingHeight, 0f)));
        // Returns false when the ray is parallel to the plane or the plane lies behind the camera.
        if (!xzPlane.Raycast(ray, out float enter))
            return false;

        point = ray.GetPoint(enter);
        return true;
    }

    private void MatchScreenSize()
    {
        int width = Screen.width;
        int height = Screen.height;

        // Reallocates only when the screen size changes; a texture that was never created is
        // always built.
        if (objectLauncherViewRenderTexture != null
            && objectLauncherViewRenderTexture.width == width
            && objectLauncherViewRenderTexture.height == height)
            return;

        // The texture is sized before the cage, and the camera aspect is reset inside the resize.
        CreateOrResizeLauncherRenderTexture(width, height);
        ApplyAspectRatioToPhysicalCage(width, height);
    }

    private void ApplyAspectRatioToPhysicalCage(int width, int height)
    {
        if (aspectRatioSizer == null)
            return;

        // Guards the division on a zero-height screen, for example while minimized.
        if (height < 1)
            return;

        float screenAspectRatio = (float)width / height;
        // Example: a 2400x1080 screen gives 2.222 / 1.778 = 1.25, so the cage is 25% wider; on a
        // 16:9 screen the scale stays 1.
        float sizer = screenAspectRatio / ReferenceAspectRatio;
        aspectRatioSizer.localScale = new Vector3(sizer, 1f, 1f);
    }

    private void CreateOrResizeLauncherRenderTexture(int width, int height)
    {
        // A minimized window reports zero size; no texture is made until a real size is known.
        if (width < 1 || height < 1)
            return;

        if (objectLauncherViewRenderTexture == null)
        {
            // 24-bit depth buffer with a half-float HDR colour format.
            objectLauncherViewRenderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGBHalf);
            objectLauncherViewRenderTexture.Create();

            Debug.Log($"[ObjectLauncherManager] Created launcher RenderTexture {width}x{height}");
        }
        else
        {
            // Width and height can only be set on a released texture, so it is released, resized
            // and then created again.
            objectLauncherViewRenderTexture.Release();
            objectLauncherViewRenderTexture.width = width;
            objectLauncherViewRenderTexture.height = height;
            objectLauncherViewRenderTexture.Create();

            Debug.Log($"[ObjectLauncherManager] Resized launcher RenderTexture to {width}x{height}");
        }

        if (objectLauncherViewCamera != null)
        {
            objectLauncherViewCamera.targetTexture = objectLauncherViewRenderTexture;
            // Resetting lets the camera take its aspect from the new target size and not keep a
            // stale one.
            objectLauncherViewCamera.ResetAspect();
        }
    }

    public static Vector3 ConvertWebAppVelocityToUnityVelocity(Vector3 webAppVelocity)
    {
        // Web-app Z is mirrored to match Unity's forward axis; all axes are then scaled by 0.75,
        // so (4, 2, 8) becomes (3, 1.5, -6).
        const float cageDepthScale = 0.75f;

        return new Vector3(
            webAppVelocity.x,
            webAppVelocity.y,
            -webAppVelocity.z
        ) * cageDepthScale;
    }

    /// <summary>
    /// Linear remap of web‑app normalized X (<c>-1..1</c>, negative = left, positive = right) into Unity world X.
    /// Unity spawn baseline is <c>-7</c> at normalized <c>-1</c> and <c>7</c> at <c>1</c>.
    /// </summary>
    public static float ConvertWebAppNormalizedOffsetToUnityHorizontalSpawnOffset(float webAppOffsetXNormalized)
    {
        const float unityXMin = -7f;
        const float unityXMax = 7f;

        // Inputs outside -1..1 are clamped to the cage edges, so 0 maps to 0 and 0.5 maps to 3.5.
        float offset = Mathf.Clamp(webAppOffsetXNormalized, -1f, 1f);
        float normalizedToUnit01 = (offset + 1f) * 0.5f;

        return Mathf.Lerp(unityXMin, unityXMax, normalizedToUnit01);
    }
}
