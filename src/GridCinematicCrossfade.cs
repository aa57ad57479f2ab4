using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Smooths a cut by freezing the current frame. The frame is captured at end of frame
/// into a screen-sized quad drawn by a ScreenSpaceOverlay canvas, so the caller can move
/// the camera immediately behind it. FadeOut dissolves the frozen frame to the live world,
/// then destroys the whole overlay.
/// </summary>
public class GridCinematicCrossfade : MonoBehaviour
{
    const int OverlaySortingOrder = 200;
    const float FailsafeSeconds = 4f;

    Texture2D frozenFrame;
    RawImage image;
    bool fadeStarted;

    /// <summary>Starts the capture and returns the overlay, or null in batch mode (no GPU).</summary>
    public static GridCinematicCrossfade BeginCapture()
    {
        // Batch mode has no rendered frame to capture, so callers must handle null.
        if (Application.isBatchMode) return null;
        var crossfade = new GameObject("GridCinematicCrossfade").AddComponent<GridCinematicCrossfade>();
        crossfade.StartCoroutine(crossfade.CaptureAtEndOfFrame());
        // Both coroutines run on the overlay itself and stop when it is destroyed.
        crossfade.StartCoroutine(crossfade.FailsafeFade());
        return crossfade;
    }

    /// <summary>Dissolves the frozen frame away over seconds, then destroys the overlay; only the first call counts, and a call before the capture lands skips the capture.</summary>
    public void FadeOut(float seconds)
    {
        if (fadeStarted) return;
        fadeStarted = true;
        StartCoroutine(FadeOutRoutine(seconds));
    }

    IEnumerator CaptureAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        // A fade that starts before end of frame skips the capture, so no texture is built and the
        // fade just waits and destroys the object.
        if (fadeStarted)
            yield break;
        Build(ScreenCapture.CaptureScreenshotAsTexture());
    }

    void Build(Texture2D frame)
    {
        frozenFrame = frame;

        // ScreenSpaceOverlay canvases draw above all world rendering.
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = OverlaySortingOrder;

        var imageObject = new GameObject("FrozenFrame");
        imageObject.transform.SetParent(transform, false);
        image = imageObject.AddComponent<RawImage>();
        image.texture = frame;
        var rect = image.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    // Safety valve: if FadeOut is never called, never strand the frozen frame on screen.
    IEnumerator FailsafeFade()
    {
        yield return new WaitForSecondsRealtime(FailsafeSeconds);
        // FadeOut ignores this call if the caller already started a fade.
        FadeOut(0.3f);
    }

    IEnumerator FadeOutRoutine(float seconds)
    {
        // Unscaled time keeps the fade running while the game is paused; a seconds value of 0 or
        // less destroys at once.
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
        {
            if (image != null)
            {
                var color = image.color;
                color.a = 1f - Mathf.Clamp01(elapsed / seconds);
                image.color = color;
            }
            yield return null;
        }
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Screenshot textures are not freed with the GameObject, so the frozen frame is destroyed
        // explicitly.
        if (frozenFrame != null)
            Destroy(frozenFrame);
    }
}
