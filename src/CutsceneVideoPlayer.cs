using System;
using System.Collections;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;

public class CutsceneVideoPlayer : MonoBehaviour
{
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private AudioSource audioSource;

    [SerializeField] private RawImage targetRawImage;
    [SerializeField] private Image transitionOverlayImage;

    private RenderTexture runtimeRenderTexture;

    private bool finished;
    private bool skipped;

    /// <summary>
    /// Armed by PlayAndWait before the intro fade-in and consumed exactly once by whichever path
    /// ends playback (clip end, error or Skip) — so dismissal always runs the caller's hand-off.
    /// </summary>
    private Action pendingHandOffCover;

    public bool IsPlaying => videoPlayer != null && videoPlayer.isPlaying;

    public static async Task<CutsceneVideoPlayer> GetOrInstantiateAsync(Transform parent = null)
    {
        var playerPrefab =
            await AddressablePrefabService.Instance
                .GetOrInstantiateAsync(
                    "Assets/MelsaVik/Addressable Groups/UIPrefabs/CutsceneVideoPlayer.prefab",
                    parent);

        if (playerPrefab == null)
        {
            Debug.LogError("[CutsceneVideoPlayer] Failed to get or instantiate CutsceneVideoPlayer.");
            return null;
        }

        var cutsceneVideoPlayer = playerPrefab.GetComponent<CutsceneVideoPlayer>();

        if (cutsceneVideoPlayer == null)
        {
            Debug.LogError("[CutsceneVideoPlayer] CutsceneVideoPlayer component missing on singleton prefab instance.");
            // Destroys the instance without a usable component so a broken copy is not left in the
            // scene.
            Destroy(playerPrefab);
            return null;
        }

        // Keep the player hidden until PlayAndWait activates it.
        cutsceneVideoPlayer.gameObject.SetActive(false);

        return cutsceneVideoPlayer;
    }

    /// <summary>
    /// Plays a movie bundled under StreamingAssets, masked by the transition overlay:
    /// the overlay fades to black, the video starts while the screen is still covered,
    /// the overlay fades out to reveal it, and at the clip's end the overlay fades back
    /// to black. <paramref name="handOffCover"/> runs once when playback ends.
    /// </summary>
    public IEnumerator PlayAndWait(
        string streamingAssetsRelativePath,
        Action handOffCover,
        Action onCoveringScreen = null,
        float totalTransitionDurationBeginning = 1.0f,
        float endingFadeToBlackDuration = 1.0f)
    {
        gameObject.SetActive(true);

        finished = false;
        skipped = false;
        // Armed before the first yield so a Skip during the opening fade still runs the hand-off.
        pendingHandOffCover = handOffCover;

        SetTargetRawImageActive(false);
        SetTransitionOverlayAlpha(0f);

        // Half of the opening duration covers fading to black and the other half revealing the
        // video; with the default 1.0 each fade lasts 0.5 seconds, and negative values become 0.
        var beginningHalfDuration = Mathf.Max(0f, totalTransitionDurationBeginning) * 0.5f;

        if (transitionOverlayImage != null)
        {
            yield return FadeTransitionOverlay(0f, 1f, beginningHalfDuration);
        }

        // Skip has already run EndPlayback and deactivated this object, so nothing more is done
        // here.
        if (skipped)
        {
            yield break;
        }

        if (videoPlayer == null)
        {
            Debug.LogError("[CutsceneVideoPlayer] Missing VideoPlayer reference.");
            EndPlayback();
            yield break;
        }

        var movieUrl = StreamingVideo.Url(streamingAssetsRelativePath);

        videoPlayer.source = VideoSource.Url;
        videoPlayer.clip = null;
        videoPlayer.url = movieUrl;
        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.isLooping = false;
        videoPlayer.playOnAwake = false;

        if (audioSource != null && videoPlayer.audioOutputMode == VideoAudioOutputMode.AudioSource)
        {
            videoPlayer.controlledAudioTrackCount = 1;
            videoPlayer.EnableAudioTrack(0, true);
            videoPlayer.SetTargetAudioSource(0, audioSource);
        }

        // Unsubscribe first so repeated calls on the same instance never stack handlers.
        videoPlayer.loopPointReached -= OnVideoFinished;
        videoPlayer.errorReceived -= OnVideoError;
        videoPlayer.loopPointReached += OnVideoFinished;
        videoPlayer.errorReceived += OnVideoError;

        videoPlayer.Prepare();

        // finished also wakes this wait, because an error raised during Prepare sets it.
        yield return new WaitUntil(() => videoPlayer.isPrepared || skipped || finished);

        if (skipped || !videoPlayer.isPrepared)
        {
            if (!skipped)
            {
                Debug.LogError($"[CutsceneVideoPlayer] Could not prepare video: {movieUrl}");
            }

            EndPlayback();
            yield break;
        }

        // The render texture is sized from the prepared clip, so it can only be created after
        // preparation.
        var renderSize = StreamingVideo.RenderSize(videoPlayer.width, videoPlayer.height);
        runtimeRenderTexture = new RenderTexture(renderSize.x, renderSize.y, 0);
        videoPlayer.targetTexture = runtimeRenderTexture;

        if (targetRawImage != null)
        {
            targetRawImage.texture = runtimeRenderTexture;
        }

        SetTargetRawImageActive(true);

        videoPlayer.Play();

        // Fires while the screen is still fully covered.
        onCoveringScreen?.Invoke();

        if (transitionOverlayImage != null)
        {
            yield return FadeTransitionOverlay(1f, 0f, beginningHalfDuration);
        }

        yield return new WaitUntil(() => finished || skipped);

        // A skip leaves the screen as Skip left it instead of fading to black again.
        if (!skipped && transitionOverlayImage != null)
        {
            yield return FadeTransitionOverlay(0f, 1f, endingFadeToBlackDuration);
        }

        EndPlayback();
    }

