using UnityEngine;
using System;
using System.Collections;
using DG.Tweening;
using Spine.Unity;

namespace Syretec {

/// <summary>
/// Pure visual representation of a character on the grid.
/// No game logic — just renders the character model, plays animations,
/// and handles movement interpolation.
///
/// Sits on the character prefab alongside CharacterRepresentationSlot components.
/// Created/positioned by GridCharacterManager.
/// </summary>
public class GridCharacterVisual : MonoBehaviour, GridCharacterStatsBinder.ICombatReactions, GridCharacterStatsBinder.IDownedPoseRestore {
    // ==================== SERIALIZED REFERENCES ====================
    [SerializeField] private CharacterRepresentationSlot characterSlot;

    [SerializeField] private Transform canvasPrefabSlot;
    [SerializeField] private Transform worldspacePrefabSlot;
    [SerializeField] private Canvas worldCanvas;

    // Read-only — exposed so the manager can pair a visual with its entity's agent binding.
    public Transform WorldCanvasTransform => worldCanvas != null ? worldCanvas.transform : null;

    [SerializeField] private GridCharacterOverheadPanel overheadPanel;
    [SerializeField] private SpriteRenderer shadowSprite;

    // Spawnpoint for floating texts.
    [SerializeField] private Transform floatingTextSpawnpoint; 

    // Offset applied to this visual's existing overhead UI bindings (local state only).
    private Vector3 appliedFloatingTextOffset;
    
    [Header("Dynamic Tilting")]
    [SerializeField] private bool enableDynamicTilting = false;
    [SerializeField] private GameObject dynamicTiltingTarget;
    private float maxDynamicTiltAngle = -25f;

    [Header("VFX")]
    [SerializeField] private bool allowDustTrail = false;
    [SerializeField] private ParticleSystem dustTrailParticleSystem;

    [SerializeField] private GridCharacterAudioManager audioManager;

    private Camera billboardCamera;
    public Camera BillboardCamera => billboardCamera;

    // When set, replaces the camera-facing yaw computed in LateUpdate.
    public Quaternion? BillboardRotationOverride { get; set; }

    // ==================== SHADOW PRESENTATION ====================
    // The shadow is held at a single composed alpha. Dimming sources (sneaking,
    // dialogue occlusion) arrive as factors and are combined; nothing
    // reads or gates on another source's state, so the two cannot fight.
    private float defaultShadowAlpha = 1f;

    // Cached resting scale of the shadow sprite, captured once at Awake.
    // Death and revive tweens both compose against this base so the shadow
    // returns to its designer-tuned silhouette, not a flat unit scale.
    private Vector3 defaultShadowScale = Vector3.one;

    // Active DOTween handles for the shadow alpha / scale / offset. Stored so a fast second
    // tween can kill the prior firing instead of fighting it mid-flight.
    private Tween shadowAlphaTween;
    private Tween shadowScaleTween;
    private Tween shadowOffsetTween;

    // Master alpha for the whole character — see ApplyBodyAlpha.
    private Tween bodyAlphaTween;

    // Dimmed to this factor while the character is sneaking.
    private const float SNEAK_ALPHA = 0.45f;

    // Dimmed to this factor while the character is hidden behind dialogue.
    private const float DIALOGUE_OCCLUSION_ALPHA = 0f;
    private bool isSneaking;

    // True while the character is requested to fade behind the dialogue UI.
    private bool isDialogueOcclusionFaded;

    // True while the occlusion fade is parked off; the request flag above stays as it is.
    private bool isOcclusionFadeSuspended;
    private bool OcclusionDimActive =>
        isDialogueOcclusionFaded && !isOcclusionFadeSuspended;

    // The shadow's rest-state local position, captured at Awake. The death
    // tween offsets the shadow from this along the local depth axis.
    private Vector3 defaultShadowLocalPosition;

    // Test-observability only: overrides the SpineDataSO used to resolve the death shadow look.
    private SpineDataSO spineDataOverrideForTests;

    // ==================== STATE ====================
    private string entityId;
    private CharacterId characterId;
    private GridCharacterStatsBinder statsBinder;

    // Set while a character is dead/downed. Movement, idle, and combat-reaction
    // animations are all suppressed while the silhouette is on the grid.
    private bool isInDownedPose;

    private Coroutine moveCoroutine;

    // Settle intent for the step now in flight — set only by `SettleToIdle` when
    // a moving visual receives a wait-until-idle. The idle is replayed on arrival
    // instead of interrupting the walk.
    private bool settleIdleOnArrival;

    // Destination and idle-on-arrival flag of the step currently in flight.
    private (Vector3 destination, bool playIdleOnArrival)? stepInFlight;

    private const float SPEED_THRESHOLD_FOR_RUN_ANIMATION = 3.75f;

    // Set for the whole of a step's lifetime, cleared ONLY when the step completes
    // (`CompleteStep`)/stops (`StopMove`) or is retargeted (`BeginStep`).
    public bool IsMoving => stepInFlight.HasValue;

    // Recorded at terminal completion so a visual left disabled mid-step
    // resumes its resting idle when re-shown.
    private bool playIdleWhenShown;

    public bool IsInDownedPose => isInDownedPose;
    public string EntityId => entityId;
    public CharacterId CharacterId => characterId;

    // True once the visual has a representation loaded into its character slot.
    public bool HasLoadedRepresentation =>
        characterSlot?.loadedCharacterRepresentation != null;

