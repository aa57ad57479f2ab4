using System.Collections;
using System.Collections.Generic;
using Crosstales.RTVoice;
using Crosstales.RTVoice.Model;
using ReadSpeaker;
using UnityEngine;

namespace Syretec.Tts
{
    /// <summary>
    /// Speaks the trial-listen sample from an AudioSource without reading, paging, or saving anything.
    /// Supertonic routes through SupertonicSpeakerService, ReadSpeaker through ReadSpeakerService, and
    /// system voices through RTVoice itself.
    ///
    /// Supertonic engines are cached per model, and the ReadSpeaker session is kept once it has been
    /// created, until ReleaseEngines frees them.
    /// </summary>
    public sealed class NarratorVoicePreview : MonoBehaviour
    {
        readonly Dictionary<SupertonicModel, SupertonicSpeakerService> engines = new Dictionary<SupertonicModel, SupertonicSpeakerService>();
        TTSSpeaker readSpeakerComponent;
        ReadSpeakerService readSpeaker;
        bool readSpeakerFailed;
        AudioSource source;
        Coroutine running;
        string rtVoiceUid;
        System.Action onFinished;

        /// <summary>A sample is in progress: its coroutine is running or a system-voice request is live.</summary>
        public bool IsPlaying => running != null || rtVoiceUid != null;

        /// <summary>The AudioSource is playing, or a system-voice request is still live.</summary>
        public bool IsSounding => (source != null && source.isPlaying) || rtVoiceUid != null;

        void Awake()
        {
            // The preview owns its own AudioSource so stopping or replacing a sample never touches
            // another component's audio.
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // Keeps samples audible while the game is paused, since previews are usually started
            // from a menu.
            source.ignoreListenerPause = true;
        }

        void OnEnable()
        {
            // Subscribed only while enabled; if Speaker.Instance is missing here, a system-voice
            // sample started later never gets its completion event and ends only through Stop.
            if (Speaker.Instance != null) Speaker.Instance.OnSpeakComplete += OnRtVoiceComplete;
        }

        void OnDisable()
        {
            if (Speaker.Instance != null) Speaker.Instance.OnSpeakComplete -= OnRtVoiceComplete;
            // Stop also fires the pending onFinished, so a row waiting on this preview is told it
            // ended when the object is disabled.
            Stop();
        }

        void OnDestroy()
        {
            // Engines and the ReadSpeaker session live as long as this component, so they are
            // freed here and not in OnDisable.
            ReleaseEngines();
        }

        /// <summary>Stops any sample and frees the cached engines and the ReadSpeaker session.</summary>
        public void ReleaseEngines()
        {
            Stop();
            foreach (var engine in engines.Values) engine.Cleanup();
            engines.Clear();
            readSpeaker?.Cleanup();
            readSpeaker = null;
            // Clearing the failure flag lets the next ReadSpeaker preview try to create a session
            // again.
            readSpeakerFailed = false;
        }

        /// <summary>Speaks the row's own sample. Calls onFinished exactly once, when a clip ends, the row
        /// is stopped, or the option cannot start.</summary>
        public void Play(NarratorVoiceOption option, System.Action onFinished)
        {
            // Stopping first ends the previous row's sample and calls its own onFinished before
            // the new callback is stored.
            Stop();
            // A null option returns without storing or calling onFinished.
            if (option == null) return;
            this.onFinished = onFinished;
            // The same localized sample text is used for every engine.
            string sample = Localization.T("voice.sample");
            if (option.Engine == NarratorEngine.SystemVoice)
            {
                var speaker = Speaker.Instance;
                // Without an RTVoice speaker the option cannot start, so the callback fires at
                // once.
                if (speaker == null) { Finish(); return; }
                var voice = speaker.VoiceForName(option.VoiceId);
                // Spoken at once rather than queued behind a request that is still in progress.
                rtVoiceUid = speaker.Speak(sample, source, voice, speakImmediately: true,
                    rate: NarratorTuning.SystemVoiceRate, pitch: 1f, volume: 1f);
                // An empty uid means RTVoice did not accept the request; completion will never
                // arrive, so the row is finished now.
                if (string.IsNullOrEmpty(rtVoiceUid)) Finish();
                return;
            }
            ITextSpeakerService engine = option.IsSupertonic ? (ITextSpeakerService)SupertonicFor(option)
                : ReadSpeakerFor(option);
            if (engine == null)
            {
                // Covers both a Supertonic model that failed to initialize and a ReadSpeaker
                // preset that could not be applied.
                Debug.LogWarning($"[Narrator] preview: {option.Kind} '{option.VoiceId}' did not start.");
                Finish();
                return;
            }
            // Stored so Stop can end the coroutine; Speak clears it itself on normal completion.
            running = StartCoroutine(Speak(engine, sample));
        }

