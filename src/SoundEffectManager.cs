/*
 * Singleton that plays sound effects resolved through SoundEffectAddressableService. Awake keeps
 * the first instance, destroys later duplicates, and preloads every common-pack key, logging
 * rather than throwing on failure. Each one-shot sound gets a temporary GameObject that is
 * destroyed once the clip ends. A looping sound gets an object that stays until the caller passes
 * its source to StopLoopingSound. Playback by key or by clip multiplies volume by
 * GameSettings.SoundEffectsVolume; the static PlayClipAtPointWithPitch does not.
 */
using Syretec;
using UnityEngine;

public class SoundEffectManager : MonoBehaviour
{
    public static SoundEffectManager Instance { get; private set; }
    /// <summary>
    /// Position passed by PlaySound and used for looping sources.
    /// </summary>
    public static readonly Vector3 LISTENER_POSITION = new(0, 0, 0);

    private static readonly string[] DiceRollSoundKeys =
    {
        SoundEffectCommon.Object_Launcher_Dice_Roll_1.ToSoundEffectKey(),
        SoundEffectCommon.Object_Launcher_Dice_Roll_2.ToSoundEffectKey(),
        SoundEffectCommon.Object_Launcher_Dice_Roll_3.ToSoundEffectKey(),
        SoundEffectCommon.Object_Launcher_Dice_Roll_4.ToSoundEffectKey(),
        SoundEffectCommon.Object_Launcher_Dice_Roll_5.ToSoundEffectKey()
    };

    /// <summary>
    /// Advances after each dice roll, so the five sounds play in order and then repeat.
    /// </summary>
    private int _nextDiceRollSoundIndex;

    /// <summary>
    /// Instance is set before the first await, so it is available as soon as Awake runs; the
    /// preload finishes later without blocking Awake.
    /// </summary>
    private async void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // Preload all sound effects from the 'common' addressable pack.
        try
        {
            await SoundEffectAddressableService.Instance.PreloadKeysAsync(SoundEffectCommonExtensions.AllKeys);
        }
        catch (System.Exception exception)
        {
            Debug.LogError($"[SoundEffectManager] Failed to preload 'common' pack sound effects: {exception.Message}");
        }
    }

    public void PlayNextDiceRollSound()
    {
        if (DiceRollSoundKeys.Length == 0)
        {
            return;
        }

        // Both the read and the advance wrap with the modulo. With 5 keys and index 4, the fifth
        // sound plays and the index returns to 0.
        string soundEffectKey = DiceRollSoundKeys[_nextDiceRollSoundIndex % DiceRollSoundKeys.Length];
        _nextDiceRollSoundIndex = (_nextDiceRollSoundIndex + 1) % DiceRollSoundKeys.Length;
        // Pitch always falls below normal, between 0.8 and 0.95.
        float pitch = Random.Range(0.8f, 0.95f);

        PlaySound(soundEffectKey, volume: 1f, pitch: pitch);
    }

    public AudioClip GetRandomCharacterVocalizationClip(CharacterId characterId)
    {
        if (characterId == CharacterId.None)
        {
            return null;
        }

        // With int arguments Random.Range excludes the maximum, so the variation is 0 to 3.
        int randomVariationId = Random.Range(0, 4);
        string clipAddress = $"Common/Character_{characterId}_Vocalization_{randomVariationId}";

        AudioClip clip = SoundEffectAddressableService.Instance.GetClip(clipAddress);
        if (clip == null)
        {
            Debug.LogWarning($"[SoundEffectManager] Could not resolve character vocalization clip for '{clipAddress}'.");
        }

        return clip;
    }

    public AudioSource PlaySound(string soundEffectKey, float volume = 1, float pitch = 1)
    {
        AudioClip clip = SoundEffectAddressableService.Instance.GetClip(soundEffectKey);

        if (clip == null)
        {
            Debug.LogWarning($"[SoundEffectManager] Could not resolve clip for sound effect key '{soundEffectKey}'. Note: File extension is expected to be .ogg");
            return null;
        }

        return PlaySound(clip, volume, pitch);
    }

    public AudioSource PlayLoopingSound(string soundEffectKey, float volume = 1, float pitch = 1)
    {
        AudioClip clip = SoundEffectAddressableService.Instance.GetClip(soundEffectKey);

        if (clip == null)
        {
            Debug.LogWarning($"[SoundEffectManager] Could not resolve clip for looping sound effect key '{soundEffectKey}'. Note: File extension is expected to be .ogg");
            return null;
        }

        // Not destroyed on its own; StopLoopingSound stops and destroys it.
        GameObject source = new GameObject("Looping audio") { transform = { position = LISTENER_POSITION } };
        var audioSource = source.AddComponent<AudioSource>();
        audioSource.clip = clip;
        audioSource.volume = volume * GameSettings.SoundEffectsVolume;
        audioSource.pitch = pitch;
        audioSource.loop = true;
        // Keeps playing while AudioListener.pause is set.
        audioSource.ignoreListenerPause = true;
        audioSource.Play();

        return audioSource;
    }

    public void StopLoopingSound(AudioSource loopingSource)
    {
        if (loopingSource == null)
        {
            return;
        }

        loopingSource.Stop();
        loopingSource.gameObject.DestroySafely();
    }

    public AudioSource PlaySound(AudioClip clip, float volume = 1, float pitch = 1)
    {
        return clip == null
            ? null
            : PlayClipAtPointWithPitch(
                clip,
                LISTENER_POSITION,
                volume * GameSettings.SoundEffectsVolume,
                pitch
            );
    }

    public static AudioSource PlayClipAtPointWithPitch(AudioClip clip, Vector3 position,
        float volume = 1, float pitch = 1)
    {
        var source = new GameObject("One shot audio") { transform = { position = position } };
        var audioSource = source.AddComponent<AudioSource>();
        audioSource.clip = clip;
        audioSource.volume = volume;
        audioSource.pitch = pitch;
        audioSource.ignoreListenerPause = true;
        audioSource.Play();

        // The lifetime is divided by pitch because lower pitch plays longer: a 2 s clip at pitch
        // 0.8 lasts 2.5 s. Outside play mode the object is destroyed at once.
        if (Application.isPlaying)
            Object.Destroy(source, clip.length / pitch);
        else
            source.DestroySafely();

        return audioSource;
    }
}
