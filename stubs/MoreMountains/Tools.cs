// Stand-in for Feel's MoreMountains.Tools: MMWiggle moves its object's position around its rest point for a while.
using System;
using UnityEngine;

namespace MoreMountains.Tools
{
    public enum WiggleTypes { None, Random, PingPong, Noise, Curve }

    [Serializable]
    public class WiggleProperties
    {
        public bool WigglePermitted = true;
        public WiggleTypes WiggleType = WiggleTypes.Random;
        public bool UseUnscaledTime = false;
        public float FrequencyMin = 0f;
        public float FrequencyMax = 1f;
        public Vector3 AmplitudeMin = Vector3.zero;
        public Vector3 AmplitudeMax = Vector3.one;
    }

    /// <summary>
    /// Wiggles its transform's local position: while a timed wiggle runs (or WigglePermitted is on) the
    /// position is its rest point plus an oscillating offset within the amplitudes; afterwards it is back
    /// at rest.
    /// </summary>
    public class MMWiggle : MonoBehaviour
    {
        public bool PositionActive = false;
        public bool RotationActive = false;
        public bool ScaleActive = false;
        public WiggleProperties PositionWiggleProperties = new WiggleProperties();
        public WiggleProperties RotationWiggleProperties = new WiggleProperties();
        public WiggleProperties ScaleWiggleProperties = new WiggleProperties();

        float positionTimeLeft;
        bool wiggling;
        Vector3 restPosition;
        Vector3 offset;
        float elapsed;
        Vector3 phase;
        // Runtime state belongs to the component that made it; a copy made by Instantiate starts at rest.
        [NonSerialized] int runtimeOwnerId;

        void OwnRuntime()
        {
            int id = GetInstanceID();
            if (runtimeOwnerId == id) return;
            bool copied = runtimeOwnerId != 0;
            runtimeOwnerId = id;
            if (!copied) return;
            if (wiggling) transform.localPosition = restPosition;
            wiggling = false;
            offset = Vector3.zero;
            positionTimeLeft = 0f;
        }

        /// <summary>Wiggles the position for <paramref name="duration"/> seconds.</summary>
        public virtual void WigglePosition(float duration)
        {
            OwnRuntime();
            if (!wiggling) restPosition = transform.localPosition - offset;
            positionTimeLeft = duration;
            wiggling = true;
            elapsed = 0f;
            phase = new Vector3(UnityEngine.Random.Range(0f, 6.283f), UnityEngine.Random.Range(0f, 6.283f), UnityEngine.Random.Range(0f, 6.283f));
        }

        public virtual void WiggleRotation(float duration) { }
        public virtual void WiggleScale(float duration) { }

        protected virtual void Update()
        {
            OwnRuntime();
            var p = PositionWiggleProperties;
            bool continuous = PositionActive && p != null && p.WigglePermitted;
            if (!wiggling && !continuous) return;
            float dt = p != null && p.UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            if (!wiggling) { restPosition = transform.localPosition - offset; wiggling = true; positionTimeLeft = float.PositiveInfinity; }
            elapsed += dt;
            positionTimeLeft -= dt;
            if (positionTimeLeft <= 0f && !continuous)
            {
                transform.localPosition = restPosition;
                offset = Vector3.zero;
                wiggling = false;
                return;
            }
            float freq = p == null ? 1f : Mathf.Max(0f, (p.FrequencyMin + p.FrequencyMax) * 0.5f);
            Vector3 min = p == null ? Vector3.zero : p.AmplitudeMin, max = p == null ? Vector3.zero : p.AmplitudeMax;
            float w = elapsed * freq * 6.283f;
            offset = new Vector3(
                Mathf.Lerp(min.x, max.x, 0.5f + 0.5f * Mathf.Sin(w + phase.x)),
                Mathf.Lerp(min.y, max.y, 0.5f + 0.5f * Mathf.Sin(w * 1.13f + phase.y)),
                Mathf.Lerp(min.z, max.z, 0.5f + 0.5f * Mathf.Sin(w * 0.87f + phase.z)));
            transform.localPosition = restPosition + offset;
        }
    }
}