        public void Stop()
        {
            if (running != null)
            {
                // The coroutine is stopped before the engines are interrupted so it cannot resume
                // and call Finish a second time.
                StopCoroutine(running);
                running = null;
                // Only the preview's own engines are interrupted.
                foreach (var engine in engines.Values) engine.InterruptCurrentSpeech();
                readSpeaker?.InterruptCurrentSpeech();
                // Drops audio already prepared so the next preview does not start with the old
                // sample.
                readSpeaker?.FlushPreparedAudio();
            }
            if (rtVoiceUid != null)
            {
                // Silences only this preview's request by uid, leaving other RTVoice speech alone.
                Speaker.Instance?.Silence(rtVoiceUid);
                rtVoiceUid = null;
            }
            if (source != null && source.isPlaying) source.Stop();
            var done = onFinished;
            onFinished = null;
            // The callback is cleared before it runs, so calling Stop again from inside it does
            // not call it twice.
            done?.Invoke();
        }

        SupertonicSpeakerService SupertonicFor(NarratorVoiceOption option)
        {
            var model = option.Model;
            if (!engines.TryGetValue(model, out var engine))
            {
                // The engine language is fixed when the model's engine is first created; a later
                // language change reuses the cached engine until ReleaseEngines.
                string code = SupertonicLanguages.CodeFor(model, GameSettings.Language) ?? "en";
                engine = new SupertonicSpeakerService(this, source, model, code, 5f, 1.5f, 5f,
                    NarratorTuning.Steps, NarratorTuning.Speed, NarratorTuning.StyleFor(option), 1);
                // A failed engine is not cached, so the next preview of this model tries to
                // initialize it again.
                if (!engine.Initialize()) return null;
                engines[model] = engine;
            }
            // Style and speed are set on every call because one cached engine per model serves all
            // of that model's style rows.
            engine.SetVoice(NarratorTuning.StyleFor(option));
            engine.SetSpeed(NarratorTuning.Speed);
            return engine;
        }

        ReadSpeakerService ReadSpeakerFor(NarratorVoiceOption option)
        {
            // Once a session has failed, no retry happens until ReleaseEngines resets the flag.
            if (readSpeaker == null && !readSpeakerFailed)
            {
                if (readSpeakerComponent == null)
                {
                    // Added once and reused; it plays through the preview's own AudioSource.
                    readSpeakerComponent = gameObject.AddComponent<TTSSpeaker>();
                    readSpeakerComponent.audioSource = source;
                    readSpeakerComponent.usePreset = true;
                }
                var session = new ReadSpeakerService(this, readSpeakerComponent, source, 5f, 1.5f, 5f, null, false);
                if (session.Initialize()) readSpeaker = session; else readSpeakerFailed = true;
            }
            // A preset name that cannot be applied yields null, so Play reports the option as not
            // started.
            return readSpeaker != null && readSpeaker.ApplyVoicePresetByName(option.VoiceId)
                ? readSpeaker : null;
        }

        IEnumerator Speak(ITextSpeakerService engine, string sample)
        {
            yield return engine.SpeakRoutine(sample, true, null, false);
            // Cleared before Finish so IsPlaying already reads false inside the callback.
            running = null;
            Finish();
        }

        void OnRtVoiceComplete(Wrapper wrapper)
        {
            // Completion events arrive for all RTVoice speech; only the request this preview
            // started ends the sample.
            if (rtVoiceUid != null && wrapper != null && wrapper.Uid == rtVoiceUid)
            {
                rtVoiceUid = null;
                Finish();
            }
        }

        void Finish()
        {
            var done = onFinished;
            onFinished = null;
            done?.Invoke();
        }
    }
}