    public GridCharacterOverheadPanel OverheadPanel => overheadPanel;

    // ==================== INITIALIZATION ====================

    private void Awake() {
        CaptureShadowRestingState();
        // Starts the trail at spawn when it is allowed.
        if (this.allowDustTrail) {
            ActivateDustTrail();
        }
    }

    public void SetEntityId(string newEntityId) {
        entityId = newEntityId;
        // The object name follows the entity id so it can be found in the hierarchy.
        gameObject.name = "GridChar_" + newEntityId;
    }

    // Per-character grounding multipliers, layered on top of the design-time silhouette scale.
    public void SetShadowScale(float widthMultiplier, float depthMultiplier) {
        if (shadowSprite == null) return;

        Vector3 designScale = shadowSprite.transform.localScale;
        shadowSprite.transform.localScale = new Vector3(
            designScale.x * widthMultiplier,
            designScale.y * depthMultiplier,
            designScale.z);

        // Later shadow tweens compose against the grounded resting scale.
        defaultShadowScale = shadowSprite.transform.localScale;
    }

    public void Initialize(string entityId, CharacterId characterId, PlayerEquipment equipment = null,
                           AuthoredCharacterLook authoredLook = null) {
        this.entityId = entityId;
        this.characterId = characterId;
        // Re-seat the rig bookkeeping on the base rig too.
        loadedRigCharacterId = characterId;
        // A re-seated visual starts healthy.
        isInDownedPose = false;
        this.authoredLook = authoredLook;

        // Load the character representation via the prefab's slot.
        if (characterSlot != null) {
            characterSlot.LoadViaCharacterId(characterId, canvasPrefabSlot, worldspacePrefabSlot);

            characterSlot.loadedCharacterRepresentation?.InitializeForGridEnvironment();
            characterSlot.Spine()?.ApplyCosmetics(characterId, equipment, authoredLook);

            // Runs after the load because the height is read from the newly loaded rig's
            // SpineDataSO.
            ApplyOverheadUIHeightOffset();
            ApplyPaperPresentation();
        } else {
            Debug.LogWarning($"[GridCharacterVisual] No CharacterRepresentationSlot assigned for entity {entityId}");
        }

        // Initialize the audio manager that was spawned alongside the character
        if (audioManager != null) {
            audioManager.Initialize(characterId, characterSlot);
        }

        // Set up WorldSpace canvas
        if (worldCanvas != null) {
            worldCanvas.renderMode = RenderMode.WorldSpace;
        }
    }

    // Papercraft reskin for grid-rendered characters. Assets resolve at runtime
    // through `PapercraftRoomAssets`.
    private void ApplyPaperPresentation() {
        PapercraftRoomAssets assets = PapercraftRoomAssets.Load();
        if (assets == null || assets.characterPaper == null) return;

        SkeletonGraphic[] skeletons =
            GetComponentsInChildren<SkeletonGraphic>(includeInactive: true);
        foreach (SkeletonGraphic skeletonGraphic in skeletons) {
            PapercraftSpineRenderer papercraftRenderer =
                skeletonGraphic.GetComponent<PapercraftSpineRenderer>();
            if (papercraftRenderer == null) {
                papercraftRenderer =
                    skeletonGraphic.gameObject.AddComponent<PapercraftSpineRenderer>();
            }
            // An already rendering papercraft renderer is left alone. Rebuilding the rig adds
            // renderers only to the new skeletons.
            if (papercraftRenderer.IsRendering) continue;
            papercraftRenderer.Initialize(assets.characterPaper);
        }

        // The flat elliptical shadow sprite is retired on papercraft grid actors.
        if (shadowSprite != null) shadowSprite.enabled = false;
    }

    // ==================== APPEARANCE ====================

    public void SetCharacterOutline(Color color)
    {
        // A fully transparent colour is treated as a request for a white outline.
        characterSlot?.Spine()?.Outline.Set(color.a == 0 ? Color.white : color);
    }

    public void RefreshCosmetics(PlayerEquipment equipment) {
        characterSlot?.Spine()?.ApplyCosmetics(characterId, equipment, authoredLook);
    }

    // The rig a visual reloads when it must wear a drawing.
    public const CharacterId DrawingRigCharacterId = CharacterId.Custom;

    // What this visual's representation was authored as, preserved so a
    // rebuild after a rig reload still applies the character's own look.
    private AuthoredCharacterLook authoredLook;

    // The rig currently loaded by this visual, kept in lockstep with `characterSlot` through
    // both seat paths — `Initialize` and `SwapToDrawingRig`.
    private CharacterId loadedRigCharacterId;

    public Sprite AppliedDrawingSprite {
        get {
            SpineUICharacterRepresentation spine = characterSlot != null ? characterSlot.Spine() : null;
            return (spine != null && spine.spineUIAnimationController != null)
                ? spine.spineUIAnimationController.AppliedDrawingSprite
                : null;
        }
    }

