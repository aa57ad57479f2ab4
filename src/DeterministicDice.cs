/*
 * Drives a Unity die in one of two ways: by its own rigidbody physics, or by replaying a stored
 * path of positions and Euler rotations. In either case it then works out which face ended on top.
 * In physics mode Update samples the motion each frame and moves the status between Moving and
 * Resting; on rest it reads the highest face-marker child as the value. In playback mode Update
 * steps through the path on a speed-scaled clock instead. Both routes show the result number, may
 * play d20 critical effects, fire callbacks and can slide the die to a reading spot. Rendering is
 * delegated to a lazily built DicePresentation, while DOTween drives scale, rotation, alpha and
 * effect tweens.
 */
using System;
using DG.Tweening;
using Syretec;
using MoreMountains.Tools;
using UnityEngine;

public class DeterministicDice : MonoBehaviour
{
    [Range(0f, 10000f)]
    public float edgelandingforce = 1000f;
    /// <summary>
    /// Set when the die comes to rest. It is the playback face if one has landed, otherwise the
    /// physics top-face reading.
    /// </summary>
    public int mostRecentRestingFaceValue;
    public int diceRollDeterministic;
    public DiceType diceType;
    public bool edgelandinginverter;
    public Rigidbody myRigidbody;
    /// <summary>
    /// Scaled and spun by the pirouette and scale tweens, so those effects never touch the root
    /// transform that physics or playback moves.
    /// </summary>
    [SerializeField] private Transform visualsContainer;
    /// <summary>
    /// Each tween handle is kept so it can be killed before a new tween of the same kind starts, or
    /// in OnDestroy.
    /// </summary>
    private Tween visualsScalarTween;
    private Tween visualsRotationTween;
    private Tween criticalVFXTween;
    private Tween whiteOutlineScaleTween;
    /// <summary>
    /// Captured in Awake; SetWhiteOutlineScale multiplies this value rather than the current scale,
    /// so repeated calls do not compound.
    /// </summary>
    private Vector3 whiteOutlineDefaultScale = Vector3.one;
    /// <summary>
    /// Read by TrySlideToReadingSpot with the face clamped to 1..20; if the array is null or too
    /// short, the die keeps its current rotation.
    /// </summary>
    [Tooltip("Euler angles (X,Y,Z) for each face so the number is oriented to be readable when that face is on top. Index 0 = face 1, index 19 = face 20.")]
    [SerializeField] private Vector3[] topFaceReadEulerAngles = new Vector3[20];

    /// <summary>
    /// Playback mesh correction rotates this transform. TrySlideToReadingSpot compensates for that
    /// rotation so the visible mesh, not the root, ends up readable.
    /// </summary>
    [SerializeField] private Transform meshTransform;
    [SerializeField] private MeshRenderer meshRenderer;
    [SerializeField] private MeshRenderer whiteOutlineMeshRenderer;
    [SerializeField] private MeshRenderer blackOutlineMeshRenderer;
    [SerializeField] private Collider physicsCollider;
    private Tween _alphaTween;
    private Tween _rollSequence;
    private DicePresentation presentation;

    /// <summary>
    /// Created on first access, so any visual call works without setup. OnDestroy disposes it and
    /// nulls the field.
    /// </summary>
    private DicePresentation Presentation =>
        presentation ??= new DicePresentation(transform, visualsContainer, meshRenderer,
            whiteOutlineMeshRenderer, blackOutlineMeshRenderer);
    /// <summary>
    /// Non-zero once a playback has landed, and it then overrides ReadTopFace in
    /// SetAsRestingAndRecordFaceValue. BeginRoll and MarkInactive reset it to 0.
    /// </summary>
    private int _playbackLandedFace;
    private ActivityStatus _currentActivityStatus = ActivityStatus.Inactive;
    private System.Action<int> _cameToRestCallback;
    private System.Action<int> _playbackLandedCallback;
    public bool playCriticalVFXAndSFXOnLanding;
    /// <summary>
    /// Optional slide target for the next landing; TrySlideToReadingSpot consumes it once and
    /// clears it.
    /// </summary>
    private Vector3? landOn;
    public enum ActivityStatus
    {
        Inactive,
        Moving,
        Resting
    }

