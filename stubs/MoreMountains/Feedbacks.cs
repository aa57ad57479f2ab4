// Stand-in for Feel (MoreMountains.Feedbacks): the feedback player and the base the game's MMF_* feedbacks extend.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class FeedbackHelpAttribute : Attribute
    {
        public string HelpText;
        public FeedbackHelpAttribute(string helpText) { HelpText = helpText; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class FeedbackPathAttribute : Attribute
    {
        public string Path;
        public string Name;
        public FeedbackPathAttribute(string path)
        {
            Path = path;
            int slash = path == null ? -1 : path.LastIndexOf('/');
            Name = slash >= 0 ? path.Substring(slash + 1) : path;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class MMFConditionAttribute : PropertyAttribute
    {
        public string ConditionBoolean;
        public bool Hidden;
        public bool Negative;
        public MMFConditionAttribute(string conditionBoolean, bool hideInInspector = false, bool negative = false)
        {
            ConditionBoolean = conditionBoolean;
            Hidden = hideInInspector;
            Negative = negative;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class MMFEnumConditionAttribute : PropertyAttribute
    {
        public string ConditionEnum;
        public bool Hidden;
        public int[] EnumValues;
        public MMFEnumConditionAttribute(string conditionEnum, params int[] enumValues)
        {
            ConditionEnum = conditionEnum;
            EnumValues = enumValues;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class MMFInspectorGroupAttribute : PropertyAttribute
    {
        public string GroupName;
        public bool GroupAllFieldsUntilNextGroupAttribute;
        public int GroupColorIndex;
        public bool RequiresSetup;
        public bool ClosedByDefault;
        public MMFInspectorGroupAttribute(string groupName, bool groupAllFieldsUntilNextGroupAttribute = false, int groupColorIndex = 24,
            bool requiresSetup = false, bool closedByDefault = false)
        {
            GroupName = groupName;
            GroupAllFieldsUntilNextGroupAttribute = groupAllFieldsUntilNextGroupAttribute;
            GroupColorIndex = groupColorIndex;
            RequiresSetup = requiresSetup;
            ClosedByDefault = closedByDefault;
        }
    }

    public enum TimescaleModes { Scaled, Unscaled }

    /// <summary>When and how a feedback plays: its delay, time mode and intensity rule.</summary>
    [Serializable]
    public class MMFeedbackTiming
    {
        public TimescaleModes TimescaleMode = TimescaleModes.Scaled;
        public float InitialDelay = 0f;
        public bool ConstantIntensity = false;
        public bool UseIntensityInterval = false;
        public float IntensityIntervalMin = 0f;
        public float IntensityIntervalMax = 0f;
    }

    public static class MMFeedbacksHelpers
    {
        /// <summary>Maps <paramref name="x"/> from [A,B] to [C,D].</summary>
        public static float Remap(float x, float A, float B, float C, float D)
        {
            // A zero-width source range gives C in this stub; Feel's helper has no such check, so
            // there the division by zero yields a non-finite result.
            if (B == A) return C;
            return C + (x - A) / (B - A) * (D - C);
        }
    }

    /// <summary>One feedback in a player's list; the game's MMF_* classes override its Custom* steps.</summary>
    [Serializable]
    public abstract class MMF_Feedback
    {
        public bool Active = true;
        public string Label = "MMF_Feedback";
        public MMFeedbackTiming Timing = new MMFeedbackTiming();

        public MMF_Player Owner { get; set; }
        public virtual bool IsPlaying { get; set; }

        public virtual float FeedbackDuration { get { return 0f; } set { } }
        public virtual bool HasRandomness => false;
        public virtual bool HasAutomatedTargetAcquisition => false;

        /// <summary>True when the owner plays its list top to bottom.</summary>
        public bool NormalPlayDirection => Owner == null || Owner.Direction == MMF_Player.Directions.TopToBottom;

        public float FeedbackDeltaTime => Timing != null && Timing.TimescaleMode == TimescaleModes.Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
        public float FeedbackTime => Timing != null && Timing.TimescaleMode == TimescaleModes.Unscaled ? Time.unscaledTime : Time.time;

        /// <summary>Where a played-through feedback ends: 1 forwards, 0 backwards.</summary>
        public float FinalNormalizedTime => NormalPlayDirection ? 1f : 0f;

        public virtual float ApplyTimeMultiplier(float duration) => Owner == null ? duration : duration * Owner.DurationMultiplier;

        /// <summary>The intensity this feedback plays at: 1 with constant intensity, else the given one (clamped to the interval if set).</summary>
        public virtual float ComputeIntensity(float intensity, Vector3 position)
        {
            if (Timing != null && Timing.ConstantIntensity) return 1f;
            if (Timing != null && Timing.UseIntensityInterval)
                return Mathf.Clamp(intensity, Timing.IntensityIntervalMin, Timing.IntensityIntervalMax);
            return intensity;
        }

        public virtual void Initialization(MMF_Player owner, int index = 0)
        {
            Owner = owner;
            if (HasAutomatedTargetAcquisition) AutomateTargetAcquisition();
            CustomInitialization(owner);
        }

        public virtual void Play(Vector3 position, float feedbacksIntensity = 1f)
        {
            if (!Active) return;
            float delay = Timing == null ? 0f : ApplyTimeMultiplier(Timing.InitialDelay);
            if (delay > 0f && Owner != null && Owner.isActiveAndEnabled)
            {
                Owner.StartCoroutine(PlayAfter(delay, position, feedbacksIntensity));
                return;
            }
            CustomPlayFeedback(position, feedbacksIntensity);
        }

        IEnumerator PlayAfter(float delay, Vector3 position, float intensity)
        {
            float waited = 0f;
            while (waited < delay) { waited += FeedbackDeltaTime; yield return null; }
            CustomPlayFeedback(position, intensity);
        }

        public virtual void Stop(Vector3 position, float feedbacksIntensity = 1f)
        {
            CustomStopFeedback(position, feedbacksIntensity);
            IsPlaying = false;
        }

        public virtual void RestoreInitialValues() => CustomRestoreInitialValues();

        public virtual void OnAddFeedback() { }

        protected virtual void CustomInitialization(MMF_Player owner) { }
        protected abstract void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f);
        protected virtual void CustomStopFeedback(Vector3 position, float feedbacksIntensity = 1.0f) { }
        protected virtual void CustomRestoreInitialValues() { }
        protected virtual void AutomateTargetAcquisition() { }
    }

    /// <summary>Plays its list of feedbacks (each after its own delay) and reports playing for the longest one.</summary>
    public class MMF_Player : MonoBehaviour
    {
        public enum Directions { TopToBottom, BottomToTop }

        [SerializeReference]
        public List<MMF_Feedback> FeedbacksList = new List<MMF_Feedback>();
        public Directions Direction = Directions.TopToBottom;
        public float FeedbacksIntensity = 1f;
        public float DurationMultiplier = 1f;
        public bool CanPlay = true;

        public bool IsPlaying { get; protected set; }
        public float TotalDuration => cachedTotalDuration;

        float cachedTotalDuration;
        bool initialized;
        Coroutine playing;
        // Runtime state belongs to the component that made it; a copy made by Instantiate starts afresh.
        [NonSerialized] int runtimeOwnerId;

        void OwnRuntime()
        {
            int id = GetInstanceID();
            if (runtimeOwnerId == id) return;
            bool copied = runtimeOwnerId != 0;
            runtimeOwnerId = id;
            if (!copied) return;
            initialized = false;
            playing = null;
            IsPlaying = false;
        }

        protected virtual void Start()
        {
            OwnRuntime();
            if (!initialized) Initialization();
        }

        public virtual void Initialization()
        {
            OwnRuntime();
            initialized = true;
            if (FeedbacksList == null) FeedbacksList = new List<MMF_Feedback>();
            for (int i = 0; i < FeedbacksList.Count; i++)
                FeedbacksList[i]?.Initialization(this, i);
            ComputeCachedTotalDuration();
        }

        public virtual void PlayFeedbacks() => PlayFeedbacks(transform.position, FeedbacksIntensity);

        public virtual void PlayFeedbacks(Vector3 position, float feedbacksIntensity = 1f)
        {
            if (!CanPlay) return;
            OwnRuntime();
            if (!initialized) Initialization();
            if (FeedbacksList == null) return;
            var list = new List<MMF_Feedback>(FeedbacksList);
            if (Direction == Directions.BottomToTop) list.Reverse();
            foreach (var f in list)
            {
                if (f == null || !f.Active) continue;
                f.Play(position, feedbacksIntensity);
            }
            ComputeCachedTotalDuration();
            if (playing != null) StopCoroutine(playing);
            IsPlaying = true;
            if (isActiveAndEnabled && cachedTotalDuration > 0f) playing = StartCoroutine(HoldPlaying(cachedTotalDuration));
            else IsPlaying = false;
        }

        IEnumerator HoldPlaying(float seconds)
        {
            float waited = 0f;
            while (waited < seconds) { waited += Time.deltaTime; yield return null; }
            IsPlaying = false;
            playing = null;
        }

        public virtual void StopFeedbacks() => StopFeedbacks(transform.position, FeedbacksIntensity);

        public virtual void StopFeedbacks(Vector3 position, float feedbacksIntensity = 1f)
        {
            OwnRuntime();
            if (FeedbacksList != null)
                foreach (var f in FeedbacksList) f?.Stop(position, feedbacksIntensity);
            if (playing != null) { StopCoroutine(playing); playing = null; }
            IsPlaying = false;
        }

        public virtual void RestoreInitialValues()
        {
            if (FeedbacksList == null) return;
            foreach (var f in FeedbacksList) f?.RestoreInitialValues();
        }

        /// <summary>The longest delay plus duration over the active feedbacks.</summary>
        public virtual void ComputeCachedTotalDuration()
        {
            float total = 0f;
            if (FeedbacksList != null)
                foreach (var f in FeedbacksList)
                {
                    if (f == null || !f.Active) continue;
                    float delay = f.Timing == null ? 0f : f.ApplyTimeMultiplier(f.Timing.InitialDelay);
                    total = Mathf.Max(total, delay + f.FeedbackDuration);
                }
            cachedTotalDuration = total;
        }

        public T GetFeedbackOfType<T>() where T : MMF_Feedback
        {
            if (FeedbacksList != null) foreach (var f in FeedbacksList) if (f is T t) return t;
            return null;
        }

        public List<T> GetFeedbacksOfType<T>() where T : MMF_Feedback
        {
            var r = new List<T>();
            if (FeedbacksList != null) foreach (var f in FeedbacksList) if (f is T t) r.Add(t);
            return r;
        }

        public void AddFeedback(MMF_Feedback feedback)
        {
            if (feedback == null) return;
            FeedbacksList.Add(feedback);
            feedback.Owner = this;
            feedback.OnAddFeedback();
            if (initialized) feedback.Initialization(this, FeedbacksList.Count - 1);
        }
    }

    /// <summary>A camera shake request: every registered camera shaker hears it.</summary>
    public struct MMCameraShakeEvent
    {
        public delegate void Delegate(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ,
            bool infinite, bool useUnscaledTime);

        static event Delegate OnEvent;

        public static void Register(Delegate callback) { OnEvent += callback; }
        public static void Unregister(Delegate callback) { OnEvent -= callback; }

        public static void Trigger(float duration, float amplitude, float frequency, float amplitudeX = 0f, float amplitudeY = 0f, float amplitudeZ = 0f,
            bool infinite = false, bool useUnscaledTime = false)
        {
            OnEvent?.Invoke(duration, amplitude, frequency, amplitudeX, amplitudeY, amplitudeZ, infinite, useUnscaledTime);
        }
    }

    /// <summary>Shakes its object (through the MMWiggle beside it) when a camera shake event is triggered.</summary>
    [RequireComponent(typeof(MoreMountains.Tools.MMWiggle))]
    public class MMCameraShaker : MonoBehaviour
    {
        public MoreMountains.Tools.MMWiggle CameraWiggle;

        protected virtual void Awake()
        {
            CameraWiggle = GetComponent<MoreMountains.Tools.MMWiggle>();
            if (CameraWiggle == null) CameraWiggle = gameObject.AddComponent<MoreMountains.Tools.MMWiggle>();
        }

        protected virtual void OnEnable() => MMCameraShakeEvent.Register(OnCameraShakeEvent);
        protected virtual void OnDisable() => MMCameraShakeEvent.Unregister(OnCameraShakeEvent);

        public virtual void ShakeCamera(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ, bool useUnscaledTime)
        {
            if (CameraWiggle == null) return;
            bool perAxis = amplitudeX != 0f || amplitudeY != 0f || amplitudeZ != 0f;
            var amp = perAxis ? new Vector3(amplitudeX, amplitudeY, amplitudeZ) : new Vector3(amplitude, amplitude, amplitude);
            var p = CameraWiggle.PositionWiggleProperties ?? new MoreMountains.Tools.WiggleProperties();
            p.AmplitudeMin = -amp;
            p.AmplitudeMax = amp;
            p.FrequencyMin = frequency;
            p.FrequencyMax = frequency;
            p.UseUnscaledTime = useUnscaledTime;
            CameraWiggle.PositionWiggleProperties = p;
            CameraWiggle.WigglePosition(duration);
        }

        public virtual void OnCameraShakeEvent(float duration, float amplitude, float frequency, float amplitudeX, float amplitudeY, float amplitudeZ,
            bool infinite, bool useUnscaledTime)
        {
            ShakeCamera(infinite ? float.PositiveInfinity : duration, amplitude, frequency, amplitudeX, amplitudeY, amplitudeZ, useUnscaledTime);
        }
    }
}