    // Replaces this visual's skeleton mesh with a drawing. A rig that cannot take the drawing
    // is first swapped for the drawing rig.
    public bool ApplyDrawnSprite(Texture2D texture) {
        if (texture == null) return false;

        SpineUIAnimationController controller = characterSlot?.Spine()?.spineUIAnimationController;
        if (controller == null) {
            Debug.LogWarning($"[GridCharacterVisual] No Spine controller on '{entityId}'; drawn sprite not applied");
            return false;
        }

        if (!controller.CanReplaceMeshAttachment) {
            // Returns without touching the drawing when the rig swap fails or cannot happen.
            if (!SwapToDrawingRig())
                return false;

            // The controller the swap built is the live one; the local reference above predates it.
            controller = characterSlot?.Spine()?.spineUIAnimationController;
            // The freshly loaded drawing rig may still refuse the drawing. In that case the
            // character stays on the drawing rig.
            if (controller == null || !controller.CanReplaceMeshAttachment) {
                Debug.LogWarning($"[GridCharacterVisual] Drawing rig on '{entityId}' cannot wear a drawing; drawn sprite not applied");
                return false;
            }
        }

        if (!controller.ReplaceMeshAttachment(texture))
            return false;

        FaceAsDrawn();
        return true;
    }

    // Reloads this visual's representation with the drawing rig. Returns false when there is
    // nothing to load or the load fails — and on that failure the prior rig is restored.
    private bool SwapToDrawingRig() {
        // Already on the drawing rig means there is nothing to swap to, so this reports failure.
        if (characterSlot == null || loadedRigCharacterId == CharacterId.Custom)
            return false;

        // Resolve the target before handing LoadViaCharacterId something it cannot instantiate.
        if (CharacterPrefabAddressableService.Instance.GetPrefab(CharacterId.Custom) == null) {
            Debug.LogWarning($"[GridCharacterVisual] No '{CharacterId.Custom}' prefab; '{entityId}' keeps its authored rig and its drawing is dropped");
            return false;
        }

        characterSlot.LoadViaCharacterId(CharacterId.Custom, canvasPrefabSlot, worldspacePrefabSlot);
        if (characterSlot.loadedCharacterRepresentation == null) {
            Debug.LogWarning($"[GridCharacterVisual] Loading the '{CharacterId.Custom}' rig for '{entityId}' produced no representation; restoring '{loadedRigCharacterId}'");

            // Reload the prior rig and its look so the wearer survives a failed drawing apply.
            characterSlot.LoadViaCharacterId(loadedRigCharacterId, canvasPrefabSlot, worldspacePrefabSlot);
            characterSlot.loadedCharacterRepresentation?.InitializeForGridEnvironment();
            characterSlot.Spine()?.ApplyAuthoredLook(authoredLook);
            return false;
        }
        // Updated only after a successful load, so the failure path above can still name the prior
        // rig.
        loadedRigCharacterId = CharacterId.Custom;

        // Fresh instance, exactly as the initial seat.
        characterSlot.loadedCharacterRepresentation.InitializeForGridEnvironment();
        ApplyPaperPresentation();
        ApplyOverheadUIHeightOffset();

        // Mirror the audio re-init of `Initialize` for the newly loaded representation.
        if (audioManager != null)
            audioManager.Initialize(characterId, characterSlot);

        return true;
    }

    public void SetBodyTint(Color tint) {
        SkeletonGraphic skeletonGraphic = characterSlot?.Spine()?.spineUIAnimationController?.skeletonGraphic;
        if (skeletonGraphic == null) return;

        // Only the first tint records the original colour. Tinting twice and then clearing returns
        // to the pre-tint colour, not to the first tint.
        Color currentBodyColor = bodyTintOriginal ?? skeletonGraphic.color;
        bodyTintOriginal = currentBodyColor;

        skeletonGraphic.color = tint;
    }
    
    public void ClearBodyTint() {
        if (!bodyTintOriginal.HasValue) return;

        SkeletonGraphic skeletonGraphic = characterSlot?.Spine()?.spineUIAnimationController?.skeletonGraphic;
        if (skeletonGraphic != null) skeletonGraphic.color = bodyTintOriginal.Value;
        
        // Reset so the next `SetBodyTint` captures a fresh original.
        bodyTintOriginal = null;
    }

    // Re-resolves this visual's overhead-UI height from its SpineDataSO and applies it.
    private void ApplyOverheadUIHeightOffset() {
        SpineDataSO spineData = characterSlot?.Spine()?.spineUIAnimationController?.spineDataSO;
        float height = spineData != null ? spineData.verticalOffsetForGridOverheadUI : 0f;
        SetOverheadUIOffset(new Vector3(0f, height, 0f));
    }

    // Sets the overhead panel's offset and shifts the floating-text spawnpoint by the difference
    // between the requested offset and the currently-applied one, so the spawnpoint's own base
    // position is kept.
    public void SetOverheadUIOffset(Vector3 offset) {
        if (overheadPanel != null) overheadPanel.SetCharacterOffset(offset);
        if (floatingTextSpawnpoint != null) {
            // Only the difference is applied, so repeated calls do not stack. For example, with
            // (0,1,0) already applied, a request for (0,1.5,0) moves the spawnpoint up by 0.5.
            floatingTextSpawnpoint.localPosition += offset - appliedFloatingTextOffset;
            appliedFloatingTextOffset = offset;
        }
    }