    /// <summary>
    /// Stops the playing movie and lets the waiting PlayAndWait complete.
    /// </summary>
    public void Skip()
    {
        // Setting both flags lets every wait and fade loop in PlayAndWait exit on its next check.
        skipped = true;
        finished = true;
        EndPlayback();
    }
    
    /// <summary>
    /// Runs the pending hand-off callback (at most once) and then tears down
    /// the playback state.
    /// </summary>
    private void EndPlayback()
    {
        // Cleared before invoking, so the hand-off runs once even if it leads to Skip being called
        // again.
        var handOff = pendingHandOffCover;
        pendingHandOffCover = null;
        handOff?.Invoke();

        CleanupPlaybackState();
    }

    private void OnVideoFinished(VideoPlayer vp)
    {
        finished = true;
    }

    private void OnVideoError(VideoPlayer vp, string message)
    {
        Debug.LogError($"[CutsceneVideoPlayer] Video error: {message}");
        finished = true;
    }

    private void CleanupPlaybackState()
    {
        if (videoPlayer != null)
        {
            // Match PlayAndWait's subscription (leaking them here would let a later clip's
            // OnVideoFinished fire while this playback is no longer in progress).
            videoPlayer.loopPointReached -= OnVideoFinished;
            videoPlayer.errorReceived -= OnVideoError;

            videoPlayer.Stop();
            videoPlayer.targetTexture = null;
            videoPlayer.clip = null;
        }

        if (targetRawImage != null && targetRawImage.texture == runtimeRenderTexture)
        {
            targetRawImage.texture = null;
        }

        SetTargetRawImageActive(false);
        SetTransitionOverlayAlpha(0f);

        // Deactivating this object stops the running PlayAndWait coroutine, so any step after the
        // call that got here never runs.
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }

        if (runtimeRenderTexture != null)
        {
            runtimeRenderTexture.Release();
            // Release frees the GPU memory; Destroy is still needed to free the RenderTexture
            // object itself.
            Destroy(runtimeRenderTexture);
            runtimeRenderTexture = null;
        }
    }

    private IEnumerator FadeTransitionOverlay(float fromAlpha, float toAlpha, float duration)
    {
        if (transitionOverlayImage == null)
        {
            yield break;
        }

        // A zero duration jumps straight to the end alpha without activating the overlay object.
        if (duration <= 0f)
        {
            SetTransitionOverlayAlpha(toAlpha);
            yield break;
        }

        transitionOverlayImage.gameObject.SetActive(true);
        SetTransitionOverlayAlpha(fromAlpha);

        var elapsed = 0f;

        while (elapsed < duration)
        {
            if (skipped)
            {
                yield break; // End fade if Skip() from input
            }

            // Unscaled time keeps the fades running when the game is paused with a time scale of
            // 0.
            elapsed += Time.unscaledDeltaTime;

            var t = Mathf.Clamp01(elapsed / duration);
            SetTransitionOverlayAlpha(Mathf.Lerp(fromAlpha, toAlpha, t));

            yield return null;
        }

        // Snaps to the exact end value, since the last lerp step may stop short of it.
        SetTransitionOverlayAlpha(toAlpha);
    }

    private void SetTransitionOverlayAlpha(float alpha)
    {
        if (transitionOverlayImage == null)
        {
            return;
        }

        var color = transitionOverlayImage.color;
        color.a = Mathf.Clamp01(alpha);
        transitionOverlayImage.color = color;
    }

    private void SetTargetRawImageActive(bool isActive)
    {
        if (targetRawImage == null)
        {
            return;
        }

        targetRawImage.gameObject.SetActive(isActive);
    }

    private void OnDestroy()
    {
        CleanupPlaybackState();
    }
}
