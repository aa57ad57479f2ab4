// Stand-in for the Unity engine: AnimationCurve and Keyframe (cubic Hermite evaluation of the keys).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum WeightedMode { None, In, Out, Both }

    [Serializable]
    public partial struct Keyframe
    {
        private float m_Time, m_Value, m_InTangent, m_OutTangent, m_InWeight, m_OutWeight;
        private int m_WeightedMode;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_InWeight = 1f / 3f; m_OutWeight = 1f / 3f; m_WeightedMode = 0;
        }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_InWeight = inWeight; m_OutWeight = outWeight; m_WeightedMode = (int)WeightedMode.Both;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    [Serializable]
    public partial class AnimationCurve : IEquatable<AnimationCurve>
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set { m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList(); }
        }

        public Keyframe this[int index] => m_Keys[index];
        public int length => m_Keys.Count;
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
                if (Mathf.Approximately(m_Keys[i].time, key.time)) return -1;
            int idx = 0;
            while (idx < m_Keys.Count && m_Keys[idx].time < key.time) idx++;
            m_Keys.Insert(idx, key);
            return idx;
        }
        public int MoveKey(int index, Keyframe key)
        {
            m_Keys.RemoveAt(index);
            return AddKey(key);
        }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);
        public void ClearKeys() => m_Keys.Clear();
        public void CopyFrom(AnimationCurve other) { m_Keys = new List<Keyframe>(other.m_Keys); preWrapMode = other.preWrapMode; postWrapMode = other.postWrapMode; }

        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count) return;
            Keyframe k = m_Keys[index];
            float slope = 0f;
            if (index > 0 && index < m_Keys.Count - 1)
            {
                Keyframe a = m_Keys[index - 1], b = m_Keys[index + 1];
                float s1 = (k.value - a.value) / Math.Max(1e-6f, k.time - a.time);
                float s2 = (b.value - k.value) / Math.Max(1e-6f, b.time - k.time);
                slope = (s1 + s2) * 0.5f * (1f - weight) + weight * 0f;
            }
            k.inTangent = slope; k.outTangent = slope;
            m_Keys[index] = k;
        }

        /// <summary>
        /// Evaluate always uses unweighted cubic Hermite and ignores inWeight, outWeight and
        /// weightedMode in this stub, unlike Unity, which bends the segment by the key weights when
        /// weighted mode is set.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time;
            float len = end - start;
            if (time < start) time = Wrap(time, start, len, preWrapMode);
            else if (time > end) time = Wrap(time, start, len, postWrapMode);
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time > m_Keys[i + 1].time) i++;
            Keyframe k0 = m_Keys[i], k1 = m_Keys[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
            return h00 * k0.value + h10 * m0 + h01 * k1.value + h11 * m1;
        }

        private static float Wrap(float time, float start, float len, WrapMode mode)
        {
            if (len <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, len);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, len);
                default: return time;
            }
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public bool Equals(AnimationCurve other) => other != null && (ReferenceEquals(this, other) || m_Keys.SequenceEqual(other.m_Keys));
        public override int GetHashCode() => m_Keys.Count;
    }
}