    private void LateUpdate() {
        CharacterRepresentation loaded = characterSlot?.loadedCharacterRepresentation;

        // A rig that does not use the camera billboard keeps its authored pose.
        if (loaded != null && !loaded.UsesCameraBillboard) return;

        // No camera wired means nothing to billboard against.
        if (billboardCamera == null) return;

        // Billboarding: face the camera around Y so the grid character reads as a
        // 2D sprite.
        Vector3 toCam = billboardCamera.transform.forward;
        toCam.y = 0f;
        // When the camera looks almost straight down, its horizontal forward vanishes. The last
        // rotation is kept rather than building a look rotation from a near-zero vector.
        if (toCam.sqrMagnitude < 0.001f) return;

        // A billboard override supersedes the camera-facing yaw.
        transform.rotation = BillboardRotationOverride
            ?? Quaternion.LookRotation(toCam);
        UpdateDynamicTilting();
    }

    private void OnDestroy() {
        shadowAlphaTween?.Kill(false);
        shadowScaleTween?.Kill(false);
        shadowOffsetTween?.Kill(false);
        bodyAlphaTween?.Kill(false);
        // Tweens are killed before teardown so none runs on a destroyed sprite or CanvasGroup.
        UnbindStats();
        Cleanup();
    }

    // ==================== POSITION & MOTION ====================

    public void SetBillboardCamera(Camera cam) {
        billboardCamera = cam;

        // A camera that becomes available after seating must also reach the world canvas.
        if (worldCanvas != null)
            worldCanvas.worldCamera = cam;

        // Push the camera to the overhead panel too.
        if (overheadPanel != null)
            overheadPanel.SetBillboardCamera(cam);
    }

    // Teleport immediately (no animation).
    public void SetWorldPosition(Vector3 worldPos) {
        StopMove();
        transform.position = worldPos;
    }

    // Animate movement to a target world position over the given duration.
    //
    // `playIdleOnArrival`, when false, keeps the walk animation live past the
    // arrival instead of swapping to idle.
    //
    // `ledge` supplies a two-segment arc in place of the default single arc.
    //
    // A dead/downed character holds its position until revival.
    public void MoveTo(Vector3 target, float duration, int speed = 1, bool playIdleOnArrival = true,
                       GridStepArc.Ledge? ledge = null) {
        if (isInDownedPose) return;
        // Cancels any earlier step without landing it. The character starts this step from
        // wherever the earlier one left it, not from the earlier destination.
        StopMove();
        // A settle request belongs to the step it was made during. A new step starts without one.
        settleIdleOnArrival = false;
        BeginStep(target, playIdleOnArrival);
        moveCoroutine = StartCoroutine(MoveCoroutine(target, duration, speed, ledge));
    }

    // Step-in-flight window: opened here, closed by `CompleteStep` at terminal
    // arrival or `StopMove` on cancel.
    private void BeginStep(Vector3 destination, bool playIdleOnArrival) {
        stepInFlight = (destination, playIdleOnArrival);
    }

    // Test seams.
    internal void SetCharacterSlotForTests(CharacterRepresentationSlot slot) {
        characterSlot = slot;
    }

    internal void SetOverheadPanelForTests(GridCharacterOverheadPanel panel) {
        overheadPanel = panel;
    }

    internal void SetShadowSpriteForTests(SpriteRenderer sprite) {
        shadowSprite = sprite;
        CaptureShadowRestingState();
    }

    internal void SetSpineDataForTests(SpineDataSO spineData) {
        spineDataOverrideForTests = spineData;
    }

    internal void ApplyShadowPresentationInstantlyForTests() {
        ApplyShadowPresentation(0f);
    }

    // Test seam for the step-in-flight window without a coroutine.
    internal void BeginStepForTests(Vector3 destination, bool playIdleOnArrival = false) {
        BeginStep(destination, playIdleOnArrival);
    }

    // Settle onto idle: a visual mid-step records the request and
    // plays its idle on arrival; a visual at rest plays its idle now.
    public void SettleToIdle() {
        // A downed silhouette holds its pose.
        if (isInDownedPose) return;
        // Mid-step, playing idle now would cut the walk short. The request is recorded and
        // honoured by `CompleteStep`.
        if (IsMoving) settleIdleOnArrival = true;
        else PlayIdle();
    }

    public void StopMove() {
        stepInFlight = null;
        if (moveCoroutine != null) {
            StopCoroutine(moveCoroutine);
            moveCoroutine = null;
        }
    }

    // Step-completion door: the single path that lands a step's terminal and
    // closes its in-flight window. Calling this with no step in flight is a no-op.
    private void CompleteStep() {
        if (!stepInFlight.HasValue) return;
        Vector3 destination = stepInFlight.Value.destination;
        bool playIdleOnArrival = stepInFlight.Value.playIdleOnArrival;
        // Cleared before stopping the coroutine and moving, so a re-entrant call from `OnDisable`
        // finds no step and returns.
        stepInFlight = null;
        if (moveCoroutine != null) {
            StopCoroutine(moveCoroutine);
            moveCoroutine = null;
        }
        transform.position = destination;
        // Either flag is enough to idle. For example, a step started with `playIdleOnArrival`
        // false still idles if `SettleToIdle` arrived mid-step. The settle flag is consumed here
        // whether or not the idle plays.
        bool shouldIdle = playIdleOnArrival || settleIdleOnArrival;
        settleIdleOnArrival = false;
        if (!shouldIdle) return;
        // A downed silhouette skips the idle replay.
        if (isInDownedPose) return;
        // A disabled visual cannot play a response now. The idle is deferred to `OnEnable` through
        // `playIdleWhenShown`.
        if (isActiveAndEnabled) PlayIdle();
        else playIdleWhenShown = true;
    }

