using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Syretec
{
    /// <summary>
    /// Provides background soundtrack management with crossfade support and Addressables preloading.
    /// Accessible from anywhere via SoundtrackManager.Instance (standard Unity singleton).
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [AddComponentMenu("Syretec/Audio/SoundtrackManager")]
    public class SoundtrackManager : MonoBehaviour, ISoundtrackPlayer
    {
        /// <summary>
        /// Set in Awake by the first instance; a later duplicate destroys its own GameObject and
        /// leaves this pointing at the original.
        /// </summary>
        public static SoundtrackManager Instance { get; private set; }

        /// <summary>Master mix level for background music, applied on top of the Music Volume setting. Lower values sit background music quieter relative to SFX.</summary>
        public const float MixLevel = 0.5f;

        [Header("Config")]
        [SerializeField] private bool persistAcrossScenes = true;
        [SerializeField] private bool playOnStart = false;
        [SerializeField] private TrackMapping.TrackId startTrack = TrackMapping.TrackId.MainTheme;
        /// <summary>
        /// A negative duration passed to Play or Stop selects this value; any other value is
        /// clamped to zero or more, and zero means a hard switch.
        /// </summary>
        [SerializeField, Min(0f)] private float defaultCrossfadeDuration = 1.0f;

        // Cache of loaded AudioClip per track
        private readonly Dictionary<TrackMapping.TrackId, AudioClip> trackCache = new();

        // Two sources for A/B crossfade (we ping‑pong)
        private AudioSource[] audioSources = new AudioSource[2];
        /// <summary>
        /// Index 0 or 1 into audioSources; the other slot is always 1 - activeSourceIndex, so the
        /// pair alternates on every completed Play.
        /// </summary>
        private int activeSourceIndex = 0;

        // Crossfade state
        private float currentTrackVolume = 1f;
        /// <summary>
        /// -1 can never equal a real volume, so setting it forces the next LateUpdate to reapply
        /// the volume.
        /// </summary>
        private float lastAppliedVolume = -1f;
        /// <summary>
        /// Non-null while a PlayRoutine or StopRoutine runs; LateUpdate skips volume sync and
        /// finish detection until it clears.
        /// </summary>
        private Coroutine crossfadeRoutine;
        private TrackMapping.TrackId? currentTrackId = null;

        // Ambient override state. When set, PlayAmbient plays this track instead of the default.
        private TrackMapping.TrackId? ambientOverride = null;
        /// <summary>
        /// Only read by PlayAmbient when ambientOverride has a value; the MainTheme fallback always
        /// loops.
        /// </summary>
        private bool ambientLoop = true;

        public TrackMapping.TrackId? AmbientOverride => ambientOverride;

        // ISoundtrackPlayer explicit surface — external systems talk to the soundtrack mixer
        // through this interface rather than poking private fields.
        TrackMapping.TrackId? ISoundtrackPlayer.CurrentTrack => currentTrackId;
        public bool AmbientSuspended => ambientSuspended;
        /// <summary>
        /// -1 selects the default crossfade and 1 is full per-track volume.
        /// </summary>
        void ISoundtrackPlayer.Play(TrackMapping.TrackId track, bool loop) => Play(track, -1f, loop, 1f);

        // True while an exclusive track is playing. Suppresses TrackStarted notifications
        // until PlayAmbient() is called.
        private bool ambientSuspended = false;
        /// <summary>Plays a track exclusively, suppressing TrackStarted notifications until PlayAmbient() is called.</summary>
        public void PlayExclusive(TrackMapping.TrackId id, float crossfadeDuration = -1f, float trackVolume = 1f)
        {
            // Set before Play so the TrackStarted that Play raises for this exclusive track is
            // also suppressed.
            ambientSuspended = true;
            Play(id, crossfadeDuration, loop: true, trackVolume: trackVolume);
        }

        /// <summary>Configures the ambient track the manager falls back to when gameplay resumes. Pass null to clear.</summary>
        public void SetAmbient(TrackMapping.TrackId? track, bool loop)
        {
            ambientOverride = track;
            ambientLoop = loop;
        }

        /// <summary>
        /// Plays the ambient soundtrack. If an override is set, that track wins; otherwise plays MainTheme.
        /// </summary>
        public void PlayAmbient(float crossfadeDuration = -1f)
        {
            // Cleared before Play so the ambient track's own TrackStarted is raised.
            ambientSuspended = false;
            if (ambientOverride.HasValue)
                Play(ambientOverride.Value, crossfadeDuration, loop: ambientLoop);
            else
                Play(TrackMapping.TrackId.MainTheme, crossfadeDuration);
        }

        /// <summary>Sets loop on the currently playing source. No-op if nothing is playing.</summary>
        public void SetLoop(bool loop)
        {
            // Creates the sources if they are missing, so SetLoop may run before Awake has built
            // them.
            EnsureAudioSources();
            var src = audioSources[activeSourceIndex];
            if (src != null) src.loop = loop;
        }

        // Finish-detection: set once the clip begins playing, cleared when isPlaying drops so a natural
        // end fires TrackFinished exactly once.
        private bool finishArmed = false;

        public event Action<TrackMapping.TrackId> TrackStarted;
        public event Action<TrackMapping.TrackId> TrackFinished;

        private void Awake()
        {
            // A second manager, for example one in a newly loaded scene, removes itself so only
            // one pair of sources ever plays music.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            if (persistAcrossScenes) DontDestroyOnLoad(gameObject);

            // Sources are created here, before Start, so Play from Start or from other scripts
            // finds them.
            EnsureAudioSources();
            ApplyVolumeFromSettings();

            // Preload common tracks
            PreloadPack(TrackMapping.PackId.Common);
        }

        private void Start()
        {
            // Runs in Start, after every Awake, so the singleton and the Common pack preload have
            // been kicked off.
            if (playOnStart) Play(startTrack);
        }

        private void EnsureAudioSources()
        {
            // Create the two playback sources
            for (int i = 0; i < audioSources.Length; i++)
            {
                // Only fills empty slots, so repeated calls never add extra AudioSource
                // components.
                if (audioSources[i] == null)
                {
                    var src = gameObject.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    // Looping is the default; Play overrides it per track, and a non-looping
                    // source is what lets DetectNaturalFinish fire.
                    src.loop = true; // We crossfade ourselves, so keep looping default
                    src.spatialBlend = 0f; // 2D
                    src.volume = 0f;
                    audioSources[i] = src;
                }
            }
        }

        /// <summary>
        /// Applies the current music volume from settings to active audio sources.
        /// </summary>
        private void ApplyVolumeFromSettings()
        {
            for (int i = 0; i < audioSources.Length; i++)
            {
                var src = audioSources[i];
                if (src == null) continue;

                // Only a playing active source is changed; a stopped one stays silent until Play
                // ramps it up.
                if (i == activeSourceIndex)
                {
                    // Scale by the current track's per-track multiplier too, so a frame
                    // of changed settings volume doesn't temporarily snap to full unity volume.
                    if (src.isPlaying) src.volume = VolumeFor(currentTrackVolume);
                }
                else if (!src.isPlaying)
                {
                    // Ensure non-active sources are muted
                    src.volume = 0f;
                }
            }
            // Records the target so LateUpdate does not rewrite the same value next frame.
            lastAppliedVolume = VolumeFor(currentTrackVolume);
        }

        /// <summary>Master volume for the currently-active track: settings × MixLevel × per-track volume.</summary>
        private static float VolumeFor(float trackVolume) => MixLevel * GameSettings.MusicVolume * trackVolume;

        /// <summary>
        /// Preloads soundtrack tracks from a pack.
        /// </summary>
        public void PreloadPack(TrackMapping.PackId packId)
        {
            StartCoroutine(PreloadPackRoutine(packId));
        }

        private System.Collections.IEnumerator PreloadPackRoutine(TrackMapping.PackId packId)
        {
            var preloadTask = SoundtrackAddressableService.Instance.PreloadTracksInPackAsync(packId);
            // Polls the task each frame so the wait stays on the main thread, where Unity APIs are
            // used.
            yield return new WaitUntil(() => preloadTask.IsCompleted);
            if (preloadTask.IsFaulted)
            {
                Debug.LogError($"[{nameof(SoundtrackManager)}] Failed to preload soundtrack pack '{packId}'.");
            }
        }

        /// <summary>
        /// Plays the given track, optionally crossfading from the current one.
        /// `trackVolume` is a per-track multiplier (0–1) stacked with MixLevel and MusicVolume.
        /// </summary>
        public void Play(TrackMapping.TrackId id, float crossfadeDuration = -1f, bool loop = true, float trackVolume = 1f)
        {
            // If already on this track, just reapply its loop setting and the caller's per-track volume.
            if (IsPlaying(id))
            {
                // While a crossfade runs, the call falls through and starts a new fade to this
                // track; outside one, TrackStarted is raised again for the same track.
                if (crossfadeRoutine == null)
                {
                    var current = audioSources[activeSourceIndex];
                    if (current != null) current.loop = loop;
                    currentTrackVolume = trackVolume;
                    // Forces LateUpdate to apply the new per-track volume on the next frame.
                    lastAppliedVolume = -1f;
                    RaiseTrackStarted(id);
                    return;
                }
            }

            EnsureAudioSources();
            float duration = crossfadeDuration < 0f ? defaultCrossfadeDuration : Mathf.Max(0f, crossfadeDuration);

            // Stop any in-flight crossfade to avoid overlapping coroutines
            if (crossfadeRoutine != null)
            {
                StopCoroutine(crossfadeRoutine);
                crossfadeRoutine = null;
            }

            // A call that arrives while a crossfade is in flight stops it, so the new routine
            // starts from whatever volumes the old one left.
            crossfadeRoutine = StartCoroutine(PlayRoutine(id, duration, loop, trackVolume));
        }

        /// <summary>
        /// Stops playback, optionally fading out.
        /// </summary>
        public void Stop(float fadeOutDuration = -1f)
        {
            EnsureAudioSources();
            float duration = fadeOutDuration < 0f ? defaultCrossfadeDuration : Mathf.Max(0f, fadeOutDuration);

            if (crossfadeRoutine != null)
            {
                StopCoroutine(crossfadeRoutine);
                crossfadeRoutine = null;
                var incoming = audioSources[1 - activeSourceIndex];
                if (incoming != null)
                {
                    incoming.Stop();
                    incoming.volume = 0f;
                    incoming.clip = null;
                }
            }

            crossfadeRoutine = StartCoroutine(StopRoutine(duration));
        }

        public bool IsPlaying(TrackMapping.TrackId id) => currentTrackId != null && currentTrackId.Value.Equals(id);

        public TrackMapping.TrackId? GetCurrentTrack() => currentTrackId;

        private System.Collections.IEnumerator PlayRoutine(TrackMapping.TrackId id, float crossfadeDuration, bool loop, float trackVolume = 1f)
        {
            // Ensure clip is loaded (async via Addressables)
            yield return LoadClipIfNeeded(id);

            // A load failure keeps the current track playing and currentTrackId unchanged.
            if (!trackCache.TryGetValue(id, out AudioClip nextClip) || nextClip == null)
            {
                crossfadeRoutine = null;
                yield break;
            }

            int nextIndex = 1 - activeSourceIndex;
            var current = audioSources[activeSourceIndex];
            var next = audioSources[nextIndex];

            // Prepare next source
            next.clip = nextClip;
            next.loop = loop; // Background tracks usually loop
            next.volume = 0f;
            // Started at volume 0 so it can be heard only as the fade raises it.
            next.Play();

            float settingsVol = VolumeFor(trackVolume);

            if (crossfadeDuration <= 0f)
            {
                // Hard switch
                current.Stop();
                // This hard switch does not unload the old clip's audio data, unlike the faded
                // path.
                current.clip = null;
                next.volume = settingsVol;
            }
            else
            {
                // Linear crossfade
                float elapsed = 0f;
                while (elapsed < crossfadeDuration)
                {
                    // Unscaled time keeps the fade running while Time.timeScale is 0, such as in a
                    // pause. Example: a 1 s fade at 60 fps takes about 60 frames.
                    elapsed += Time.unscaledDeltaTime;
                    float t = Mathf.Clamp01(elapsed / crossfadeDuration);
                    next.volume = VolumeFor(trackVolume) * t;
                    // Uses the outgoing track's multiplier, since currentTrackVolume is only
                    // replaced after the fade.
                    current.volume = VolumeFor(currentTrackVolume) * (1f - t);
                    yield return null;
                }
                next.volume = settingsVol;
                current.volume = 0f;
                current.Stop();
                // Unloads before the clip is cleared, because TryUnload reads the clip from the
                // source.
                TryUnload(current);
                current.clip = null;
            }

            // Swap active
            activeSourceIndex = nextIndex;
            currentTrackId = id;
            currentTrackVolume = trackVolume;
            crossfadeRoutine = null;
            // Disarmed so the new clip must be seen playing in LateUpdate before a finish can be
            // reported.
            finishArmed = false;
            RaiseTrackStarted(id);
        }

        // Notifies subscribers that a track started, unless an exclusive track has suspended notifications.
        private void RaiseTrackStarted(TrackMapping.TrackId id)
        {
            if (ambientSuspended) return;
            TrackStarted?.Invoke(id);
        }

        private System.Collections.IEnumerator StopRoutine(float fadeOutDuration)
        {
            var current = audioSources[activeSourceIndex];
            // Nothing is playing, so currentTrackId is left as it is.
            if (current == null || !current.isPlaying) yield break;

            if (fadeOutDuration <= 0f)
            {
                current.volume = 0f;
                current.Stop();
                TryUnload(current);
                current.clip = null;
            }
            else
            {
                // Fades from the actual current level, which may be partway through an interrupted
                // crossfade.
                float startVol = current.volume;
                float elapsed = 0f;
                while (elapsed < fadeOutDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    float t = Mathf.Clamp01(elapsed / fadeOutDuration);
                    current.volume = Mathf.Lerp(startVol, 0f, t);
                    yield return null;
                }
                current.volume = 0f;
                current.Stop();
                TryUnload(current);
                current.clip = null;
            }

            currentTrackId = null;
            crossfadeRoutine = null;
        }

        private System.Collections.IEnumerator LoadClipIfNeeded(TrackMapping.TrackId id)
        {
            // A cached clip is reused even if its audio data was unloaded by TryUnload; Unity then
            // reloads it on Play.
            if (trackCache.TryGetValue(id, out var existing) && existing != null) yield break;

            var preloadTask = SoundtrackAddressableService.Instance.PreloadAsync(id);
            yield return new WaitUntil(() => preloadTask.IsCompleted);

            if (preloadTask.IsFaulted)
            {
                Debug.LogWarning($"{nameof(SoundtrackManager)}: Failed to preload soundtrack track '{id}'.");
                yield break;
            }

            AudioClip loadedClip = SoundtrackAddressableService.Instance.GetClip(id);
            if (loadedClip == null)
            {
                string address = SoundtrackAddressableService.BuildAddress(id);
                Debug.LogWarning($"{nameof(SoundtrackManager)}: Failed to resolve AudioClip at address '{address}' for track '{id}'.");
                yield break;
            }

            trackCache[id] = loadedClip;
            // Starts loading audio data in advance so the later Play has less to load.
            if (loadedClip.loadState == AudioDataLoadState.Unloaded) loadedClip.LoadAudioData();
        }

        private void LateUpdate()
        {
            if (crossfadeRoutine != null) return; // Crossfade handles its own ramps
            DetectNaturalFinish();
            float desired = VolumeFor(currentTrackVolume);
            // Only a changed setting or a reset lastAppliedVolume reaches the source, so volume is
            // not written every frame.
            if (Mathf.Approximately(lastAppliedVolume, desired)) return;
            var src = audioSources[activeSourceIndex];
            if (src != null && src.isPlaying) src.volume = desired;
            lastAppliedVolume = desired;
        }

        private void DetectNaturalFinish()
        {
            if (currentTrackId == null) return;
            var src = audioSources[activeSourceIndex];
            // Looping tracks never finish; they need an explicit Stop or Play.
            if (src == null || src.clip == null || src.loop) return;
            if (src.isPlaying)
            {
                finishArmed = true;
                return;
            }
            // Requires the source to have been seen playing first, so a clip that has not started
            // yet is not reported as finished.
            if (!finishArmed) return;
            finishArmed = false;
            var finished = currentTrackId.Value;
            // Cleared before the event, so a handler that calls Play for the same track starts it
            // again instead of hitting the same-track branch.
            currentTrackId = null;
            src.clip = null;
            TrackFinished?.Invoke(finished);
        }

        private static void TryUnload(AudioSource src)
        {
            if (src == null) return;
            var clip = src.clip;
            if (clip == null) return;
            if (clip.loadState == AudioDataLoadState.Loaded) clip.UnloadAudioData();
        }
    }

    public static class TrackMapping
    {
        // Tracks grouped by pack
        public static readonly Dictionary<PackId, TrackId[]> PackToTracks = new()
        {
            { PackId.Common, new[] { TrackId.MainTheme } },
            { PackId.MainGame, new[] { TrackId.BattleTheme, TrackId.CalmTheme } },
            { PackId.LionsLabyrinth, new TrackId[] { } },
        };

        // Names used to compose Addressables keys at runtime
        public static readonly Dictionary<PackId, string> PackNames = new()
        {
            { PackId.Common , "Common" },
            { PackId.MainGame, "MainGame"},
            { PackId.LionsLabyrinth, "LionsLabyrinth"}
        };

        public static readonly Dictionary<TrackId, string> TrackNames = new()
        {
            { TrackId.MainTheme,   "MainTheme" },
            { TrackId.BattleTheme, "BattleTheme" },
            { TrackId.CalmTheme,   "CalmTheme" },
        };

        public enum TrackId
        {
            MainTheme,
            BattleTheme,
            CalmTheme
        }

        // Packs as simple IDs; names are joined automatically in SoundtrackAddressableService
        public enum PackId
        {
            Common,
            MainGame,
            LionsLabyrinth,
        }

        // Reverse lookup: which pack a track is catalogued under. Linear over the pack table;
        // falls back to Common when the track is not listed.
        public static bool TryGetPackForTrack(TrackId trackId, out PackId packId)
        {
            // Returns the first pack listing the track, in dictionary enumeration order.
            foreach (var kvp in PackToTracks)
            {
                var tracks = kvp.Value;
                if (tracks == null) continue;
                for (int i = 0; i < tracks.Length; i++)
                {
                    if (tracks[i] != trackId) continue;
                    packId = kvp.Key;
                    return true;
                }
            }
            // Common is only a placeholder here; callers must check the false return.
            packId = PackId.Common;
            return false;
        }
    }
}