    public ActivityStatus CurrentActivityStatus => _currentActivityStatus;
    public Transform MeshTransform => meshTransform;



    public struct DicePlaybackFrame { public Vector3 position; public Vector3 rotation; public DicePlaybackFrame(Vector3 pos, Vector3 rot) { position = pos; rotation = rot; } }
    private System.Collections.Generic.List<DicePlaybackFrame> _recordingFrames;
    /// <summary>
    /// A non-null value puts the die in playback mode: Update replays frames and skips all sleep
    /// and stuck checks until the last step clears it.
    /// </summary>
    private DicePlaybackFrame[] _playbackPath;
    /// <summary>
    /// Used directly as an index into the path, so the path needs at least totalSteps + 1 frames.
    /// </summary>
    private int _playbackTotalSteps;
    private float _playbackSpeed;
    private int _playbackWantedFace;
    private int _playbackSimulatedFace;  // what physics delivered, for mesh correction
    private float _playbackTime;
    private bool _playbackMeshCorrected;

    private System.Action _playbackOnComplete;

    /// <summary>
    /// A die counts as still when it moves no more than 0.0005 units and turns no more than 0.2
    /// degrees in a frame. Two seconds of that while Moving and not sleeping forces it to Resting.
    /// </summary>
    private const float StuckNoMotionTimeoutSeconds = 2f;
    private const float StuckPositionThreshold = 0.0005f;
    private const float StuckRotationThresholdDegrees = 0.2f;
    private float _noMotionTimer;
    private Vector3 _lastMotionCheckPosition;
    private Quaternion _lastMotionCheckRotation;

    public static int GetNumberOfSides(DiceType diceType) => Syretec.VoteCombat.Core.DiceFaces.Of(diceType);

