using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One-shot full-screen colour flash that dies with its own fade. Cleanup lives on
/// the flash itself and never touches the player object, which is being destroyed
/// for the same reason the flash exists: a coroutine on a destroyed playerGo dies
/// with it and strands the overlay.
/// </summary>
public class GridScreenFlash : MonoBehaviour
{
    const int OverlaySortingOrder = 250;
    const float FailsafeSeconds = 4f;

    Image image;
    Color flashColor;

    public static GridScreenFlash Play(Color color, float fadeSeconds)
    {
        // No flash in batch mode; callers get null and must allow for it.
        if (Application.isBatchMode)
            return null;

        var go = new GameObject("GridScreenFlash");
        var flash = go.AddComponent<GridScreenFlash>();
        flash.Build(color);
        // The fade uses unscaled time, so it plays even while the game is paused.
        flash.StartCoroutine(flash.FadeOutRoutine(fadeSeconds));
        // Whichever coroutine finishes first destroys the flash; both live on the flash's own
        // object.
        flash.StartCoroutine(flash.Failsafe());
        return flash;
    }

    void Build(Color color)
    {
        flashColor = color;

        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = OverlaySortingOrder;

        var flashGo = new GameObject("Flash");
        flashGo.transform.SetParent(transform, false);
        image = flashGo.AddComponent<Image>();
        image.color = color;
        // Not a raycast target, so the overlay never blocks clicks beneath it.
        image.raycastTarget = false;

        var rt = image.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    IEnumerator FadeOutRoutine(float seconds)
    {
        for (float elapsed = 0f; elapsed < seconds; elapsed += Time.unscaledDeltaTime)
        {
            if (image != null)
            {
                var c = flashColor;
                // Alpha scales from the colour's own alpha down to zero, e.g. 0.8 at halfway reads
                // 0.4.
                c.a = flashColor.a * (1f - Mathf.Clamp01(elapsed / seconds));
                image.color = c;
            }
            yield return null;
        }

        // A fade of zero or less skips the loop and destroys the flash on the first frame.
        Destroy(gameObject);
    }

    // Backstop for a fade that never finishes: a flash that cannot kill its own
    // overlay is exactly how this turns into a black screen.
    IEnumerator Failsafe()
    {
        yield return new WaitForSecondsRealtime(FailsafeSeconds);
        Destroy(gameObject);
    }
}
