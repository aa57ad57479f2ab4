// Stand-in for the Unity engine: UnityEngine.Video (VideoClip, VideoPlayer). A player prepares from its clip or from an MP4 file's header (length, size), runs its clock on the engine frame tick and fires its events; no frame is decoded or drawn.
using System;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }

    public sealed partial class VideoClip : Object
    {
        public VideoClip() { }

        internal override Object CloneForInstantiate() => new VideoClip(name, length, width, height, frameRate, originalPath);

        internal VideoClip(string name, double length, uint width, uint height, double frameRate, string path)
        {
            this.name = name;
            this.length = length;
            this.width = width;
            this.height = height;
            this.frameRate = frameRate;
            originalPath = path;
        }

        public double length { get; internal set; }
        public uint width { get; internal set; }
        public uint height { get; internal set; }
        public double frameRate { get; internal set; } = 30;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        public string originalPath { get; internal set; }
        /// <summary>
        /// Always one track in this stub, while Unity reports the clip's real audio track count.
        /// </summary>
        public ushort audioTrackCount => 1;

        /// <summary>Reads length and picture size from an MP4/MOV file's header (mvhd/tkhd boxes); null if it is not one.</summary>
        internal static VideoClip FromFile(string path)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception) { return null; }
            double length = -1;
            uint w = 0, h = 0;
            Scan(bytes, 0, bytes.Length, ref length, ref w, ref h);
            if (length < 0) return null;
            // The frame rate is fixed at 30 whatever the file holds, unlike Unity, which reads it
            // from the file.
            return new VideoClip(Path.GetFileNameWithoutExtension(path), length, w, h, 30, path);
        }

        private static uint U32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        private static void Scan(byte[] b, int start, int end, ref double length, ref uint w, ref uint h)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = U32(b, pos);
                string type = System.Text.Encoding.ASCII.GetString(b, pos + 4, 4);
                int header = 8;
                if (size == 1 && pos + 16 <= end) { size = (long)((ulong)U32(b, pos + 8) << 32 | U32(b, pos + 12)); header = 16; }
                else if (size == 0) size = end - pos;
                if (size < header || pos + size > end) return;
                int body = pos + header;
                if (type == "moov" || type == "trak") Scan(b, body, (int)(pos + size), ref length, ref w, ref h);
                else if (type == "mvhd" && body + 32 <= end)
                {
                    int version = b[body];
                    uint scale = version == 1 ? U32(b, body + 20) : U32(b, body + 12);
                    double duration = version == 1 ? ((ulong)U32(b, body + 24) << 32 | U32(b, body + 28)) : U32(b, body + 16);
                    if (scale > 0) length = duration / scale;
                }
                else if (type == "tkhd" && body + 84 <= end)
                {
                    int version = b[body];
                    int o = body + (version == 1 ? 88 : 76);
                    if (o + 8 <= end)
                    {
                        uint tw = U32(b, o) >> 16, th = U32(b, o + 4) >> 16;
                        if (tw > 0 && th > 0 && w == 0) { w = tw; h = th; }
                    }
                }
                pos += (int)size;
            }
        }
    }

    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void TimeEventHandler(VideoPlayer source, double seconds);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;
        public event EventHandler seekCompleted;

        private VideoClip prepared;
        private bool preparing;
        private bool playing;
        private bool paused;
        private double position;
        private double lastClock;
        private bool ticking;
        /// <summary>
        /// Only track 0 is kept. Other indexes are ignored on set and give null or false on get,
        /// whereas Unity keeps one entry per controlled track.
        /// </summary>
        private readonly AudioSource[] targets = new AudioSource[1];
        private readonly bool[] enabledTracks = { true };

        public VideoSource source { get; set; }
        public VideoClip clip { get => clipValue; set { clipValue = value; Unprepare(); } }
        private VideoClip clipValue;
        public string url { get => urlValue; set { urlValue = value; Unprepare(); } }
        private string urlValue;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.AudioSource;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;
        public ushort controlledAudioTrackCount { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;

        public bool isPrepared => prepared != null;
        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public bool canSetTime => true;
        public double length => prepared != null ? prepared.length : 0;
        public uint width => prepared != null ? prepared.width : 0;
        public uint height => prepared != null ? prepared.height : 0;
        public double frameRate => prepared != null ? prepared.frameRate : 0;
        public ulong frameCount => prepared != null ? prepared.frameCount : 0;
        public Texture texture => prepared != null ? targetTexture : null;

        public double time
        {
            get => position;
            set
            {
                position = Math.Max(0, Math.Min(value, length));
                // seekCompleted fires at once inside the setter here, whereas in Unity it follows
                // once the seek has finished.
                seekCompleted?.Invoke(this);
            }
        }

        public long frame
        {
            get => prepared != null && (playing || position > 0) ? (long)(position * prepared.frameRate) : -1;
            set => time = prepared != null && prepared.frameRate > 0 ? value / prepared.frameRate : 0;
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
            if (trackIndex < enabledTracks.Length) enabledTracks[trackIndex] = enabled;
        }

        public bool IsAudioTrackEnabled(ushort trackIndex) => trackIndex < enabledTracks.Length && enabledTracks[trackIndex];

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex < targets.Length) targets[trackIndex] = source;
        }

        public AudioSource GetTargetAudioSource(ushort trackIndex) => trackIndex < targets.Length ? targets[trackIndex] : null;

        private void Unprepare()
        {
            prepared = null;
            playing = false;
            paused = false;
            position = 0;
        }

        /// <summary>
        /// DSPTime runs on unscaled game time in this stub, whereas Unity follows the audio DSP
        /// clock.
        /// </summary>
        private double Clock => timeUpdateMode == VideoTimeUpdateMode.GameTime ? Time.timeAsDouble : Time.unscaledTimeAsDouble;

        /// <summary>Opens the clip or file on the next frame; prepareCompleted (or errorReceived) follows.</summary>
        public void Prepare()
        {
            if (prepared != null || preparing) return;
            preparing = true;
            EngineLoop.Post(FinishPrepare);
        }

        private void FinishPrepare()
        {
            preparing = false;
            if (!this) return;
            VideoClip opened = null;
            string error = null;
            if (source == VideoSource.VideoClip)
            {
                if (clipValue == null) error = "VideoPlayer has no clip to play";
                else opened = clipValue;
            }
            else
            {
                string path = LocalPath(urlValue);
                if (string.IsNullOrEmpty(urlValue)) error = "VideoPlayer cannot play url: the url is empty";
                else if (path == null || !File.Exists(path)) error = "VideoPlayer cannot play url: " + urlValue;
                else if ((opened = VideoClip.FromFile(path)) == null) error = "VideoPlayer cannot decode " + urlValue;
            }
            if (error != null)
            {
                errorReceived?.Invoke(this, error);
                return;
            }
            prepared = opened;
            prepareCompleted?.Invoke(this);
            if (playing) StartClock();
        }

        private static string LocalPath(string u)
        {
            if (string.IsNullOrEmpty(u)) return null;
            // Only local paths and file URIs open. Here http and other schemes end in
            // errorReceived, whereas Unity streams them.
            if (Uri.TryCreate(u, UriKind.Absolute, out Uri parsed))
                return parsed.IsFile ? parsed.LocalPath : null;
            return u;
        }

        // As in the engine: a player with something to play starts when enabled if playOnAwake is set.
        private void OnEnable()
        {
            if (playOnAwake && (source == VideoSource.VideoClip ? clipValue != null : !string.IsNullOrEmpty(urlValue))) Play();
        }

        public void Play()
        {
            if (playing && !paused) return;
            bool resume = playing && paused;
            playing = true;
            paused = false;
            if (prepared == null) { Prepare(); return; }
            if (!resume) started?.Invoke(this);
            StartClock();
        }

        public void Pause()
        {
            if (!playing) { playing = true; paused = true; if (prepared == null) Prepare(); return; }
            paused = true;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            position = 0;
            prepared = null;
        }

        public void StepForward()
        {
            if (prepared != null && prepared.frameRate > 0) time = position + 1.0 / prepared.frameRate;
        }

        private void StartClock()
        {
            lastClock = Clock;
            if (ticking) return;
            ticking = true;
            EngineLoop.Post(Tick);
        }

        /// <summary>One engine frame: the play head moves on; at the end the player loops or stops (loopPointReached).</summary>
        private void Tick()
        {
            ticking = false;
            if (!this || !playing || prepared == null) return;
            double now = Clock;
            if (!paused && isActiveAndEnabled)
            {
                long before = frame;
                position += (now - lastClock) * playbackSpeed;
                if (sendFrameReadyEvents && frame != before) frameReady?.Invoke(this, frame);
                if (position >= prepared.length)
                {
                    if (isLooping)
                    {
                        position = prepared.length > 0 ? position % prepared.length : 0;
                        loopPointReached?.Invoke(this);
                    }
                    else
                    {
                        position = prepared.length;
                        playing = false;
                        loopPointReached?.Invoke(this);
                        return;
                    }
                }
            }
            lastClock = now;
            ticking = true;
            EngineLoop.Post(Tick);
        }
    }
}
