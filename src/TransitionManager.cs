using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TransitionManager : MenuPanelController
{
    /// <summary>
    /// Draws the black overlay above overlay canvases that use a lower sorting order.
    /// </summary>
    private const int OverlayCanvasSortingOrder = 1000;

    public static TransitionManager Instance
    {
        get;
        private set;
    }

    public override void Awake()
    {
        base.Awake();
        // The first instance wins and survives scene loads. Any later duplicate, including one
        // from a scene being reloaded, destroys itself.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public static TransitionManager EnsureExists()
    {
        if (Instance != null) return Instance;

        var go = new GameObject("TransitionManager (Runtime)");
        // Built while inactive so Awake only runs once the canvas and canvasGroup fields are
        // assigned. SetActive(true) then runs Awake, which registers Instance.
        go.SetActive(false);

        var canvasGO = new GameObject("Canvas");
        canvasGO.transform.SetParent(go.transform, false);
        var canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = OverlayCanvasSortingOrder;
        var canvasGroup = canvasGO.AddComponent<CanvasGroup>();
        canvasGO.AddComponent<GraphicRaycaster>();

        var overlayGO = new GameObject("Image - Black Transition Overlay");
        overlayGO.transform.SetParent(canvasGO.transform, false);
        var overlayImage = overlayGO.AddComponent<Image>();
        overlayImage.color = Color.black;
        var overlayRect = overlayImage.rectTransform;
        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.offsetMin = Vector2.zero;
        overlayRect.offsetMax = Vector2.zero;

        var manager = go.AddComponent<TransitionManager>();
        manager.canvas = canvas;
        manager.canvasGroup = canvasGroup;

        go.SetActive(true);

        // Returns Instance, not manager. If another instance already existed, Awake destroyed this
        // new object.
        return Instance;
    }

    public IEnumerator EnterTransition(float fadeDuration)
    {
        ShowMenu(0, fadeDuration);
        // Waits in real time so the fade still completes while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(fadeDuration);
    }

    public IEnumerator EndTransition(float fadeDuration)
    {
        HideMenu(fadeDuration, 0f);
        yield return new WaitForSecondsRealtime(fadeDuration);
    }

    public static IEnumerator FadeToBlack(float fadeDuration = 0.3f)
    {
        yield return EnsureExists().EnterTransition(fadeDuration);
    }

    public static IEnumerator FadeFromBlack(float fadeDuration = 0.3f)
    {
        yield return EnsureExists().EndTransition(fadeDuration);
    }

    /// <summary>Cover the screen in black immediately (no fade), ready to dissolve from there.</summary>
    public static void CutToBlack()
    {
        var manager = EnsureExists();
        // Hiding first cancels any fade in progress. The alpha is then forced to 1 so the screen
        // is fully black on this frame.
        manager.HideMenu(0f, 0f);
        manager.ShowMenu(0f, 0f);
        manager.canvasGroup.alpha = 1f;
    }

    /// <summary>How long each leg of a room swap fades; <see cref="RunRoomSwap"/>'s default.</summary>
    public const float RoomSwapFadeSeconds = 0.3f;

    /// <summary>
    /// The longest <see cref="RunRoomSwap"/> will hold the player in the dark waiting for a room
    /// that never reports ready. A fade this long already reads as a freeze, so it is a failsafe
    /// rather than a timeout the player should ever see.
    /// </summary>
    public const float RoomSwapFailsafeSeconds = 20f;

    /// <summary>
    /// Show the saving indicator, fade to black, swap the room, wait for it to report ready,
    /// <i>then</i> bring the light up — so the party arrives to a finished room rather than
    /// watching it populate.
    /// </summary>
    /// <param name="swapRoom">Starts the new room; returning false means there was nothing to load, so the fade is not held. Null counts as a swap.</param>
    /// <param name="destinationReady">True once the new room has finished loading; null means there is no room to wait for.</param>
    /// <param name="beforeReveal">Runs while the screen is still black, just before the fade back in.</param>
    /// <param name="failsafeSeconds">How long to wait for the room before revealing it regardless.</param>
    public static IEnumerator RunRoomSwap(
        Func<bool> swapRoom,
        Func<bool> destinationReady,
        Action beforeReveal = null,
        Func<IEnumerator> fadeToBlack = null,
        Func<IEnumerator> fadeFromBlack = null,
        Func<float> unscaledNow = null,
        float failsafeSeconds = RoomSwapFailsafeSeconds,
        Action showSavingIndicator = null,
        Action hideSavingIndicator = null)
    {
        // Every dependency can be injected, so the sequence can run without the real overlay,
        // clock or indicator.
        fadeToBlack ??= () => FadeToBlack(RoomSwapFadeSeconds);
        fadeFromBlack ??= () => FadeFromBlack(RoomSwapFadeSeconds);
        unscaledNow ??= () => Time.realtimeSinceStartup;
        showSavingIndicator ??= () => LoadingIndicatorMenu.ShowAsync("common.saving");
        hideSavingIndicator ??= LoadingIndicatorMenu.Hide;

        // The saving indicator goes up before the fade out and comes down once the room is revealed.
        showSavingIndicator();

        yield return fadeToBlack();

        // A swap that returns false skips the wait, though the screen still fades out and back in.
        if (swapRoom == null || swapRoom())
        {
            if (destinationReady != null)
            {
                // Measured in unscaled time, so a paused timescale cannot stretch the 20 s
                // failsafe.
                float deadline = unscaledNow() + failsafeSeconds;
                while (!destinationReady())
                {
                    if (unscaledNow() >= deadline)
                    {
                        Debug.LogWarning(
                            $"[TransitionManager] Room swap never reported ready within {failsafeSeconds}s — " +
                            "opening the curtain anyway rather than leaving the party on a black screen");
                        break;
                    }
                    yield return null;
                }
            }
        }

        // Always runs, even after the failsafe fired or nothing was swapped.
        beforeReveal?.Invoke();
        yield return fadeFromBlack();
        // Hidden only after the fade-in has finished, so the indicator stays up for the whole
        // swap.
        hideSavingIndicator();
    }
}
