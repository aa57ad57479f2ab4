using System.Collections;
using Syretec;
using UnityEngine;

/// <summary>
/// The padlock on a locked door. Its pose is authored: the front pose is the one the
/// padlock has in the scene, and a door whose front looks away from the camera uses the
/// back pose set in the inspector.
///
/// BreakOff breaks the padlock off: the shackle swings open, the lock drops, bounces,
/// lingers long enough to read, then shrinks away.
/// </summary>
public sealed class GridPadlock : MonoBehaviour
{
    [SerializeField] private Transform shackle;
    [SerializeField] private Vector3 backLocalEulerAngles = new Vector3(0, 180, 0);
    [Tooltip("Local pose on the door's back face, for a door whose front looks away from the camera.")]
    [SerializeField] private Vector3 backLocalPosition;
    [Tooltip("Where the lock comes to rest when it drops: the floor's height in the door's space, plus half the lock.")]
    [SerializeField] private float restHeight = 0.15f;

    private const float ShackleSeconds = 0.16f;
    private const float ShackleLift = 0.16f;
    private const float ShackleSwingDegrees = -115f;
    private const float FallSeconds = 0.42f;
    private const float FallOutward = 0.35f;
    private const float BounceHeight = 0.07f;
    private const float BounceSeconds = 0.18f;
    private const float LingerSeconds = 0.55f;
    private const float ShrinkSeconds = 0.22f;

    private bool frontCaptured;
    private Vector3 frontLocalPosition;
    private Quaternion frontLocalRotation;
    private Vector3 restScale;
    private Vector3 shackleRest;
    private Quaternion shackleRestRotation;
    private bool onBack;
    private bool breaking;
    private bool fallen;
    private System.Action landed;

    public bool IsHanging => gameObject.activeSelf && !breaking;

    public void SetLocked(bool locked)
    {
        // Captured once, on the first call, so later calls restore the authored pose rather than a
        // pose left mid-animation.
        CaptureFront();
        // Stops a running break so a relock starts from the rest pose; any queued landed callbacks
        // are dropped and never fire.
        StopAllCoroutines();
        breaking = false;
        fallen = false;
        landed = null;
        transform.localScale = restScale;
        if (shackle != null)
        {
            shackle.localPosition = shackleRest;
            shackle.localRotation = shackleRestRotation;
        }

        Transform parent = transform.parent;
        // The door's back axis pointing toward +z means its front faces away from a camera looking
        // down +z, so the back pose is used.
        onBack = parent != null && parent.TransformDirection(Vector3.back).z > 0.5f;
        transform.localPosition = onBack ? backLocalPosition : frontLocalPosition;
        transform.localRotation = onBack
            ? Quaternion.Euler(backLocalEulerAngles)
            : frontLocalRotation;
        gameObject.SetActive(locked);
    }

    /// <summary>
    /// Shackle swings open, then the lock tips off the door and tumbles to rest; afterwards
    /// the padlock is gone. onLanded fires the instant the lock hits the ground, or at once
    /// when no padlock is hanging. A call during a break joins it: onLanded is queued and
    /// fires when the lock lands, or at once if it already has.
    /// </summary>
    public void BreakOff(System.Action onLanded = null)
    {
        // A second call while breaking must not restart the animation; it only joins the callbacks
        // of the break in progress.
        if (breaking)
        {
            if (fallen) onLanded?.Invoke();
            else landed += onLanded;
            return;
        }
        // isActiveAndEnabled is checked because a coroutine cannot start on an inactive object;
        // the caller still gets its callback.
        if (!IsHanging || !isActiveAndEnabled)
        {
            onLanded?.Invoke();
            return;
        }
        breaking = true;
        fallen = false;
        landed = onLanded;
        StartCoroutine(BreakRoutine());
    }

    private void CaptureFront()
    {
        if (frontCaptured)
        {
            return;
        }
        frontCaptured = true;
        frontLocalPosition = transform.localPosition;
        frontLocalRotation = transform.localRotation;
        restScale = transform.localScale;
        if (shackle != null)
        {
            shackleRest = shackle.localPosition;
            shackleRestRotation = shackle.localRotation;
        }
    }

    private IEnumerator BreakRoutine()
    {
        PlayOneShot(SoundEffectCommon.UI_Latches_Heavy_Unlock_1);

        if (shackle != null)
        {
            Vector3 from = shackle.localPosition;
            Quaternion fromRotation = shackle.localRotation;
            Quaternion toRotation = fromRotation * Quaternion.Euler(0, ShackleSwingDegrees, 0);
            // Frame-driven progress: t can overshoot 1 on the last frame, and the final frame's
            // pose is whatever t was just below 1.
            for (float t = 0; t < 1f; t += Time.deltaTime / ShackleSeconds)
            {
                // Ease-out: at t = 0.5 the shackle is already 75% lifted and swung.
                float eased = 1f - (1f - t) * (1f - t);
                shackle.localPosition = from + Vector3.up * (ShackleLift * eased);
                shackle.localRotation = Quaternion.SlerpUnclamped(fromRotation, toRotation, eased);
                yield return null;
            }
        }

        Vector3 start = transform.localPosition;
        // Outward is the padlock's local back, so the lock falls away from the door face on either
        // side.
        Vector3 outward = transform.localRotation * Vector3.back;
        // Only the height is replaced by restHeight; x and z keep the hanging spot, then shift
        // 0.35 outward.
        Vector3 rest = new Vector3(start.x, restHeight, start.z) + outward * FallOutward;
        Quaternion startRotation = transform.localRotation;
        Quaternion tipped = startRotation * Quaternion.Euler(-80f, 0, 25f);
        for (float t = 0; t < 1f; t += Time.deltaTime / FallSeconds)
        {
            float eased = t * t; // slow start, then it gains on gravity
            transform.localPosition = Vector3.LerpUnclamped(start, rest, eased);
            transform.localRotation = Quaternion.SlerpUnclamped(startRotation, tipped, eased);
            yield return null;
        }
        // Snaps to the exact end pose, since the loop exits with t just short of 1.
        transform.localPosition = rest;
        transform.localRotation = tipped;

        PlayOneShot(SoundEffectCommon.Generic_Object_Metal_Drop_1);
        // Set before invoking, so a BreakOff call made from inside a callback fires at once
        // instead of being queued and lost.
        fallen = true;
        // Cleared before invoking, so each callback fires once even if one of them calls BreakOff
        // again.
        var landing = landed;
        landed = null;
        landing?.Invoke();

        for (float t = 0; t < 1f; t += Time.deltaTime / BounceSeconds)
        {
            // One half sine arc: up to 0.07 at mid-bounce, back to rest at the end.
            transform.localPosition = rest + Vector3.up * (BounceHeight * Mathf.Sin(t * Mathf.PI));
            yield return null;
        }
        transform.localPosition = rest;

        yield return new WaitForSeconds(LingerSeconds);

        for (float t = 0; t < 1f; t += Time.deltaTime / ShrinkSeconds)
        {
            // Scale falls as 1 - t², slow at first, then fast; at t = 0.5 the lock is still at 75%
            // size.
            transform.localScale = restScale * (1f - t * t);
            yield return null;
        }
        gameObject.SetActive(false);
        // Cleared only after deactivation, so IsHanging stays false for the whole break.
        breaking = false;
    }

    private static void PlayOneShot(SoundEffectCommon sound)
    {
        SoundEffectManager.Instance?.PlaySound(sound.ToSoundEffectKey(), 0.85f, 1f);
    }
}