    /// <summary>
    /// Stores the authored outline scale and shadow alpha and scale before any tween changes them;
    /// later effects scale or fade relative to these.
    /// </summary>
    protected virtual void Awake()
    {
        if (whiteOutlineMeshRenderer != null)
        {
            whiteOutlineDefaultScale = whiteOutlineMeshRenderer.transform.localScale;
        }

        if (shadowSprite != null)
        {
            shadowSpriteDefaultAlpha = shadowSprite.color.a;
            shadowSpriteDefaultScale = shadowSprite.transform.localScale;
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void Update()
    {
        // Playback owns the transform, so the physics status logic must not run or it would read
        // the replayed motion as real motion.
        if (_playbackPath != null)
        {
            DrivePlayback();
            UpdateShadowSpritePosition();
            return;
        }

        var didSleep = myRigidbody.IsSleeping();
        var isMoving = HasMeaningfulMotionSinceLastSample();

        // A resting die that starts moving again goes back to Moving. The result number is hidden
        // only when the body is non-kinematic, so the kinematic slide tween does not hide it.
        if (!didSleep && isMoving && CurrentActivityStatus == ActivityStatus.Resting)
        {
            SetActivityStatus(ActivityStatus.Moving);

            if (myRigidbody != null && !myRigidbody.isKinematic)
            {
                HideResultNumber();
            }
        }

        // Catches a die wedged against something: it is awake but no longer moving, so sleep alone
        // would never end the roll.
        var isStuckWithoutSleeping = !didSleep && !isMoving && CurrentActivityStatus == ActivityStatus.Moving;

        if (isStuckWithoutSleeping)
        {
            _noMotionTimer += Time.deltaTime;
        }
        else
        {
            _noMotionTimer = 0f;
        }

        // At 60 fps this needs about 120 consecutive still frames. Any moving frame resets the
        // timer to zero.
        var isStuckTimeout = isStuckWithoutSleeping && _noMotionTimer >= StuckNoMotionTimeoutSeconds;
        var shouldForceSetResting = CurrentActivityStatus == ActivityStatus.Moving && (didSleep || isStuckTimeout);

        if (shouldForceSetResting)
        {
            if (isStuckTimeout)
            {
                Debug.Log($"[DeterministicDice] No-motion (dice wedged/stuck) fallback set die to Resting. name={gameObject.name}, timer={_noMotionTimer:F2}s");
            }

            SetAsRestingAndRecordFaceValue();
            _noMotionTimer = 0f;
        }

        // Sampled after the checks so that the next frame compares against this frame's pose.
        _lastMotionCheckPosition = transform.position;
        _lastMotionCheckRotation = transform.rotation;

        UpdateShadowSpritePosition();
    }

    protected virtual void OnDestroy()
    {
        _alphaTween?.Kill();
        _rollSequence?.Kill();
        presentation?.Dispose();
        presentation = null;
        criticalVFXTween?.Kill();
        whiteOutlineScaleTween?.Kill();
        visualsScalarTween?.Kill();
        visualsRotationTween?.Kill();
        _alphaTween = null;
        _rollSequence = null;
    }

    public void ResetMeshRotation()
    {
        if (meshTransform != null)
        {
            meshTransform.localEulerAngles = Vector3.zero;
        }
    }

    public virtual void StartRecording()
    {
        _recordingFrames = new System.Collections.Generic.List<DicePlaybackFrame>();
    }

    public virtual void RecordFrame(Vector3 position, Vector3 rotation)
    {
        _recordingFrames?.Add(new DicePlaybackFrame(position, rotation));
    }

    /// <summary>
    /// Does nothing if nothing was recorded. It clears the recording list, so later RecordFrame
    /// calls are ignored until StartRecording runs again.
    /// </summary>
    public virtual void FinishRecordingAndPlayback(int totalSteps, float replaySpeed, int wantedFace, int simulatedFace, System.Action onComplete = null)
    {
        if (_recordingFrames == null || _recordingFrames.Count == 0) return;
        _playbackPath = _recordingFrames.ToArray();
        _recordingFrames = null;
        _playbackTotalSteps = totalSteps;
        _playbackSpeed = replaySpeed;
        _playbackWantedFace = wantedFace;
        _playbackSimulatedFace = simulatedFace;
        _playbackTime = 0f;
        _playbackMeshCorrected = false;
        _playbackOnComplete = onComplete;
    }

    /// <summary>
    /// Stores the caller's array itself, with no copy, and arms playback just as
    /// FinishRecordingAndPlayback does.
    /// </summary>
    public virtual void SetPlayback(DicePlaybackFrame[] path, int totalSteps, float replaySpeed, int wantedFace, int simulatedFace, System.Action onComplete = null)
    {
        if (path == null || path.Length == 0) return;
        _playbackPath = path;
        _playbackTotalSteps = totalSteps;
        _playbackSpeed = replaySpeed;
        _playbackWantedFace = wantedFace;
        _playbackSimulatedFace = simulatedFace;
        _playbackTime = 0f;
        _playbackMeshCorrected = false;
        _playbackOnComplete = onComplete;
    }

    private void DrivePlayback()
    {
        if (_playbackPath == null) return;

        // _playbackTime counts path steps. For example, speed 60 with a 0.016 s frame advances
        // 0.96 steps, and the cast floors this to the frame index.
        _playbackTime += Time.deltaTime * _playbackSpeed;
        int step = (int)_playbackTime;

        // On the final step the last frame is applied and the wanted face is reported. The landed
        // callback is cleared before it is invoked so it fires only once. The path is nulled
        // before onComplete so Update returns to physics mode.
        if (step >= _playbackTotalSteps)
        {
            step = _playbackTotalSteps;
            transform.position = _playbackPath[step].position;
            transform.eulerAngles = _playbackPath[step].rotation;
            ApplyPlaybackMeshCorrectionOnce();
            _playbackLandedFace = _playbackWantedFace;
            ShowSettledResultNumber(_playbackWantedFace);
            PlayEffectsOnLanding(_playbackWantedFace);
            var playbackLandedCb = _playbackLandedCallback;
            _playbackLandedCallback = null;
            playbackLandedCb?.Invoke(_playbackWantedFace);
            TrySlideToReadingSpot(_playbackWantedFace);
            _playbackPath = null;
            _playbackOnComplete?.Invoke();
            _playbackOnComplete = null;
        }
        else
        {
            transform.position = _playbackPath[step].position;
            transform.eulerAngles = _playbackPath[step].rotation;
            ApplyPlaybackMeshCorrectionOnce();
        }
    }

    /// <summary>
    /// Makes the die show the wanted face although physics produced a different one. Children
    /// indexed face - 1 mark each face's direction. Rotating the mesh from the wanted marker's
    /// direction to the simulated marker's direction carries the wanted face's art to the spot that
    /// the replayed root brings to the top.
    /// </summary>
    private void ApplyPlaybackMeshCorrectionOnce()
    {
        if (_playbackMeshCorrected || meshTransform == null || _playbackSimulatedFace <= 0) return;
        _playbackMeshCorrected = true;

        Vector3 center = Vector3.zero;
        // Cleared first so the correction never stacks on a rotation left from an earlier roll.
        meshTransform.localEulerAngles = Vector3.zero;

        Vector3 wantedFaceDir = transform.GetChild(_playbackWantedFace - 1).localPosition - center;
        Vector3 simFaceDir = transform.GetChild(_playbackSimulatedFace - 1).localPosition - center;

        meshTransform.localRotation *= Quaternion.FromToRotation(wantedFaceDir, simFaceDir);
    }



    /// <summary>
    /// Clears the previous roll's outline, shine, tint and number, then marks the die Moving. It
    /// also rebases the motion sample so the first Update does not compare against a stale pose.
    /// </summary>
    public void BeginRoll(Vector3? landOn = null)
    {
        this.landOn = landOn;
        criticalVFXTween?.Kill();
        ResetWhiteOutlineColor();
        ResetWhiteOutlineScale(0f, Ease.OutQuad);
        SetShineProgress(0f);
        ResetNumbersAndNotNumbersTint();
        ResetWhiteOutlineColor();
        HideResultNumber(true);
        _playbackLandedFace = 0;

        SetActivityStatus(ActivityStatus.Moving);

        _noMotionTimer = 0f;
        _lastMotionCheckPosition = transform.position;
        _lastMotionCheckRotation = transform.rotation;

        _rollSequence?.Kill();
        // A random 0 to 0.1 s delay before the roll sound keeps several dice thrown together from
        // sounding in unison.
        _rollSequence = DOTween.Sequence()
            .AppendInterval(UnityEngine.Random.Range(0f, 0.1f))
            .AppendCallback(() => { SoundEffectManager.Instance?.PlayNextDiceRollSound(); });
        Thrown.IgnoreDie(this);
    }

    public void SetLaunchVisualOptions(bool enableShadowSprite, bool enableDustTrail)
    {
        if (shadowSprite != null)
        {
            shadowSprite.gameObject.SetActive(enableShadowSprite);
        }

        if (dustTrailParticleSystem != null)
        {
            dustTrailParticleSystem.gameObject.SetActive(enableDustTrail);
        }
    }

    private void SetActivityStatus(ActivityStatus nextStatus)
    {
        if (_currentActivityStatus == nextStatus)
        {
            return;
        }

        _currentActivityStatus = nextStatus;
    }

    /// <summary>
    /// Resets visuals and the playback state, and drops any pending playback-landed callback. It
    /// rebases the motion sample so a later roll starts cleanly.
    /// </summary>
    public void MarkInactive()
    {
        ResetWhiteOutlineColor();
        ResetWhiteOutlineScale(0f, Ease.OutQuad);
        HideResultNumber(true);
        SetXRayEnabled(false);
        _playbackLandedFace = 0;
        _playbackLandedCallback = null;
        SetActivityStatus(ActivityStatus.Inactive);

        _noMotionTimer = 0f;
        _lastMotionCheckPosition = transform.position;
        _lastMotionCheckRotation = transform.rotation;
    }

    private bool HasMeaningfulMotionSinceLastSample()
    {
        var positionDelta = Vector3.Distance(transform.position, _lastMotionCheckPosition);
        var rotationDelta = Quaternion.Angle(transform.rotation, _lastMotionCheckRotation);

        return positionDelta > StuckPositionThreshold || rotationDelta > StuckRotationThresholdDegrees;
    }

    /// <summary>
    /// A playback result wins over the physics reading. Effects, the came-to-rest callback and the
    /// slide run only when a came-to-rest callback is registered.
    /// </summary>
    private void SetAsRestingAndRecordFaceValue()
    {
        mostRecentRestingFaceValue = _playbackLandedFace > 0
            ? _playbackLandedFace
            : ReadTopFace();
        SetActivityStatus(ActivityStatus.Resting);
        ShowSettledResultNumber(mostRecentRestingFaceValue);

        if (_cameToRestCallback != null)
        {
            PlayEffectsOnLanding(mostRecentRestingFaceValue);
            _cameToRestCallback?.Invoke(mostRecentRestingFaceValue);
            TrySlideToReadingSpot(mostRecentRestingFaceValue);
        }
    }

    /// <summary>
    /// The first N children are taken as face markers in face order, and the one highest in world Y
    /// wins. The strict comparison keeps the lower face on a tie, and the result defaults to 1 if
    /// there are no sides.
    /// </summary>
    public int ReadTopFace()
    {
        var highestY = float.MinValue;
        var value = 1;
        var sides = GetNumberOfSides(diceType);

        for (var childIndex = 0; childIndex < sides; childIndex++)
        {
            var child = transform.GetChild(childIndex);
            if (child.position.y > highestY)
            {
                highestY = child.position.y;
                value = childIndex + 1;
            }
        }

        return value;
    }

    /// <summary>
    /// Runs only for a d20 with the flag set. A value of 20 or more triggers the hit effect, and 1
    /// or less the fail effect.
    /// </summary>
    private void PlayEffectsOnLanding(int landedValue)
    {
        var isD20 = diceType == DiceType.D20;
        var isCriticalFail = landedValue <= 1;
        var isCriticalHit = landedValue >= 20;

        if (!playCriticalVFXAndSFXOnLanding || !isD20)
        {
            return;
        }

        if (isCriticalHit)
        {
            ActivateCriticalHitVFX();
        }
        else if (isCriticalFail)
        {
            ActivateCriticalFailVFX();
        }
    }

    public void SetCameToRestCallback(System.Action<int> callback)
    {
        _cameToRestCallback = callback;
    }

    public void SetPlaybackLandedCallback(System.Action<int> callback)
    {
        _playbackLandedCallback = callback;
    }

    /// <summary>
    /// Disabling makes the body kinematic and turns off the collider. Enabling also zeroes both
    /// velocities, so the die restarts from rest.
    /// </summary>
    public void SetPhysicsEnabled(bool enabled)
    {
        if (myRigidbody != null)
        {
            myRigidbody.isKinematic = !enabled;
            if (enabled)
            {
                myRigidbody.linearVelocity = Vector3.zero;
                myRigidbody.angularVelocity = Vector3.zero;
            }
        }

        if (physicsCollider != null)
        {
            physicsCollider.enabled = enabled;
        }
    }

    /// <summary>
    /// Moves to the target over 0.3 s, grows the visuals to 1.3 and turns the root so that root
    /// times the mesh's local rotation equals the face's read angles. That is why the inverse of
    /// the mesh rotation is applied on the right.
    /// </summary>
    private void TrySlideToReadingSpot(int landedValue)
    {
        if (!landOn.HasValue) return;
        var target = landOn.Value;
        landOn = null;
        SetPhysicsEnabled(false);
        // Kills earlier transform tweens first, so an older move or rotation cannot fight this
        // one.
        transform.DOKill();
        transform.DOMove(target, 0.3f);
        TweenVisualsScale(1.3f, 0.3f, Ease.OutQuad);
        var face = Mathf.Clamp(landedValue, 1, 20);
        var targetVisual = Quaternion.Euler(
            topFaceReadEulerAngles != null && (face - 1) < topFaceReadEulerAngles.Length
                ? topFaceReadEulerAngles[face - 1]
                : transform.eulerAngles);
        var targetRoot = meshTransform != null
            ? targetVisual * Quaternion.Inverse(meshTransform.localRotation)
            : targetVisual;
        transform.DORotateQuaternion(targetRoot, 0.3f);
    }


    public void ConfigureVisuals(
        DiceSkinId requestedDiceSkin,
        DiceSkinId fallbackDiceSkin,
        SkillGameSpecialEffect specialEffect,
        string diceStyle = null)
    {
        // Textures come for the requested skin, with the fallback skin passed along. If style
        // compositing returns null, the unstyled main texture is used.
        var (mainTexture, numbersMaskTexture) = DiceTextureAddressableService.Instance.GetTextures(
            diceType,
            requestedDiceSkin,
            fallbackDiceSkin,
            specialEffect);

        Texture mainForMaterial = DiceStyleCompositor.Styled(diceType, mainTexture, numbersMaskTexture, diceStyle, specialEffect)
                              ?? mainTexture;
        Presentation.Configure(mainForMaterial, numbersMaskTexture, specialEffect);
    }

    public void ApplySkillCheckResultVisuals(bool isSuccess)
    {
        var tint = isSuccess ? SkillCheckSuccessColor : SkillCheckFailColor;
        SetWhiteOutlineColor(tint);
        SetNumbersTint(tint);
    }

    public void SetTintColor(Color color)
    {
        _alphaTween?.Kill();

        Presentation.SetTintColor(color);
    }

    public Color GetTintColor() => Presentation.TintColor;

    /// <summary>
    /// The target is clamped to 0..1 and applied at once for near-zero durations. Otherwise the
    /// tween starts from the current tint alpha, and each step also fades the shadow sprite.
    /// </summary>
    public void SetAlpha(float targetAlpha, float duration)
    {
        if (!Presentation.HasBodyMaterial)
        {
            return;
        }

        _alphaTween?.Kill();
        var clamped = Mathf.Clamp01(targetAlpha);

        if (duration < 0.0001f)
        {
            ApplyAlpha(clamped);
            return;
        }

        _alphaTween = DOTween.To(
                () => Presentation.TintColor.a,
                ApplyAlpha,
                clamped,
                duration)
            .SetTarget(this);
    }

    private void ApplyAlpha(float alpha)
    {
        Presentation.SetAlpha(alpha);
        SetShadowSpriteAlpha(alpha);
    }

    public void SetWhiteOutlineColor(Color color)
    {
        Presentation.SetWhiteOutlineColor(color);
    }

    public void ResetWhiteOutlineColor()
    {
        SetWhiteOutlineColor(Color.white);
    }

    /// <summary>
    /// The multiplier scales the default captured in Awake, so 1 restores the authored size.
    /// </summary>
    public void SetWhiteOutlineScale(float scaleMultiplier, float duration = 0f, Ease ease = Ease.OutQuad)
    {
        if (whiteOutlineMeshRenderer == null)
        {
            return;
        }

        whiteOutlineScaleTween?.Kill();

        var targetScale = whiteOutlineDefaultScale * scaleMultiplier;

        if (duration < 0.0001f)
        {
            whiteOutlineMeshRenderer.transform.localScale = targetScale;
            return;
        }

        whiteOutlineScaleTween = whiteOutlineMeshRenderer.transform
            .DOScale(targetScale, duration)
            .SetEase(ease)
            .SetTarget(this);
    }

    public void ResetWhiteOutlineScale(float duration = 0f, Ease ease = Ease.OutQuad)
    {
        SetWhiteOutlineScale(1f, duration, ease);
    }

    public void SetShineProgress(float shineProgress)
    {
        Presentation.SetShineProgress(shineProgress);
    }

    public void SetNumbersTint(Color color)
    {
        Presentation.SetNumbersTint(color);
    }

    public void SetNotNumbersTint(Color color)
    {
        Presentation.SetNotNumbersTint(color);
    }

    public void ResetNumbersAndNotNumbersTint()
    {
        SetNumbersTint(Color.white);
        SetNotNumbersTint(Color.white);
    }

    #region VFX

    public void ActivateCriticalHitVFX()
    {
        ActivateCriticalHitVFX(true);
    }

    /// <summary>
    /// Shine runs linearly from 0 to 1 over 1.2 s. When requested, the sound is inserted at
    /// CriticalHitFlashSeconds (0.38 s) into that sequence.
    /// </summary>
    public void ActivateCriticalHitVFX(bool playSfx)
    {
        SetShineProgress(0f);
        criticalVFXTween?.Kill();
        var seq = DOTween.Sequence().Append(
            DOVirtual
                .Float(0f, 1f, 1.2f, SetShineProgress)
                .SetEase(Ease.Linear));
        if (playSfx)
        {
            seq.InsertCallback(CriticalHitFlashSeconds, () =>
            {
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.Object_Launcher_Dice_Critical_Success.ToSoundEffectKey(), 1f);
            });
        }

        criticalVFXTween = seq;
    }

    /// <summary>
    /// Four yoyo loops of 0.3 s run white to grey to white to grey to white, two pulses over 1.2 s
    /// that end on white.
    /// </summary>
    public void ActivateCriticalFailVFX()
    {
        criticalVFXTween?.Kill();
        SetNotNumbersTint(Color.white);

        criticalVFXTween = DOVirtual
            .Color(Color.white, Color.grey, 0.3f, SetNotNumbersTint)
            .SetEase(Ease.InOutSine)
            .SetLoops(4, LoopType.Yoyo);

        if (SoundEffectManager.Instance != null)
        {
            SoundEffectManager.Instance.PlaySound(SoundEffectCommon.Object_Launcher_Dice_Critical_Failure.ToSoundEffectKey(), 1f);
        }
    }

    #endregion

    public void SetMainTexture(Texture2D texture)
    {
        Presentation.SetTextures(texture, null);
    }

    public void SetNumbersMaskTexture(Texture2D texture)
    {
        Presentation.SetTextures(null, texture);
    }

    /// <summary>
    /// Reads the backing field, so querying never creates the presentation; it returns 0 when none
    /// exists.
    /// </summary>
    public int ShownResultNumber => presentation?.ShownResultNumber ?? 0;
    public MeshRenderer ResultNumberRenderer => presentation?.ResultNumberRenderer;

    public void ShowSettledResultNumber(int landedFace)
    {
        Presentation.ShowSettledResultNumber(landedFace, diceType);
    }

    public void HideResultNumber(bool instant = false)
    {
        Presentation.HideResultNumber(instant);
    }


    public void WarmUpBakes()
    {
        Presentation.WarmUpBakes(diceType);
    }

    /// <summary>
    /// Turns on the shadow and dust trail and emits one dust particle; EndWarmUpDraw clears the
    /// particles and turns both off again.
    /// </summary>
    public void BeginWarmUpDraw(SkillGameSpecialEffect specialEffect)
    {
        Presentation.PrepareWarmUpDraw(specialEffect, GetNumberOfSides(diceType));
        SetLaunchVisualOptions(true, true);
        UpdateShadowSpritePosition();
        if (dustTrailParticleSystem != null)
        {
            dustTrailParticleSystem.Emit(1);
        }
    }

    public void EndWarmUpDraw()
    {
        if (dustTrailParticleSystem != null)
        {
            dustTrailParticleSystem.Clear();
        }

        SetLaunchVisualOptions(false, false);
    }

    // --- X-ray ghost preview (see DicePresentation) ---
    public bool IsXRayEnabled => presentation != null && presentation.IsXRayEnabled;
    public void SetXRayEnabled(bool enabled) => Presentation.SetXRayEnabled(enabled);
    public void SetXRayGhostStrength(float bodyAlpha, float rimAlpha) => Presentation.SetXRayGhostStrength(bodyAlpha, rimAlpha);

    public const float CriticalHitFlashSeconds = 0.38f;
    public const float XRayBodyAlpha = 0.25f;
    public const float XRayBlackOutlineAlpha = 0.19f;

    public static readonly Color SkillCheckSuccessColor = new Color(0.451f, 0.824f, 0.471f, 1f);
    public static readonly Color SkillCheckFailColor =
        new Color(0.949f, 0.376f, 0.361f, 1f);

    [SerializeField] private SpriteRenderer shadowSprite;
    private float shadowSpriteDefaultAlpha = 1f;
    private Vector3 shadowSpriteDefaultScale = Vector3.one;

    // VFX
    public ParticleSystem dustTrailParticleSystem;

    // visuals scale

    // Unset, the die makes one full turn while swelling a fifth larger and back, over half a second.
    public void TriggerPirouetteMotion(float numberOfSpins = 1f, float scalePulse = 1.2f, float duration = 0.5f)
    {
        // Also skipped for a non-positive duration or zero spins, so no zero-length tween is made.
        if (visualsContainer == null || duration <= 0f || numberOfSpins == 0f)
        {
            return;
        }

        visualsScalarTween?.Kill();
        visualsRotationTween?.Kill();

        var flatScale = visualsContainer.localScale;
        var pulsedScale = flatScale * scalePulse;
        var halfDuration = duration * 0.5f;

        visualsScalarTween = DOTween.Sequence()
            .Append(visualsContainer.DOScale(pulsedScale, halfDuration).SetEase(Ease.OutQuad))
            .Append(visualsContainer.DOScale(flatScale, halfDuration).SetEase(Ease.InQuad));

        // Each update rebuilds the rotation from the starting world rotation, so the angle is
        // absolute and does not accumulate error. The turn is about world up.
        var startWorldRotation = visualsContainer.rotation;
        var totalRotationDegrees = numberOfSpins * 360f;
        visualsRotationTween = DOVirtual
            .Float(0f, totalRotationDegrees, duration, (float angleDeg) =>
            {
                if (visualsContainer == null)
                {
                    return;
                }

                visualsContainer.rotation = Quaternion.AngleAxis(angleDeg, Vector3.up) * startWorldRotation;
            })
            .SetEase(Ease.InOutSine);
    }

    public void TweenVisualsScale(float scale, float duration, Ease ease = Ease.OutQuad)
    {
        if (visualsContainer == null)
        {
            return;
        }

        visualsScalarTween?.Kill();
        visualsScalarTween = visualsContainer.DOScale(scale, duration).SetEase(ease);
    }

    public void ResetVisuals()
    {
        if (visualsContainer == null)
        {
            return;
        }

        visualsScalarTween?.Kill();
        visualsRotationTween?.Kill();
        visualsContainer.localScale = Vector3.one;
        visualsContainer.localRotation = Quaternion.identity;
    }

    private void UpdateShadowSpritePosition()
    {
        if (shadowSprite == null)
        {
            return;
        }

        var shadowPosition = shadowSprite.transform.position;
        shadowPosition.x = transform.position.x;
        shadowPosition.y = 0f;
        shadowPosition.z = transform.position.z;
        shadowSprite.transform.position = shadowPosition;
        shadowSprite.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

        // Height is normalised over 0..5 units. For example, a die at y = 2.5 gives 0.5 and a
        // shadow scale of 1.125 times the default.
        var heightNormalized = Mathf.Clamp01(transform.position.y / 5f);
        var extraScale = Mathf.Lerp(1f, 1.25f, heightNormalized);
        shadowSprite.transform.localScale = shadowSpriteDefaultScale * extraScale;
    }

    private void SetShadowSpriteAlpha(float alpha)
    {
        if (shadowSprite == null)
        {
            return;
        }

        var color = shadowSprite.color;
        // The requested alpha scales the shadow's authored alpha, so full opacity restores its
        // original strength.
        color.a = Mathf.Clamp01(alpha) * shadowSpriteDefaultAlpha;
        shadowSprite.color = color;
    }
}
