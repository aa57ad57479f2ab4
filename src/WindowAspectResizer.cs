using UnityEngine;

/// <summary>
/// Keeps the windowed app at the reference aspect ratio, snapping the window back once the
/// user has stopped resizing it.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class WindowAspectResizer : MonoBehaviour
{
    public static WindowAspectResizer Instance { get; private set; }

    [SerializeField] private Vector2Int referenceResolution = new Vector2Int(1920, 1080);
    [SerializeField] private float resizeDebounceSeconds = 0.25f;

    private float targetAspect;
    private const int MinPixels = 100;
    private int lastObservedW;
    private int lastObservedH;
    private bool hasPendingResize;
    private float lastResizeChangeTime;

    private void Awake()
    {
        // Only the first instance survives; any duplicate is destroyed together with its
        // GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // With the default reference resolution, 1920 / 1080 is about 1.778.
        targetAspect = (float) referenceResolution.x / referenceResolution.y;

        // A window restored at a different aspect is snapped back to the reference
        // resolution at startup.
        if (Screen.fullScreenMode == FullScreenMode.Windowed
            && !Application.isEditor
            && !Mathf.Approximately((float) Screen.width / Screen.height, targetAspect))
        {
            ApplyResolution(referenceResolution.x, referenceResolution.y,
                Screen.fullScreenMode);
        }

        // Seeds the cache so the first Update does not treat the starting size as a user resize.
        lastObservedW = Screen.width;
        lastObservedH = Screen.height;
    }

    private void Update()
    {
        // Only windowed mode is corrected; fullscreen modes are left alone.
        if (Screen.fullScreenMode != FullScreenMode.Windowed) return;

        int w = Screen.width;
        int h = Screen.height;

        if (w != lastObservedW || h != lastObservedH)
        {
            // User is mid-drag (or the game is sizing the window). Wait for the size to
            // settle for resizeDebounceSeconds before snapping, otherwise we'd resize the
            // window out from under the user's drag every frame.
            lastObservedW = w;
            lastObservedH = h;
            hasPendingResize = true;
            lastResizeChangeTime = Time.unscaledTime;
            return;
        }

        // Unscaled time keeps the debounce working while the game is paused or slowed.
        if (hasPendingResize && Time.unscaledTime - lastResizeChangeTime >= resizeDebounceSeconds)
        {
            int targetW = lastObservedW;
            int targetH = lastObservedH;
            // In the editor the size is reapplied as it is, without aspect correction.
            if (!Application.isEditor)
            {
                // For example, a 1600x1000 window gives hFromW 900 (a change of 100) and wFromH
                // 1778 (a change of 178), so the height becomes 900.
                int hFromW = Mathf.RoundToInt(targetW / targetAspect);
                int wFromH = Mathf.RoundToInt(targetH * targetAspect);
                int dHFromW = Mathf.Abs(hFromW - targetH);
                int dWFromH = Mathf.Abs(wFromH - targetW);

                // Adjust whichever dimension needs the smaller change.
                if (dHFromW <= dWFromH)
                    targetH = hFromW;
                else
                    targetW = wFromH;
            }

            ApplyResolution(targetW, targetH, FullScreenMode.Windowed);
            hasPendingResize = false;
        }
    }

    public void ApplyResolution(int w, int h, FullScreenMode fullScreenMode)
    {
        Debug.Log("ResolutionFixer: Applying resolution: " + w + "x" + h);

        // Clamp tiny values to a minimum. Outside the editor the height is clamped and the
        // width recomputed from it, so the window keeps the target aspect.
        if (w < MinPixels || h < MinPixels)
        {
            if (Application.isEditor)
            {
                w = Mathf.Max(w, MinPixels);
                h = Mathf.Max(h, MinPixels);
            }
            else
            {
                h = Mathf.Max(h, MinPixels);
                w = Mathf.RoundToInt(h * targetAspect);
            }
        }

        Screen.SetResolution(w, h, fullScreenMode);

        // Re-sync the cache so the next Update tick doesn't see the new size as a fresh change.
        lastObservedW = w;
        lastObservedH = h;
    }
}
