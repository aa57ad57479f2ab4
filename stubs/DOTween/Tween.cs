// Stand-in for DOTween (DG.Tweening): tweens, tweeners and sequences, advanced by the engine's frame tick.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// A tween: delay, then <c>loops</c> rounds of <c>duration</c> seconds; each frame it applies its
    /// eased progress. Created tweens play at once and are killed when they complete (auto-kill).
    /// </summary>
    public abstract class Tween
    {
        public float timeScale = 1f;
        public object id;
        public object target;

        internal bool isIndependentUpdate;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType;
        internal float easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
        internal float easePeriod = DOTween.defaultEasePeriod;
        internal AnimationCurve easeCurve;
        internal bool autoKill = DOTween.defaultAutoKill;
        internal GameObject linkTarget;
        internal bool hasLink;

        internal TweenCallback onStart, onPlay, onUpdate, onComplete, onKill, onStepComplete, onPause;

        internal bool active = true;
        internal bool isPlaying = true;
        internal bool isComplete;
        internal bool startupDone;
        internal bool playedOnce;
        internal float elapsedDelay;
        internal bool delayComplete;
        internal float position;
        internal int completedLoops;
        internal Sequence sequenceParent;

        internal bool IsSequenced => sequenceParent != null;
        internal bool Infinite => loops < 0;
        internal int LoopsForFull => loops < 0 ? 1 : Math.Max(1, loops);

        /// <summary>Delay plus all loops: the time this tween takes inside a sequence.</summary>
        internal float FullDurationInSequence => delay + duration * LoopsForFull;

        internal float FullPosition => completedLoops * duration + position;

        internal virtual void Startup() { }
        internal abstract void ApplyAt(float sequenceOrTweenTime, int loopIndex, bool backwards);

        internal float EaseFraction(float t)
        {
            if (easeCurve != null) return easeCurve.Evaluate(t);
            return EaseManager.Evaluate(easeType, t, easeOvershootOrAmplitude, easePeriod);
        }

        internal static void Invoke(TweenCallback cb)
        {
            if (cb == null) return;
            try { cb(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>True when the tween's Unity target or link has been destroyed (safe mode kills it).</summary>
        internal bool TargetLost()
        {
            if (hasLink && linkTarget == null) return true;
            if (target is UnityEngine.Object o && o == null) return true;
            return false;
        }

        /// <summary>One frame for a root tween (not inside a sequence).</summary>
        internal void Step(float deltaTime)
        {
            if (!active || !isPlaying || isComplete) return;
            if (TargetLost()) { DoKill(); return; }
            float dt = deltaTime * timeScale;
            if (!delayComplete)
            {
                elapsedDelay += dt;
                if (elapsedDelay < delay) return;
                dt = elapsedDelay - delay;
                delayComplete = true;
            }
            if (!playedOnce)
            {
                playedOnce = true;
                Invoke(onPlay);
                if (!startupDone) { startupDone = true; if (!SafeStartup()) return; }
                Invoke(onStart);
                if (!active) return;
            }
            Goto(FullPosition + dt, true);
        }

        bool SafeStartup()
        {
            try { Startup(); return true; }
            catch (Exception) { DoKill(); return false; }
        }

        /// <summary>
        /// Moves to <paramref name="fullPos"/> seconds (loops included, delay excluded) and applies the
        /// value, firing step/complete callbacks. Root tweens that complete are killed (auto-kill).
        /// </summary>
        internal void Goto(float fullPos, bool withCallbacks)
        {
            if (!active) return;
            if (!startupDone) { startupDone = true; if (!SafeStartup()) return; }
            int prevLoops = completedLoops;
            bool complete = false;
            if (duration <= 0f)
            {
                completedLoops = Infinite ? 0 : LoopsForFull;
                position = 0f;
                complete = !Infinite;
            }
            else if (!Infinite && fullPos >= duration * loops)
            {
                completedLoops = loops;
                position = duration;
                complete = true;
            }
            else
            {
                if (fullPos < 0f) fullPos = 0f;
                completedLoops = (int)(fullPos / duration);
                position = fullPos - completedLoops * duration;
                if (!Infinite && completedLoops >= loops) { completedLoops = loops; position = duration; complete = true; }
            }

            int loopIndex = complete ? Math.Max(0, LoopsForFull - 1) : completedLoops;
            float local = complete ? duration : position;
            bool backwards = loopType == LoopType.Yoyo && (loopIndex % 2 == 1);
            try
            {
                // Loops passed over in this step are first played to their end (so their callbacks fire).
                if (duration > 0f)
                    for (int l = prevLoops; l < loopIndex && l - prevLoops < 64 && active; l++)
                        ApplyAt(duration, l, loopType == LoopType.Yoyo && (l % 2 == 1));
                if (!active) return;
                ApplyAt(local, loopIndex, backwards);
            }
            catch (Exception e)
            {
                if (e is MissingReferenceException || e is NullReferenceException) { DoKill(); return; }
                Debug.LogException(e);
            }
            if (!active) return;
            if (withCallbacks)
            {
                Invoke(onUpdate);
                int steps = Math.Max(0, completedLoops - prevLoops);
                for (int i = 0; i < steps && active; i++) Invoke(onStepComplete);
            }
            if (complete && !isComplete)
            {
                isComplete = true;
                if (withCallbacks) Invoke(onComplete);
                if (autoKill && !IsSequenced && active) DoKill();
            }
        }

        /// <summary>Goes back to the start of the tween without callbacks (used by sequence restarts).</summary>
        internal void ResetToStart()
        {
            isComplete = false;
            completedLoops = 0;
            position = 0f;
            elapsedDelay = 0f;
            delayComplete = false;
        }

        internal void DoKill()
        {
            if (!active) return;
            active = false;
            isPlaying = false;
            Invoke(onKill);
            DOTween.Manager.Remove(this);
        }

        internal void DoComplete(bool withCallbacks)
        {
            if (!active || isComplete || Infinite) return;
            if (!playedOnce)
            {
                playedOnce = true;
                if (!startupDone) { startupDone = true; if (!SafeStartup()) return; }
                if (withCallbacks) Invoke(onStart);
            }
            delayComplete = true;
            Goto(duration * LoopsForFull, withCallbacks);
            if (active && isComplete && autoKill && !IsSequenced) DoKill();
        }
    }

    /// <summary>A tween of one value from its start to its end.</summary>
    public abstract class Tweener : Tween
    {
        protected Tweener() { easeType = DOTween.defaultEaseType; }
    }

    /// <summary>A group of tweens and callbacks placed on one timeline.</summary>
    public sealed class Sequence : Tween
    {
        internal sealed class Item
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
            public bool reached;
            public int order;
        }

        internal readonly List<Item> items = new List<Item>();
        float lastTweenInsertTime;
        int order;
        int appliedLoop = -1;

        internal Sequence() { easeType = Ease.Linear; }

        void Add(float at, Tween t)
        {
            if (t == null) return;
            if (t.sequenceParent != null || !t.active) return;
            DOTween.Manager.Remove(t);
            t.sequenceParent = this;
            t.isPlaying = true;
            items.Add(new Item { at = at, tween = t, order = order++ });
            duration = Math.Max(duration, at + t.FullDurationInSequence);
        }

        public Sequence Append(Tween t)
        {
            float at = duration;
            lastTweenInsertTime = at;
            Add(at, t);
            return this;
        }

        public Sequence Join(Tween t)
        {
            Add(lastTweenInsertTime, t);
            return this;
        }

        public Sequence Insert(float atPosition, Tween t)
        {
            lastTweenInsertTime = atPosition;
            Add(atPosition, t);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            lastTweenInsertTime = duration;
            duration += interval;
            return this;
        }

        public Sequence PrependInterval(float interval)
        {
            foreach (var i in items) i.at += interval;
            lastTweenInsertTime += interval;
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            items.Add(new Item { at = duration, callback = callback, order = order++ });
            return this;
        }

        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            items.Add(new Item { at = atPosition, callback = callback, order = order++ });
            duration = Math.Max(duration, atPosition);
            return this;
        }

        internal override void ApplyAt(float local, int loopIndex, bool backwards)
        {
            float t = duration <= 0f ? 1f : local / duration;
            if (backwards) t = 1f - t;
            float st = EaseFraction(t) * duration;
            if (duration <= 0f) st = 0f;

            var ordered = new List<Item>(items);
            ordered.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.order.CompareTo(b.order));

            if (appliedLoop != loopIndex)
            {
                if (appliedLoop >= 0 && loopType != LoopType.Yoyo)
                {
                    // A restarting loop rewinds the nested tweens (latest first) before playing again.
                    for (int i = ordered.Count - 1; i >= 0; i--)
                    {
                        var it = ordered[i];
                        if (it.tween != null && it.reached && it.tween.active)
                        {
                            it.tween.isComplete = false;
                            it.tween.ApplyAt(0f, 0, false);
                            it.tween.ResetToStart();
                        }
                        it.reached = false;
                    }
                }
                else if (appliedLoop >= 0)
                {
                    foreach (var it in ordered) if (it.callback != null) it.reached = false;
                }
                appliedLoop = loopIndex;
            }

            if (!backwards)
            {
                foreach (var it in ordered)
                {
                    if (!active) return;
                    if (it.at > st) break;
                    if (it.callback != null)
                    {
                        if (!it.reached) { it.reached = true; Invoke(it.callback); }
                        continue;
                    }
                    RunNested(it, st - it.at);
                }
            }
            else
            {
                for (int i = ordered.Count - 1; i >= 0; i--)
                {
                    if (!active) return;
                    var it = ordered[i];
                    if (it.callback != null)
                    {
                        if (it.at >= st && !it.reached) { it.reached = true; Invoke(it.callback); }
                        continue;
                    }
                    if (!it.reached) continue;
                    float nestedLocal = Math.Max(0f, st - it.at);
                    var n = it.tween;
                    if (!n.active) continue;
                    n.isComplete = false;
                    n.Goto(Math.Max(0f, nestedLocal - n.delay), false);
                }
            }
        }

        static void RunNested(Item it, float nestedLocal)
        {
            var n = it.tween;
            if (!n.active) return;
            if (n.TargetLost()) { n.active = false; return; }
            if (nestedLocal < n.delay && !it.reached) return;
            if (!it.reached)
            {
                it.reached = true;
                n.delayComplete = true;
                if (!n.playedOnce)
                {
                    n.playedOnce = true;
                    if (!n.startupDone)
                    {
                        n.startupDone = true;
                        try { n.Startup(); } catch (Exception) { n.active = false; return; }
                    }
                    Invoke(n.onStart);
                }
            }
            if (n.isComplete) return;
            float inner = Math.Max(0f, nestedLocal - n.delay);
            float full = n.duration * n.LoopsForFull;
            n.Goto(Math.Min(inner, full <= 0f ? 0f : full), true);
        }

        internal override void Startup() { }
    }
}

namespace DG.Tweening.Core
{
    /// <summary>A tweener of one typed value through a getter and a setter.</summary>
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue;
        public T2 endValue;
        public T2 changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;

        internal Func<T1, T2> captureStart;
        internal Func<T2, T2, float, T1> evaluate;
        internal bool startFixed;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration,
            Func<T1, T2> captureStart, Func<T2, T2, float, T1> evaluate)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.captureStart = captureStart;
            this.evaluate = evaluate;
            DOTween.Manager.Add(this);
        }

        internal override void Startup()
        {
            if (!startFixed) startValue = captureStart(getter());
        }

        internal override void ApplyAt(float local, int loopIndex, bool backwards)
        {
            float t = duration <= 0f ? 1f : local / duration;
            if (backwards) t = 1f - t;
            float e = EaseFraction(t);
            if (loopType == LoopType.Incremental) e += loopIndex;
            setter(evaluate(startValue, endValue, e));
        }

        /// <summary>The value at eased fraction <paramref name="e"/>, without applying it.</summary>
        internal T1 ValueAt(float e) => evaluate(startValue, endValue, e);
    }
}