    private void OnDisable() {
        // A visual disabled mid-step completes now so the terminal lands;
        // `playIdleWhenShown` then replays the idle on re-show.
        CompleteStep();
    }

    public void LandInFlightStep() {
        // `CompleteStep` no-ops with no step in flight, so the call is safe on every path.
        CompleteStep();
    }

    private void OnEnable() {
        if (!playIdleWhenShown) return;
        playIdleWhenShown = false;
        // The flag is consumed before playing, so one re-show plays one deferred idle.
        PlayIdle();
    }

    public IEnumerator WaitUntilMoveSettles(float timeout) {
        float deadline = Time.realtimeSinceStartup + timeout;
        // Real time ignores time scale, so the timeout still expires while the game is paused.
        // When the deadline passes, this returns even if the step is still moving.
        while (IsMoving && Time.realtimeSinceStartup < deadline)
            yield return null;
    }

    public void TweenShadowAlpha(float targetAlpha, float duration) {
        if (shadowSprite == null) return;

        shadowAlphaTween?.Kill(false);

        // Compose against the design-time resting alpha so the shadow returns to its
        // authored intensity, never a hardcoded max alpha.
        float resolvedTarget = Mathf.Clamp01(targetAlpha) * defaultShadowAlpha;

        // Durations under 0.0001 are written at once rather than run as a zero-length tween.
        if (duration < 0.0001f) {
            Color immediateColor = shadowSprite.color;
            immediateColor.a = resolvedTarget;
            shadowSprite.color = immediateColor;
            return;
        }

        shadowAlphaTween = shadowSprite
            .DOFade(resolvedTarget, duration)
            .SetTarget(shadowSprite);
    }

    // Sneaking dims the whole body and its shadow together.
    public void SetSneaking(bool sneaking, float duration = 0.25f) {
        isSneaking = sneaking;
        ApplyBodyAlpha(duration);
    }

    // Dialogue-occlusion companion to `SetSneaking`. Both setters go through the
    // same composing `ApplyBodyAlpha`; the result is the `min` of the two factors.
    public void SetDialogueOcclusionFaded(bool faded, float duration = 0.25f) {
        // A repeated request is ignored, so it neither restarts the fade nor clears a suspension.
        if (isDialogueOcclusionFaded == faded) return;
        isDialogueOcclusionFaded = faded;
        if (!faded) {
            // Clearing the request also drops any suspension.
            isOcclusionFadeSuspended = false;
        }
        ApplyBodyAlpha(duration);
        ApplyOverheadOcclusionAlpha(duration);
    }

    // Parks the occlusion fade (not its request flag). Only an actual change re-applies,
    // and it applies instantly.
    public void SetDialogueOcclusionSuspended(bool suspended) {
        // Nothing to judge while the request is clear.
        if (!isDialogueOcclusionFaded || isOcclusionFadeSuspended == suspended) return;
        isOcclusionFadeSuspended = suspended;
        // Suspension changes always apply instantly, with no fade.
        ApplyBodyAlpha(0f);
        ApplyOverheadOcclusionAlpha(0f);
    }

    /// <summary>
    /// The stronger dim wins; the two factors are not multiplied. Sneaking alone gives 0.45.
    /// Sneaking with active occlusion gives 0. With occlusion suspended, the result returns to
    /// 0.45.
    /// </summary>
    private float ComposedDimAlpha =>
        Mathf.Min(isSneaking ? SNEAK_ALPHA : 1f,
                  OcclusionDimActive ? DIALOGUE_OCCLUSION_ALPHA : 1f);

    private void ApplyOverheadOcclusionAlpha(float duration) {
        if (overheadPanel == null) {
            return;
        }

        overheadPanel.SetOcclusionAlpha(
            OcclusionDimActive ? DIALOGUE_OCCLUSION_ALPHA : 1f, duration);
    }

    // Single body alpha owner: the body's CanvasGroup carries the composed alpha,
    // and the shadow follows through `ApplyShadowPresentation`.
    private void ApplyBodyAlpha(float duration) {
        float alpha = ComposedDimAlpha;
        ApplyShadowPresentation(duration);

        if (characterSlot == null) return;

        // A CanvasGroup is only added once the body actually needs dimming.
        CanvasGroup bodyGroup = characterSlot.gameObject.GetComponent<CanvasGroup>();
        if (bodyGroup == null) {
            // A fully opaque body with no CanvasGroup is left without one. The component is only
            // created on the first real dim.
            if (alpha >= 1f) {
                return;
            }
            bodyGroup = characterSlot.gameObject.AddComponent<CanvasGroup>();
        }
        // Kills the previous fade so a quick toggle of sneaking does not leave two tweens fighting
        // over the same CanvasGroup.
        bodyAlphaTween?.Kill(false);
        if (duration < 0.0001f) {
            bodyGroup.alpha = alpha;
            return;
        }
        bodyAlphaTween = bodyGroup.DOFade(alpha, duration).SetTarget(bodyGroup);
    }

    private void ApplyShadowPresentation(float duration) {
        ResolveDeathShadowLook(
            out float downedScale,
            out float downedOffset,
            out float downedOpacity,
            out _);
        float composedAlpha = ComposedDimAlpha;
        // Downed opacity multiplies the dim. For example, 0.45 sneak times 0.8 downed gives 0.36,
        // which `TweenShadowAlpha` then scales by the resting alpha.
        if (isInDownedPose) composedAlpha *= downedOpacity;
        TweenShadowAlpha(composedAlpha, duration);
        TweenShadowScale(isInDownedPose ? downedScale : 1f, duration);
        TweenShadowDistanceOffset(isInDownedPose ? downedOffset : 0f, duration);
    }

