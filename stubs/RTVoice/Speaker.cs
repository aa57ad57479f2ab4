// Stand-in for Crosstales RT-Voice (system text-to-speech plug-in): the Speaker. The system offers a few named
// voices (listed on the first frame after the speaker starts, then OnVoicesReady). Speaking writes silence: a
// request into an AudioSource gets a silent AudioClip whose length follows the text (about 14 characters a second
// at rate 1); native speech plays nothing but takes as long. Events come on engine frames, as the plug-in's do:
// the next frame raises OnSpeakAudioGenerationComplete (when rendering into a source) and OnSpeakStart, and the
// first frame after the speech's length has run (in unscaled time, not while paused) raises OnSpeakComplete.
using System;
using System.Collections.Generic;
using Crosstales.Common.Util;
using Crosstales.RTVoice.Model;
using UnityEngine;

namespace Crosstales.RTVoice
{
    public class Speaker : Singleton<Speaker>
    {
        /// <summary>Characters spoken per second at rate 1.</summary>
        private const float CharactersPerSecond = 14f;
        private const int SampleRate = 22050;

        private static readonly Voice[] SystemVoices =
        {
            new Voice("Standin Voice en-US", "en-US"),
            new Voice("Standin Voice en-GB", "en-GB"),
            new Voice("Standin Voice de-DE", "de-DE"),
        };

        private sealed class Job
        {
            public Wrapper Wrapper;
            public AudioClip Clip;
            public float Remaining;
            public bool Generated;
            public bool Started;
        }

        private readonly List<Job> jobs = new List<Job>();
        private readonly List<Voice> voices = new List<Voice>();
        private bool voicesListed;

        public event Action OnVoicesReady;
        public event Action<Wrapper> OnSpeakStart;
        public event Action<Wrapper> OnSpeakComplete;
        public event Action<Wrapper> OnSpeakAudioGenerationComplete;
        public event Action<Wrapper, string> OnErrorInfo;

        /// <summary>The system's voices; empty until the speaker has listed them.</summary>
        public List<Voice> Voices => voices;

        public bool Caching { get; set; } = true;

        /// <summary>Rendering speech into an AudioSource is supported.</summary>
        public bool isSpeakSupported => true;

        public bool isPaused { get; private set; }

        /// <summary>Speech requests not finished yet.</summary>
        public int BusyCount => jobs.Count;

        /// <summary>0: no limit.</summary>
        public int MaxSimultaneousSpeeches { get; set; }

        public Voice VoiceForName(string name, bool isExact = false)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Voice voice in voices)
            {
                if (string.Equals(voice.Name, name, StringComparison.OrdinalIgnoreCase)) return voice;
            }

            if (isExact) return null;
            foreach (Voice voice in voices)
            {
                if (voice.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return voice;
            }

            return null;
        }

        /// <summary>
        /// Speaks into the source (a silent clip of the text's length is put on it), or natively when there is none.
        /// With speakImmediately false the clip is only rendered: OnSpeakAudioGenerationComplete, no playing.
        /// Answers the request's uid, or "" when there is nothing to speak.
        /// </summary>
        public string Speak(string text, AudioSource source = null, Voice voice = null, bool speakImmediately = true,
            float rate = 1f, float pitch = 1f, float volume = 1f, string outputFile = "", bool forceSSML = true)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string uid = Guid.NewGuid().ToString();
            float length = SpeechLength(text, rate);
            AudioClip clip = null;
            if (source != null)
            {
                int samples = Math.Max(1, (int)Math.Ceiling(length * SampleRate));
                clip = AudioClip.Create("RTVoice " + uid, samples, 1, SampleRate, false);
            }

            jobs.Add(new Job
            {
                Wrapper = new Wrapper(uid, text, source, voice, rate, speakImmediately || source == null),
                Clip = clip,
                Remaining = length,
                Generated = source == null
            });
            return uid;
        }

        /// <summary>Speaks through the system directly: no clip, only the start and end of the speech.</summary>
        public string SpeakNative(string text, Voice voice = null, float rate = 1f, float pitch = 1f, float volume = 1f, bool forceSSML = true)
        {
            return Speak(text, null, voice, true, rate, pitch, volume, "", forceSSML);
        }

        /// <summary>How long the text takes to say at this rate.</summary>
        public float ApproximateSpeechLength(string text, float rate = 1f, float wordsPerMinute = 175f, float timeFactor = 0.9f)
        {
            return string.IsNullOrEmpty(text) ? 0f : SpeechLength(text, rate);
        }

        public void Silence()
        {
            foreach (Job job in jobs.ToArray()) Stop(job);
            isPaused = false;
        }

        public void Silence(string uid)
        {
            foreach (Job job in jobs.ToArray())
            {
                if (job.Wrapper.Uid == uid) Stop(job);
            }
        }

        public void Pause()
        {
            if (isPaused) return;
            isPaused = true;
            foreach (Job job in jobs)
            {
                if (job.Started && job.Wrapper.Source != null) job.Wrapper.Source.Pause();
            }
        }

        public void UnPause()
        {
            if (!isPaused) return;
            isPaused = false;
            foreach (Job job in jobs)
            {
                if (job.Started && job.Wrapper.Source != null) job.Wrapper.Source.UnPause();
            }
        }

        private void Update()
        {
            if (!voicesListed)
            {
                voicesListed = true;
                voices.AddRange(SystemVoices);
                OnVoicesReady?.Invoke();
            }

            foreach (Job job in jobs.ToArray())
            {
                if (!jobs.Contains(job)) continue;
                Wrapper wrapper = job.Wrapper;
                if (!job.Generated)
                {
                    job.Generated = true;
                    // The clip lands on the source when its generation ends, one request after the other.
                    if (wrapper.Source != null) wrapper.Source.clip = job.Clip;
                    if (!wrapper.SpeakImmediately) jobs.Remove(job);
                    Raise(OnSpeakAudioGenerationComplete, wrapper);
                    continue;
                }

                if (!job.Started)
                {
                    if (isPaused) continue;
                    job.Started = true;
                    if (wrapper.Source != null) wrapper.Source.Play();
                    Raise(OnSpeakStart, wrapper);
                    continue;
                }

                if (isPaused) continue;
                job.Remaining -= Time.unscaledDeltaTime;
                if (job.Remaining > 0f) continue;
                jobs.Remove(job);
                Raise(OnSpeakComplete, wrapper);
            }
        }

        private void Stop(Job job)
        {
            jobs.Remove(job);
            if (job.Started && job.Wrapper.Source != null) job.Wrapper.Source.Stop();
        }

        private static float SpeechLength(string text, float rate)
        {
            float speed = rate > 0.01f ? rate : 0.01f;
            return text.Length / (CharactersPerSecond * speed);
        }

        private static void Raise(Action<Wrapper> handlers, Wrapper wrapper)
        {
            if (handlers == null) return;
            foreach (Action<Wrapper> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(wrapper);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
