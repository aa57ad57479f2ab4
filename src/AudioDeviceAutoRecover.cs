/*
 * Recovers from audio device or configuration changes by briefly disabling and re-enabling this
 * GameObject's AudioSource, then resuming playback if it was playing. OnEnable caches the source
 * and subscribes to AudioSettings.OnAudioConfigurationChanged, and OnDisable unsubscribes. The
 * handler starts at most one reset coroutine at a time and skips events within three seconds of
 * the last completed reset.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Restarts the local audio source when the system audio configuration changes (device/speaker change).
/// Attach to a persistent GameObject so it runs across scene changes.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class AudioDeviceAutoRecover : MonoBehaviour
{
    private AudioSource selfSource;
    private bool wasPlayingBeforeReset;
    private Coroutine resetCoroutine;
    /// <summary>
    /// Starts at zero, so an event at 1.5 s realtime gives 1.5 - 0 &lt; 3 and is skipped by the
    /// cooldown.
    /// </summary>
    private float lastResetRealtime;

    private const float MinResetIntervalSeconds = 3f;

    void OnEnable()
    {
        Debug.Log("[AudioAutoRecover] Enabling and subscribing to audio configuration changes.");
        
        selfSource = GetComponent<AudioSource>();
        if (selfSource == null)
        {
            Debug.LogWarning("[AudioAutoRecover] No AudioSource found on this GameObject. Recovery will still reset the audio system but cannot pause/resume a local source.");
        }

        AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
    }

    void OnDisable()
    {
        Debug.Log("[AudioAutoRecover] Disabling and unsubscribing from audio configuration changes.");
        AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
    }

    private void OnAudioConfigurationChanged(bool deviceWasChanged)
    {
        Debug.Log($"[AudioAutoRecover] Audio configuration changed. deviceWasChanged={deviceWasChanged}");

        // Guard against rapid multiple events
        if (resetCoroutine != null)
        {
            Debug.Log("[AudioAutoRecover] Reset already in progress; skipping.");
            // A non-null handle means a reset is still pending; ResetAudioWithRetry clears it when
            // it finishes.
            return;
        }

        // Cooldown to avoid loops
        if (Time.realtimeSinceStartup - lastResetRealtime < MinResetIntervalSeconds)
        {
            Debug.Log($"[AudioAutoRecover] Skipping reset due to cooldown ({MinResetIntervalSeconds}s).");
            return;
        }

        Debug.Log("[AudioAutoRecover] Starting audio reset coroutine.");
        resetCoroutine = StartCoroutine(ResetAudioWithRetry());
    }

    private IEnumerator ResetAudioWithRetry()
    {
        yield return new WaitForSecondsRealtime(0.25f);
        // Read before disabling, because disabling the source stops it and isPlaying would then
        // report false.
        wasPlayingBeforeReset = selfSource != null && selfSource.isPlaying;
        if (selfSource != null) selfSource.enabled = false;
        yield return new WaitForSecondsRealtime(0.25f);
        if (selfSource != null) selfSource.enabled = true;
        // Play is called only when re-enabling did not already resume the sound.
        if (selfSource != null && wasPlayingBeforeReset && !selfSource.isPlaying) selfSource.Play();

        // Stamped after both waits, so the three-second cooldown counts from about 0.5 s after the
        // triggering event.
        lastResetRealtime = Time.realtimeSinceStartup;
        resetCoroutine = null;
    }
}