    // Resolves the downed shadow look from the SpineDataSO's death shadow settings,
    // falling back to defaults when none are authored.
    private void ResolveDeathShadowLook(
        out float scale,
        out float distanceOffset,
        out float opacityScalar,
        out float duration)
    {
        // The test override takes precedence over the loaded rig's data.
        SpineDataSO spineData = spineDataOverrideForTests ??
            characterSlot?.Spine()?.spineUIAnimationController?.spineDataSO;
        GridDeathShadowSettings settings =
            spineData != null ? spineData.gridDeathShadow : null;
        // Fallbacks used when the SpineDataSO or its death shadow settings are absent: scale 1.3,
        // offset 0.15, opacity 0.8, duration 0.75 seconds.
        scale = settings != null ? settings.scale : 1.3f;
        distanceOffset = settings != null ? settings.distanceOffset : 0.15f;
        opacityScalar = settings != null ? settings.opacityScalar : 0.8f;
        duration = settings != null ? settings.duration : 0.75f;
    }

    private void TweenShadowScale(float scaleMultiplier, float duration) {
        if (shadowSprite == null) return;

        shadowScaleTween?.Kill(false);
        // Only width and depth scale; z keeps its resting value. With the fallback downed scale of
        // 1.3, a resting (1,0.5,1) becomes (1.3,0.65,1).
        Vector3 targetScale = new Vector3(defaultShadowScale.x * scaleMultiplier, defaultShadowScale.y * scaleMultiplier, defaultShadowScale.z);
        if (duration < 0.0001f) {
            // Snap path: immediate transform write, no tween to chain off.
            shadowSprite.transform.localScale = targetScale;
            return;
        }

        shadowScaleTween = shadowSprite.transform
            .DOScale(targetScale, duration)
            .SetTarget(shadowSprite.transform);
    }

    // Offsets the shadow along its local Z from its resting position. This is a
    // visual-only local move; the grid position is unchanged.
    private void TweenShadowDistanceOffset(float distanceOffset, float duration) {
        if (shadowSprite == null) return;

        shadowOffsetTween?.Kill(false);
        // The offset is absolute from the resting position, so repeated calls do not drift.
        Vector3 targetLocalPosition = defaultShadowLocalPosition + new Vector3(0f, 0f, distanceOffset);
        if (duration < 0.0001f) {
            shadowSprite.transform.localPosition = targetLocalPosition;
            return;
        }

        shadowOffsetTween = shadowSprite.transform
            .DOLocalMove(targetLocalPosition, duration, snapping: false)
            .SetTarget(shadowSprite.transform);
    }

    private void CaptureShadowRestingState() {
        if (shadowSprite == null) return;

        defaultShadowAlpha = shadowSprite.color.a;
        defaultShadowScale = shadowSprite.transform.localScale;
        defaultShadowLocalPosition = shadowSprite.transform.localPosition;
    }

    public void SetFacingDirectionTowardsTargetPosition(Vector3 targetPosition) {
        // A wearer of a drawing keeps the face it was drawn with rather than turning toward a target.
        if (IsWearingDrawing) return;
        characterSlot?.loadedCharacterRepresentation?.FaceTowards(targetPosition);
    }

    public void ApplyAuthoredFacing(string facing) {
        if (IsWearingDrawing) return;
        System.Nullable<bool> spinedWest = GridCoordinateConverter.SpineFaceRightwardFromFacing(facing);
        // An unrecognised facing string leaves the current facing unchanged.
        if (!spinedWest.HasValue)
            return;

        characterSlot?.Spine()?.SetFacingDirection(spinedWest.Value);
    }

    public bool IsWearingDrawing => AppliedDrawingSprite != null;

    // A drawing reads from the front, so any flip is reset and the facing is set from
    // the rig's setup-pose facing direction.
    private void FaceAsDrawn() {
        SpineUICharacterRepresentation spine = characterSlot?.Spine();
        var controller = spine != null ? spine.spineUIAnimationController : null;
        if (controller == null) return;

        // The flip is reset before the facing is set, so the facing comes only from the rig's
        // setup pose.
        controller.SetFlipX(false);

        // With no SpineDataSO, the drawing faces the non-right direction.
        bool faceRightSetup = controller.spineDataSO != null &&
                              controller.spineDataSO.setupPoseFacingDirection == SpineDataSO.SetupPoseFacingDirection.Right;
        spine.SetFacingDirection(faceRightSetup);
    }

