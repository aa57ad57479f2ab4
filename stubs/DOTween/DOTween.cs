// Stand-in for DOTween (DG.Tweening): the static entry points (DOTween, DOVirtual) and the tween manager.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;
        public static float defaultEaseOvershootOrAmplitude = 1.70158f;
        public static float defaultEasePeriod = 0f;
        public static bool defaultAutoKill = true;
        public static float timeScale = 1f;

        /// <summary>Holds every live root tween and advances them once a frame.</summary>
        internal static class Manager
        {
            static readonly List<Tween> tweens = new List<Tween>();

            internal static void Add(Tween t) { if (!tweens.Contains(t)) tweens.Add(t); }
            internal static void Remove(Tween t) { tweens.Remove(t); }
            internal static List<Tween> Snapshot() => new List<Tween>(tweens);

            /// <summary>Drops every tween without callbacks (the engine world was torn down).</summary>
            internal static void Clear()
            {
                foreach (var t in tweens) { t.active = false; t.isPlaying = false; }
                tweens.Clear();
            }

            /// <summary>One frame: scaled tweens move by <paramref name="deltaTime"/>, SetUpdate(true) ones by the unscaled time.</summary>
            internal static void Update(float deltaTime, float unscaledDeltaTime)
            {
                if (tweens.Count == 0) return;
                foreach (var t in Snapshot())
                {
                    if (!t.active || t.IsSequenced) continue;
                    t.Step((t.isIndependentUpdate ? unscaledDeltaTime : deltaTime) * timeScale);
                }
            }
        }

        /// <summary>Hooks the tween manager onto the engine's frame tick (the "[DOTween]" object, made when missing).</summary>
        internal static void EnsureHooked() => DOTweenTick.Hook();

        /// <summary>Advances every tween by one frame (the engine's frame tick calls this).</summary>
        public static void ManualUpdate(float deltaTime, float unscaledDeltaTime) => Manager.Update(deltaTime, unscaledDeltaTime);

        public static Sequence Sequence()
        {
            EnsureHooked();
            var s = new Sequence();
            Manager.Add(s);
            return s;
        }

        internal static TweenerCore<T1, T2, TOpts> Make<T1, T2, TOpts>(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration,
            Func<T1, T2> capture, Func<T2, T2, float, T1> evaluate) where TOpts : struct
        {
            EnsureHooked();
            return new TweenerCore<T1, T2, TOpts>(getter, setter, endValue, duration, capture, evaluate);
        }

        internal static float LerpF(float a, float b, float e) => a + (b - a) * e;
        internal static Vector2 LerpV2(Vector2 a, Vector2 b, float e) => new Vector2(a.x + (b.x - a.x) * e, a.y + (b.y - a.y) * e);
        internal static Vector3 LerpV3(Vector3 a, Vector3 b, float e) => new Vector3(a.x + (b.x - a.x) * e, a.y + (b.y - a.y) * e, a.z + (b.z - a.z) * e);
        internal static Vector4 LerpV4(Vector4 a, Vector4 b, float e) => new Vector4(a.x + (b.x - a.x) * e, a.y + (b.y - a.y) * e, a.z + (b.z - a.z) * e, a.w + (b.w - a.w) * e);
        internal static Color LerpC(Color a, Color b, float e) => new Color(a.r + (b.r - a.r) * e, a.g + (b.g - a.g) * e, a.b + (b.b - a.b) * e, a.a + (b.a - a.a) * e);

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => Make<float, float, FloatOptions>(getter, setter, endValue, duration, v => v, LerpF);

        public static TweenerCore<double, double, NoOptions> To(DOGetter<double> getter, DOSetter<double> setter, double endValue, float duration)
            => Make<double, double, NoOptions>(getter, setter, endValue, duration, v => v, (a, b, e) => a + (b - a) * e);

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => Make<int, int, NoOptions>(getter, setter, endValue, duration, v => v, (a, b, e) => (int)Math.Round(a + (b - a) * (double)e));

        public static TweenerCore<long, long, NoOptions> To(DOGetter<long> getter, DOSetter<long> setter, long endValue, float duration)
            => Make<long, long, NoOptions>(getter, setter, endValue, duration, v => v, (a, b, e) => (long)Math.Round(a + (b - a) * (double)e));

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => Make<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, v => v, LerpV2);

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
            => Make<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration, v => v, LerpV3);

        public static TweenerCore<Vector4, Vector4, VectorOptions> To(DOGetter<Vector4> getter, DOSetter<Vector4> setter, Vector4 endValue, float duration)
            => Make<Vector4, Vector4, VectorOptions>(getter, setter, endValue, duration, v => v, LerpV4);

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => Make<Color, Color, ColorOptions>(getter, setter, endValue, duration, v => v, LerpC);

        public static TweenerCore<Quaternion, Quaternion, NoOptions> To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration)
            => Make<Quaternion, Quaternion, NoOptions>(getter, setter, endValue, duration, v => v, (a, b, e) => Quaternion.SlerpUnclamped(a, b, e));

        /// <summary>Tweens only the alpha of a colour.</summary>
        public static TweenerCore<Color, Color, ColorOptions> ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            var t = Make<Color, Color, ColorOptions>(getter, setter, new Color(0f, 0f, 0f, endValue), duration, v => v,
                (a, b, e) => new Color(a.r, a.g, a.b, a.a + (b.a - a.a) * e));
            t.plugOptions.alphaOnly = true;
            return t;
        }

        static bool Matches(Tween t, object targetOrId)
            => targetOrId != null && (Equals(t.target, targetOrId) || Equals(t.id, targetOrId));

        /// <summary>Kills every tween whose target or id is <paramref name="targetOrId"/>; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in Manager.Snapshot())
            {
                if (!t.active || t.IsSequenced || !Matches(t, targetOrId)) continue;
                if (complete) t.DoComplete(true);
                t.DoKill();
                n++;
            }
            return n;
        }

        /// <summary>Kills the tweens with both this target and this id.</summary>
        public static int Kill(object target, object id, bool complete = false)
        {
            int n = 0;
            foreach (var t in Manager.Snapshot())
            {
                if (!t.active || t.IsSequenced || !Equals(t.target, target) || !Equals(t.id, id)) continue;
                if (complete) t.DoComplete(true);
                t.DoKill();
                n++;
            }
            return n;
        }

        public static int KillAll(bool complete = false)
        {
            int n = 0;
            foreach (var t in Manager.Snapshot())
            {
                if (!t.active || t.IsSequenced) continue;
                if (complete) t.DoComplete(true);
                t.DoKill();
                n++;
            }
            return n;
        }

        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            int n = 0;
            foreach (var t in Manager.Snapshot())
            {
                if (!t.active || t.IsSequenced || !Matches(t, targetOrId)) continue;
                t.DoComplete(withCallbacks);
                n++;
            }
            return n;
        }

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            foreach (var t in Manager.Snapshot())
                if (t.active && !t.IsSequenced && Matches(t, targetOrId) && (!alsoCheckIfIsPlaying || (t.isPlaying && !t.isComplete))) return true;
            return false;
        }

        public static int TotalPlayingTweens()
        {
            int n = 0;
            foreach (var t in Manager.Snapshot()) if (t.active && !t.IsSequenced && t.isPlaying && !t.isComplete) n++;
            return n;
        }
    }

    public static class DOVirtual
    {
        /// <summary>Tweens a virtual float from <paramref name="from"/> to <paramref name="to"/>, reporting each value.</summary>
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float v = from;
            var t = DOTween.To(() => v, x => { v = x; onVirtualUpdate?.Invoke(x); }, to, duration);
            t.startValue = from;
            t.startFixed = true;
            return t;
        }

        public static Tweener Int(int from, int to, float duration, TweenCallback<int> onVirtualUpdate)
        {
            int v = from;
            var t = DOTween.To(() => v, x => { v = x; onVirtualUpdate?.Invoke(x); }, to, duration);
            t.startValue = from;
            t.startFixed = true;
            return t;
        }

        public static Tweener Vector3(Vector3 from, Vector3 to, float duration, TweenCallback<Vector3> onVirtualUpdate)
        {
            Vector3 v = from;
            var t = DOTween.To(() => v, x => { v = x; onVirtualUpdate?.Invoke(x); }, to, duration);
            t.startValue = from;
            t.startFixed = true;
            return t;
        }

        public static Tweener Color(Color from, Color to, float duration, TweenCallback<Color> onVirtualUpdate)
        {
            Color v = from;
            var t = DOTween.To(() => v, x => { v = x; onVirtualUpdate?.Invoke(x); }, to, duration);
            t.startValue = from;
            t.startFixed = true;
            return t;
        }

        /// <summary>Calls <paramref name="callback"/> after <paramref name="delay"/> seconds (unscaled unless told otherwise).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var s = DOTween.Sequence();
            s.AppendInterval(delay);
            s.OnStepComplete(callback);
            s.isIndependentUpdate = ignoreTimeScale;
            return s;
        }

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType)
            => from + (to - from) * EaseManager.Evaluate(easeType, lifetimePercentage, 1f, DOTween.defaultEaseOvershootOrAmplitude, DOTween.defaultEasePeriod);

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType, float overshoot)
            => from + (to - from) * EaseManager.Evaluate(easeType, lifetimePercentage, 1f, overshoot, DOTween.defaultEasePeriod);

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType, float amplitude, float period)
            => from + (to - from) * EaseManager.Evaluate(easeType, lifetimePercentage, 1f, amplitude, period);

        public static float EasedValue(float from, float to, float lifetimePercentage, AnimationCurve easeCurve)
            => from + (to - from) * easeCurve.Evaluate(lifetimePercentage);
    }
}
