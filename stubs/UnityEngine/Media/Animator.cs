// Stand-in for the Unity engine: Animator (parameters and state names kept, nothing animates) and ParticleSystem (play state and settings kept, nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly HashSet<int> triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public int CurrentStateHash { get; private set; }

        /// <summary>CRC-32 of the name's UTF-8 bytes, as a signed int.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool IsTriggerSet(int id) => triggers.Contains(id);

        public void Play(string stateName) => CurrentStateHash = StringToHash(stateName);
        public void Play(string stateName, int layer) => Play(stateName);
        public void Play(string stateName, int layer, float normalizedTime) => Play(stateName);
        /// <summary>
        /// Layer and normalizedTime are ignored here, unlike Unity, which plays the state on that
        /// layer from that point.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => CurrentStateHash = stateNameHash;
        /// <summary>
        /// Both cross-fades switch the state at once here; Unity blends into it over the given
        /// duration.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void Rebind() { floats.Clear(); ints.Clear(); bools.Clear(); triggers.Clear(); CurrentStateHash = 0; }
        /// <summary>
        /// Nothing is evaluated here, while Unity's Animator.Update advances the state machine by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public partial class ParticleSystem : Component
    {
        private Settings settings = new Settings();
        private bool playing;
        private bool paused;
        private float startedAt;
        private int emitted;

        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed = new MinMaxCurve(5f);
            public MinMaxCurve startSize = new MinMaxCurve(1f);
            public MinMaxCurve startDelay = new MinMaxCurve(0f);
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public float simulationSpeed = 1f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);
        }

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);

        private float Elapsed => (Time.time - startedAt) * settings.simulationSpeed;

        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public bool isStopped => !playing && !paused;
        public bool isEmitting => isPlaying && (settings.loop || Elapsed < settings.duration);
        public bool IsAlive() => IsAlive(true);
        /// <summary>
        /// withChildren is ignored here, while Unity also counts child systems that are still
        /// alive.
        /// </summary>
        public bool IsAlive(bool withChildren) => isEmitting || (playing && Elapsed < settings.duration + settings.startLifetime.constantMax) || emitted > 0;
        /// <summary>
        /// Only Emit raises this count and only Clear or a clearing Stop lowers it; in Unity,
        /// emission over time adds particles and expired ones drop out.
        /// </summary>
        public int particleCount => emitted;
        public float time => playing ? (settings.loop ? Elapsed % Math.Max(settings.duration, 1e-4f) : Math.Min(Elapsed, settings.duration)) : 0f;

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        // As in the engine: a system set to play on awake starts when its object wakes.
        private void Awake()
        {
            if (settings.playOnAwake) Play(false);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                if (!ps.paused) ps.startedAt = Time.time;
                ps.playing = true;
                ps.paused = false;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.playing = false;
                ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.emitted = 0;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
                if (ps.playing) ps.paused = true;
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren)) ps.emitted = 0;
        }

        public void Emit(int count) => emitted = Math.Min(settings.maxParticles, emitted + Math.Max(0, count));

        /// <summary>
        /// Does nothing here; Unity fast-forwards the system by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { }

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }

            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Constant ? constantMax : constantMin;
            public float Evaluate(float time, float lerpFactor) => constantMin + (constantMax - constantMin) * lerpFactor;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }

            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings settings) { s = settings; }

            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public partial struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings settings) { s = settings; }

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