    /// <summary>
    /// Drives one step. It faces the target and starts the walk or run animation, then samples the
    /// arc each frame. When the loop ends, the step lands through `CompleteStep` like any other
    /// terminal.
    /// </summary>
    private IEnumerator MoveCoroutine(Vector3 target, float duration, int speed, GridStepArc.Ledge? ledge) {
        Vector3 start = transform.position;
        SetFacingDirectionTowardsTargetPosition(target);

        PlayAppropriateMoveAnimationBasedOnSpeed(speed);

        float elapsed = 0f;
        // A flyer always takes the default arc, even when a ledge is supplied.
        bool flies = CharacterGridPresence.For(characterId).Flies;
        while (elapsed < duration) {
            // Uses scaled frame time, so pausing time scale also pauses the step. A duration of
            // zero or less skips the loop entirely, and the step lands on the next line.
            elapsed += UnityEngine.Time.deltaTime;
            // The last frame usually overshoots the duration. The clamp keeps t at 1 so the lerp
            // never passes the target.
            float t = UnityEngine.Mathf.Clamp01(elapsed / duration);

            // Without a ledge (or for a flyer) the default arc is sampled; with one, the
            // ledge-aware two-segment arc.
            float yT, yHeight;
            if (!ledge.HasValue || flies)
            {
                var (u, h) = GridStepArc.Sample(start.y, target.y, duration, t, flies);
                yT = u;
                yHeight = h;
            }
            else
            {
                var (u, h) = GridStepArc.Sample(start.y, target.y, duration, t, ledge.Value);
                yT = u;
                yHeight = h;
            }

            // The arc returns both the horizontal progress and the absolute height. Only x and z
            // come from the lerp; y is taken from the arc sample.
            Vector3 interpolated = UnityEngine.Vector3.Lerp(start, target, yT);
            transform.position = new UnityEngine.Vector3(interpolated.x, yHeight, interpolated.z);

            yield return null;
        }

        // Cleared before `CompleteStep` so that it does not call `StopCoroutine` on the coroutine
        // that is still executing this line.
        moveCoroutine = null;

        CompleteStep();
    }

    // ==================== CLEANUP ====================

    public void Cleanup() {
        if (audioManager != null) {
            audioManager.Cleanup();
        }
        if (characterSlot != null) {
            characterSlot.UnloadAndDestroyCurrentCharacter();
        }
    }

    // Body tint saved on a status cue, restored when the cue clears. Null when not tinted.
    private Color? bodyTintOriginal;

    // ==================== STATS BINDING ====================

    public void BindStats(StatsService statsService) {
        UnbindStats();
        // A visual with no entity id binds nothing. Any previous binding has already been
        // released.
        if (statsService == null || string.IsNullOrEmpty(entityId)) return;
        statsBinder = new GridCharacterStatsBinder(statsService, entityId, overheadPanel, this);
        statsBinder.Bind();
    }

    public void UnbindStats() {
        if (statsBinder == null) return;
        statsBinder.Dispose();
        statsBinder = null;
    }

    // ==================== ANIMATION HELPERS ====================

    // Held talking state: while set, the idle replay keeps the talking response.
    private bool micTalkingLoop;

    public void PlayIdle() {
        // A downed silhouette holds its pose.
        if (isInDownedPose) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (rep != null) {
            // A speaker's idle is its talking response.
            if (micTalkingLoop) {
                rep.responseHandler.ActivateResponse(
                    CharacterRepresentation.RESPONSE_STATE_TALKING);
                return;
            }
            rep.ActivateAppropriateIdleResponse();
        }
    }

    // `true` holds the talking response; `false` returns to the character's own idle response.
    public void SetTalkingState(bool isTalking) {
        if (micTalkingLoop == isTalking) return;
        micTalkingLoop = isTalking;
        // A downed or moving character keeps its current animation.
        if (isInDownedPose || IsMoving) return;
        PlayIdle();
    }

    public void PlayWalk() {
        if (isInDownedPose) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (rep != null)
            rep.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_WALKING);
    }

