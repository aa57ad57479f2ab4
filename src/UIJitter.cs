using System.Collections;
using UnityEngine;

/// <summary>
/// Adds an in-place wobble to a RectTransform's anchored position:
/// pick a random target inside a circle every `intervalSeconds`, then
/// smoothly chase it with SmoothDamp.
///
/// Attach to any UI element. Enable/disable at runtime to turn the jitter on
/// and off; OnDisable restores base so the element is never left
/// offset.
/// </summary>
public class UIJitter : MonoBehaviour
{
    [Header("Jitter Settings")]
    [SerializeField] private bool startEnabled = false;
    [SerializeField] private float amplitude = 3f;
    [SerializeField] private float intervalSeconds = 1f;
    [SerializeField] private float smoothTime = 0.2f;
    [SerializeField] private bool useUnscaledTime = true;

    private RectTransform rectTransform;
    private Vector2 baseAnchoredPosition;
    private Vector2 currentVelocity;
    private Vector2 targetOffset;
    private Coroutine routine;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        if (rectTransform == null)
        {
            rectTransform = GetComponent<RectTransform>();
        }

        if (startEnabled)
        {
            if (rectTransform != null)
            {
                // The base is captured here and StartJitter is told not to recapture, so it is
                // read once per enable.
                baseAnchoredPosition = rectTransform.anchoredPosition;
            }

            StartJitter(recaptureBase: false);
        }
    }

    private void OnDisable()
    {
        StopJitter(resetPosition: true);
    }

    /// <summary>
    /// Enables or disables jittering without destroying the component.
    /// When re-enabling, capture the current anchored position as the new base.
    /// </summary>
    public void EnableJitter(bool enabled, bool recaptureBase = true)
    {
        // An inactive object cannot run coroutines, and its OnDisable has already restored the
        // base. So both enabling and disabling are ignored.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        if (enabled)
        {
            StartJitter(recaptureBase);
            return;
        }

        StopJitter(resetPosition: true);
    }

    /// <summary>
    /// Changes the jitter amplitude at runtime.
    /// </summary>
    public void SetAmplitude(float newAmplitude)
    {
        // Negative amplitudes clamp to 0, which holds the element on its base.
        amplitude = Mathf.Max(0f, newAmplitude);
    }

    /// <summary>
    /// Changes the interval between target picks at runtime.
    /// </summary>
    public void SetInterval(float newIntervalSeconds)
    {
        // At least 0.01 s, so a zero or negative interval cannot pick a new target every frame.
        intervalSeconds = Mathf.Max(0.01f, newIntervalSeconds);
    }

    /// <summary>
    /// Changes the SmoothDamp time at runtime.
    /// </summary>
    public void SetSmoothTime(float newSmoothTime)
    {
        smoothTime = Mathf.Max(0f, newSmoothTime);
    }

    public void StartJitter(bool recaptureBase)
    {
        if (rectTransform == null)
        {
            rectTransform = GetComponent<RectTransform>();
        }

        if (recaptureBase)
        {
            baseAnchoredPosition = rectTransform.anchoredPosition;
        }

        // If already running, only the base is recaptured. The running loop uses the new base from
        // its next frame.
        if (routine != null)
        {
            return;
        }

        targetOffset = Random.insideUnitCircle * amplitude;
        routine = StartCoroutine(JitterRoutine());
    }

    public void StopJitter(bool resetPosition)
    {
        bool wasRunning = routine != null;
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }

        // Velocity is cleared, so a restart does not carry momentum from the last run.
        currentVelocity = Vector2.zero;

        if (resetPosition && wasRunning && rectTransform != null)
        {
            rectTransform.anchoredPosition = baseAnchoredPosition;
        }
    }

    private IEnumerator JitterRoutine()
    {
        float timeSincePick = 0f;

        while (true)
        {
            float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            timeSincePick += dt;

            if (timeSincePick >= intervalSeconds)
            {
                targetOffset = Random.insideUnitCircle * amplitude;
                timeSincePick = 0f;
            }

            if (rectTransform == null)
            {
                yield break;
            }

            // Damping works on the offset from base, so moving the base shifts the element at once
            // rather than being chased. The explicit dt lets unscaled time keep it moving while
            // timeScale is 0.
            Vector2 relative = Vector2.SmoothDamp(
                rectTransform.anchoredPosition - baseAnchoredPosition,
                targetOffset,
                ref currentVelocity,
                smoothTime,
                Mathf.Infinity,
                dt);

            rectTransform.anchoredPosition = baseAnchoredPosition + relative;

            yield return null;
        }
    }
}
