using Syretec.Quality;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cross-scene overview / manager.
/// </summary>
public class TheFixens : PersistentSingleton<TheFixens>
{
    [Header("Audio")]
    public AudioSource backgroundMusic;

    void Start()
    {
        ApplyMusicVolume();
        ApplyGameFrameRate();
    }

    public void ApplyMusicVolume()
    {
        if (backgroundMusic != null)
        {
            // Music is capped at one fifth of full volume. A setting of 0.5 gives 0.1, and
            // settings outside 0..1 are clamped first.
            backgroundMusic.volume = 0.2f * Mathf.Clamp01(GameSettings.MusicVolume);
        }
    }

    /// <summary>
    /// Live frame-rate control — applies the frame pacing to the running
    /// session, so a change is felt here without waiting for a scene load
    /// or an app launch.
    /// </summary>
    public void ApplyGameFrameRate()
    {
        GameQualityService.ApplyFramePacing();
    }

}