    public void PlayRun() {
        if (isInDownedPose) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (rep != null)
            rep.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_RUNNING);
    }

    // Fast movement uses the running response, otherwise the walking one.
    public void PlayAppropriateMoveAnimationBasedOnSpeed(int speed = 1) {
        if (isInDownedPose) return;

        // The speed is an integer compared with 3.75. A speed of 4 or more runs, and 3 or less
        // walks.
        if (speed >= SPEED_THRESHOLD_FOR_RUN_ANIMATION) {
            PlayRun();
            return;
        }
        PlayWalk();
    }

    public void PlayAttack(string actionId) {
        // A downed silhouette stays still.
        if (isInDownedPose) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (rep == null)
            return;

        // Activates the action's "before impact" responses on the performer.
        ResolvedActionChoreography resolution = rep.ResolveActionChoreography(actionId);
        rep.responseHandler?.ActivateResponses(resolution.BeforeImpact.ResponsesOnPerformer);
    }

    // Runs the "before impact" window, then the impact moment, then the "after impact" window.
    // With no loaded representation (or while downed) only `impactMoment` runs.
    public IEnumerator PlayActionChoreography(string actionId, Func<IEnumerator> impactMoment,
        Func<ActionTargetData> actionTargets = null) {
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (isInDownedPose || rep == null) {
            // With nothing to animate, the impact still runs so its effects are not lost.
            if (impactMoment != null) yield return impactMoment();
            yield break;
        }

        yield return rep.ActivateActionChoreography(actionId,
            ActionChoreographyPhase.BeforeImpact,
            actionTargets?.Invoke() ?? ActionTargetData.None);

        if (impactMoment != null) yield return impactMoment();

        // Checked again because the impact moment can down this character. A downed performer
        // skips its after-impact responses.
        if (isInDownedPose || rep == null) yield break;

        yield return rep.ActivateActionChoreography(actionId,
            ActionChoreographyPhase.AfterImpact,
            actionTargets?.Invoke() ?? ActionTargetData.None);
    }

    public CharacterRepresentation Representation =>
        characterSlot?.loadedCharacterRepresentation;

    // Reads the floating-text spawnpoint; falls back to the visual's own position when it's unwired.
    public Vector3 FloatingTextPosition {
        get {
            if (floatingTextSpawnpoint != null) return floatingTextSpawnpoint.position;
            return transform.position;
        }
    }

    // When set, replaces the default floating number for hurt / heal.
    public Action<int> HurtFloatOverride { get; set; }

    public Action<int> HealFloatOverride { get; set; }

    public void PlayHurt(int amount = 5) {
        // Zero or negative amounts skip both the reaction animation and the floating number.
        if (amount <= 0) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        // The hurt reaction plays even while downed; only the number is routed through the
        // override.
        if (rep != null)
            rep.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_HURT);
        if (HurtFloatOverride != null) {
            HurtFloatOverride(amount);
            return;
        }

        if (floatingTextSpawnpoint != null) {
            CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
                amount.ToString(),
                floatingTextSpawnpoint.position,
                fontSize: 80f + amount / 3f,
                color: CombatVisualAdjustablesSO.Instance.receivedDamageColor,
                popInDuration: 0.2f,
                floatUpDistance: 110f,
                floatDuration: 0.6f,
                fadeOutDuration: 0.6f);
        }
    }

    public void PlayHeal(int amount = 5) {
        if (amount <= 0) return;
        var rep = characterSlot?.loadedCharacterRepresentation;
        if (rep != null)
            rep.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_HEALED);
        if (HealFloatOverride != null) {
            HealFloatOverride(amount);
            return;
        }

        if (floatingTextSpawnpoint != null) {
            CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
                amount.ToString(),
                floatingTextSpawnpoint.position,
                fontSize: 80f + amount / 3f,
                color: CombatVisualAdjustablesSO.Instance.receivedHealingColor,
                popInDuration: 0.2f,
                floatUpDistance: 110f,
                floatDuration: 0.6f,
                fadeOutDuration: 0.6f);
        }
    }

    public void PlayDeath() {
        // The flag is set first, so the idle and move calls from here on are suppressed. The
        // shadow presentation then resolves to its downed look.
        isInDownedPose = true;
        // A step cut short by death does not land its destination. The body stays where it fell.
        StopMove();
        characterSlot?.loadedCharacterRepresentation?.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_DEAD);
        ResolveDeathShadowLook(out _, out _, out _, out float deathDuration);
        ApplyShadowPresentation(deathDuration);
    }

    // Re-asserts the downed pose instantly, preferring the silent dead response.
    public void RestoreDownedPose() {
        // Unlike `PlayDeath`, this snaps the shadow with no tween.
        isInDownedPose = true;
        StopMove();
        ApplyShadowPresentation(0f);
        ResponseEventsHandler handler = characterSlot?.loadedCharacterRepresentation?.responseHandler;
        if (handler == null) return;
        // The silent response is tried first; the regular dead response is used only when the
        // silent one does not activate.
        if (!handler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_DEAD_SILENT))
            handler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_DEAD);
    }

    public void PlayRevive() {
        // Clearing the flag lets later idle and move calls through. The shadow returns to its
        // resting scale and offset over the authored duration.
        isInDownedPose = false;
        characterSlot?.loadedCharacterRepresentation?.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_REVIVED);
        ResolveDeathShadowLook(out _, out _, out _, out float reviveDuration);
        ApplyShadowPresentation(reviveDuration);
    }

    public void PlayTalkingForDuration(float duration) {
        characterSlot?.loadedCharacterRepresentation?.MakeCharacterTalkForDuration(duration);
    }

    public void StopTalking() {
        characterSlot?.loadedCharacterRepresentation?.StopCharacterTalkingAnimation();
    }

    // Tilts the target around X according to its position relative to the camera.
    // Returns true when the rotation was changed.
    public bool UpdateDynamicTilting() {
        if (!enableDynamicTilting || dynamicTiltingTarget == null || billboardCamera == null) return false;

        // The computed angle is negated before it is applied around local X.
        float tiltAngle = -GridBillboardTilt.ComputeAngle(dynamicTiltingTarget.transform.position, billboardCamera, maxDynamicTiltAngle);
        Transform tiltTransform = dynamicTiltingTarget.transform;
        Vector3 currentAngles = tiltTransform.localEulerAngles;
        // Within 0.05 degrees on every axis, the write is skipped and false is returned, so
        // LateUpdate does not rewrite an unchanged rotation each frame.
        if (Mathf.Abs(Mathf.DeltaAngle(currentAngles.x, tiltAngle)) < 0.05f &&
            Mathf.Abs(Mathf.DeltaAngle(currentAngles.y, 0f)) < 0.05f &&
            Mathf.Abs(Mathf.DeltaAngle(currentAngles.z, 0f)) < 0.05f) {
            return false;
        }

        // Any local Y or Z rotation on the tilt target is zeroed.
        tiltTransform.localEulerAngles = new Vector3(tiltAngle, 0f, 0f);
        return true;
    }

    public void ActivateDustTrail() {
        // Both this and `DeactivateDustTrail` do nothing unless the dust trail is allowed.
        if (!allowDustTrail || dustTrailParticleSystem == null) return;
        dustTrailParticleSystem.Play();
    }

    public void DeactivateDustTrail() {
        if (!allowDustTrail || dustTrailParticleSystem == null) return;
        // Stops emitting but lets live particles finish.
        dustTrailParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
}
}
