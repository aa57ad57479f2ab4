// Stand-in for the Unity engine: audio (AudioClip keeps its samples and length; AudioSource plays for the clip's length on the engine clock and outputs nothing; Microphone finds no device).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24
    }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] data;
        private PCMReaderCallback reader;
        private PCMSetPositionCallback setPosition;

        private AudioClip() { }

        internal override Object CloneForInstantiate()
        {
            return new AudioClip
            {
                samples = samples, channels = channels, frequency = frequency, IsStream = IsStream,
                reader = reader, setPosition = setPosition, data = (float[])data.Clone(),
                loadState = loadState, loadType = loadType
            };
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                IsStream = stream,
                reader = pcmreadercallback,
                setPosition = pcmsetpositioncallback,
                data = new float[(long)lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded
            };
            clip.loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
            // A clip that is not streamed is filled from the reader once, at creation.
            if (!stream && pcmreadercallback != null)
            {
                clip.setPosition?.Invoke(0);
                const int chunk = 4096;
                for (int offset = 0; offset < clip.data.Length; offset += chunk)
                {
                    var part = new float[Math.Min(chunk, clip.data.Length - offset)];
                    pcmreadercallback(part);
                    Array.Copy(part, 0, clip.data, offset, part.Length);
                }
            }
            return clip;
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public AudioClipLoadType loadType { get; private set; }
        /// <summary>
        /// Fixed values here; in Unity they come from the clip's import settings.
        /// </summary>
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;
        internal bool IsStream { get; private set; }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        /// <summary>Copies samples (interleaved) from offsetSamples on, wrapping round the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            long start = ((long)offsetSamples * channels) % this.data.Length;
            if (start < 0) start += this.data.Length;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        internal void StreamSeek(int position) => setPosition?.Invoke(position);

        internal void StreamRead(int frames)
        {
            if (reader == null || frames <= 0) return;
            const int chunkFrames = 4096;
            while (frames > 0)
            {
                int n = Math.Min(frames, chunkFrames);
                reader(new float[n * channels]);
                frames -= n;
            }
        }
    }

    public partial class AudioSource : Behaviour
    {
        // Playback runs on the engine's unscaled clock: the position is worked out from when the
        // source started (or was last re-based) each time it is read.
        private bool playing;
        private bool paused;
        private double basePosition;
        private float baseClock;
        private int streamedFrames;
        private AudioClip clipValue;
        private float pitchValue = 1f;
        private bool loopValue;
        private readonly List<(AudioClip clip, float ends)> oneShots = new List<(AudioClip, float)>();

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (clipValue == value) return;
                clipValue = value;
                playing = false;
                paused = false;
                basePosition = 0;
            }
        }

        public float volume { get; set; } = 1f;
        // A looping source that stops looping plays out the pass it is in.
        public bool loop { get => loopValue; set { Advance(); loopValue = value; } }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float reverbZoneMix { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool spatialize { get; set; }

        public float pitch
        {
            get => pitchValue;
            set
            {
                Advance();
                Rebase();
                pitchValue = value;
            }
        }

        private static float Clock => Time.unscaledTime;

        private void Rebase()
        {
            basePosition = CurrentPosition();
            baseClock = Clock;
        }

        private double CurrentPosition()
        {
            if (!playing || paused) return basePosition;
            // Taking the absolute value makes a negative pitch play forward here; in Unity a
            // negative pitch plays the clip backwards.
            return basePosition + (Clock - baseClock) * Math.Abs(pitchValue);
        }

        /// <summary>Brings the play state up to the engine clock: a non-looping clip stops at its end.</summary>
        private void Advance()
        {
            if (playing && !paused)
            {
                AudioClip c = clipValue;
                if (c == null || c.length <= 0f) { playing = false; basePosition = 0; }
                else
                {
                    double pos = CurrentPosition();
                    if (c.IsStream)
                    {
                        int target = (int)Math.Min(pos * c.frequency, loop ? int.MaxValue : c.samples);
                        c.StreamRead(target - streamedFrames);
                        streamedFrames = Math.Max(streamedFrames, target);
                    }
                    if (pos >= c.length)
                    {
                        if (loop)
                        {
                            basePosition = pos % c.length;
                            baseClock = Clock;
                        }
                        else
                        {
                            playing = false;
                            basePosition = 0;
                        }
                    }
                }
            }
            float now = Clock;
            oneShots.RemoveAll(s => s.ends <= now);
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return (playing && !paused) || oneShots.Count > 0;
            }
        }

        public float time
        {
            get
            {
                Advance();
                return (float)CurrentPosition();
            }
            set
            {
                Advance();
                AudioClip c = clipValue;
                basePosition = c == null ? 0 : Math.Max(0, Math.Min(value, c.length));
                baseClock = Clock;
                Seek();
            }
        }

        public int timeSamples
        {
            get => clipValue == null ? 0 : (int)(time * clipValue.frequency);
            set => time = clipValue == null ? 0f : (float)value / clipValue.frequency;
        }

        private void Seek()
        {
            if (clipValue == null) return;
            int frame = (int)(basePosition * clipValue.frequency);
            streamedFrames = frame;
            if (clipValue.IsStream) clipValue.StreamSeek(frame);
        }

        // As in the engine: a source with a clip starts when it is enabled if playOnAwake is set, and stops when disabled.
        private void OnEnable()
        {
            if (playOnAwake && clipValue != null) Play();
        }

        private void OnDisable() => Stop();

        public void Play()
        {
            if (clipValue == null) return;
            // Play starts again from the beginning unless the source is paused.
            if (!(playing && paused)) basePosition = 0;
            playing = true;
            paused = false;
            baseClock = Clock;
            Seek();
        }

        /// <summary>
        /// Each delayed or scheduled Play starts at once here, while Unity waits for the delay or
        /// the scheduled DSP time.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        /// <summary>
        /// Does nothing here; Unity stops the source at that DSP time.
        /// </summary>
        public void SetScheduledEndTime(double time) { }

        public void Stop()
        {
            playing = false;
            paused = false;
            basePosition = 0;
            oneShots.Clear();
        }

        public void Stop(bool stopOneShots)
        {
            playing = false;
            paused = false;
            basePosition = 0;
            if (stopOneShots) oneShots.Clear();
        }

        public void Pause()
        {
            Advance();
            if (!playing || paused) return;
            basePosition = CurrentPosition();
            paused = true;
        }

        public void UnPause()
        {
            if (!playing || !paused) return;
            paused = false;
            baseClock = Clock;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Advance();
            oneShots.Add((clip, Clock + clip.length / Math.Max(0.01f, Math.Abs(pitchValue))));
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip.length);
        }

        /// <summary>The output is silent.</summary>
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public partial class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public sealed partial class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>
        /// Fixed here, while Unity reports the output device's actual rate.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        /// <summary>
        /// Follows real time since startup here; Unity counts it from the samples the audio system
        /// has processed.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;

        /// <summary>Engine side: the output device changed (or was reset).</summary>
        internal static void RaiseConfigurationChanged(bool deviceWasChanged) => OnAudioConfigurationChanged?.Invoke(deviceWasChanged);
    }

    /// <summary>No capture device is attached here.</summary>
    public sealed partial class Microphone
    {
        private static readonly Dictionary<string, AudioClip> recording = new Dictionary<string, AudioClip>();

        public static string[] devices => new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (Array.IndexOf(devices, deviceName) < 0 && !(string.IsNullOrEmpty(deviceName) && devices.Length > 0))
            {
                Debug.LogError("Microphone.Start: no such recording device: " + deviceName);
                return null;
            }
            var clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            recording[deviceName ?? ""] = clip;
            return clip;
        }

        public static void End(string deviceName) => recording.Remove(deviceName ?? "");
        public static bool IsRecording(string deviceName) => recording.ContainsKey(deviceName ?? "");
        public static int GetPosition(string deviceName) => 0;

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }
    }

    /// <summary>Reads downloaded or loaded sound files into clips: WAV (PCM) samples; MP3 and others as silence of their length.</summary>
    internal static class AudioDecoding
    {
        public static AudioClip Decode(byte[] bytes, AudioType type, string name)
        {
            if (bytes == null || bytes.Length == 0) return null;
            if (type == AudioType.WAV || (bytes.Length > 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'))
                return DecodeWav(bytes, name);
            if (type == AudioType.MPEG) return SilentMp3(bytes, name);
            return null;
        }

        private static AudioClip DecodeWav(byte[] b, string name)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
            int pos = 12, channels = 0, rate = 0, bits = 0, format = 0;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data" && channels > 0 && rate > 0)
                {
                    size = Math.Min(size, b.Length - body);
                    int bytesPer = bits / 8;
                    if (bytesPer <= 0) return null;
                    int count = size / bytesPer;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * bytesPer;
                        if (format == 3 && bits == 32) samples[i] = BitConverter.ToSingle(b, o);
                        else if (bits == 16) samples[i] = BitConverter.ToInt16(b, o) / 32768f;
                        else if (bits == 8) samples[i] = (b[o] - 128) / 128f;
                        else if (bits == 24) samples[i] = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                        else if (bits == 32) samples[i] = BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    int frames = Math.Max(1, count / channels);
                    AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
                    if (samples.Length > 0) clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }

        private static readonly int[] Mpeg1L3Rates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        private static readonly int[] Mpeg2L3Rates = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };

        /// <summary>Counts the MPEG audio frames to find the sound's length; the samples stay silent.</summary>
        private static AudioClip SilentMp3(byte[] b, string name)
        {
            int pos = 0;
            if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
                pos = 10 + ((b[6] & 0x7f) << 21 | (b[7] & 0x7f) << 14 | (b[8] & 0x7f) << 7 | (b[9] & 0x7f));
            long frames = 0;
            int rate = 0, channels = 0;
            while (pos + 4 <= b.Length)
            {
                if (b[pos] != 0xFF || (b[pos + 1] & 0xE0) != 0xE0) { pos++; continue; }
                int version = (b[pos + 1] >> 3) & 3; // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5
                int layer = (b[pos + 1] >> 1) & 3;     // 1 = layer III
                int bitrateIndex = b[pos + 2] >> 4, rateIndex = (b[pos + 2] >> 2) & 3, padding = (b[pos + 2] >> 1) & 1;
                if (version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) { pos++; continue; }
                int[] baseRates = { 44100, 48000, 32000 };
                int sampleRate = version == 3 ? baseRates[rateIndex] : version == 2 ? baseRates[rateIndex] / 2 : baseRates[rateIndex] / 4;
                int bitrate = (version == 3 ? Mpeg1L3Rates : Mpeg2L3Rates)[bitrateIndex] * 1000;
                int samplesPerFrame = version == 3 ? 1152 : 576;
                int frameLength = samplesPerFrame / 8 * bitrate / sampleRate + padding;
                if (frameLength <= 4) { pos++; continue; }
                rate = sampleRate;
                channels = ((b[pos + 3] >> 6) & 3) == 3 ? 1 : 2;
                frames += samplesPerFrame;
                pos += frameLength;
            }
            if (frames == 0 || rate == 0) return null;
            return AudioClip.Create(name, (int)Math.Min(frames, int.MaxValue), channels, rate, false);
        }
    }
}
