// Stand-in for the Spine runtime (namespace Spine): animation state with tracks of queued entries, advanced by time.
using System;
using System.Collections.Generic;

namespace Spine
{
    /// <summary>Default and per-pair mix durations.</summary>
    public class AnimationStateData
    {
        readonly Dictionary<(string, string), float> mixes = new Dictionary<(string, string), float>();
        public SkeletonData SkeletonData { get; }
        public float DefaultMix { get; set; }

        public AnimationStateData(SkeletonData skeletonData)
        {
            SkeletonData = skeletonData ?? throw new ArgumentNullException(nameof(skeletonData), "skeletonData cannot be null.");
        }

        public void SetMix(string fromName, string toName, float duration)
        {
            var from = SkeletonData.FindAnimation(fromName) ?? throw new ArgumentException("Animation not found: " + fromName, nameof(fromName));
            var to = SkeletonData.FindAnimation(toName) ?? throw new ArgumentException("Animation not found: " + toName, nameof(toName));
            SetMix(from, to, duration);
        }

        public void SetMix(Animation from, Animation to, float duration)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            mixes[(from.Name, to.Name)] = duration;
        }

        public float GetMix(Animation from, Animation to)
        {
            if (from != null && to != null && mixes.TryGetValue((from.Name, to.Name), out float d)) return d;
            return DefaultMix;
        }
    }

    /// <summary>One animation on a track: its times, mix and events.</summary>
    public class TrackEntry
    {
        internal AnimationState state;
        internal bool started;
        internal bool ended;
        internal bool completeFired;

        public Animation Animation { get; internal set; }
        public int TrackIndex { get; internal set; }
        public bool Loop { get; set; }
        public bool Reverse { get; set; }
        public bool HoldPrevious { get; set; }
        public bool ShortestRotation { get; set; }
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public float TrackEnd { get; set; } = float.MaxValue;
        public float AnimationStart { get; set; }
        public float AnimationEnd { get; set; }
        public float AnimationLast { get; set; } = -1f;
        public float TimeScale { get; set; } = 1f;
        public float Alpha { get; set; } = 1f;
        public float EventThreshold { get; set; }
        public float AlphaAttachmentThreshold { get; set; }
        public float MixAttachmentThreshold { get; set; }
        public float MixDrawOrderThreshold { get; set; }
        public float MixTime { get; set; }
        public float MixDuration { get; set; }
        public MixBlend MixBlend { get; set; } = MixBlend.Replace;
        public TrackEntry Next { get; internal set; }
        public TrackEntry Previous { get; internal set; }
        public TrackEntry MixingFrom { get; internal set; }
        public TrackEntry MixingTo { get; internal set; }

        public event AnimationState.TrackEntryDelegate Start, Interrupt, End, Dispose, Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        /// <summary>The time within the animation (wrapped for loops, held at the end otherwise).</summary>
        public float AnimationTime
        {
            get
            {
                if (Loop)
                {
                    float duration = AnimationEnd - AnimationStart;
                    if (duration == 0f) return AnimationStart;
                    return TrackTime % duration + AnimationStart;
                }
                float t = TrackTime + AnimationStart;
                return AnimationEnd >= Animation.Duration ? t : Math.Min(t, AnimationEnd);
            }
        }

        /// <summary>True once the track time has reached the animation's length (one loop for looping entries).</summary>
        public bool IsComplete => TrackTime >= AnimationEnd - AnimationStart;

        public bool IsEmptyAnimation => Animation == AnimationState.EmptyAnimation;

        /// <summary>Seconds of track time until the animation (or its current loop) finishes.</summary>
        public float TrackComplete
        {
            get
            {
                float duration = AnimationEnd - AnimationStart;
                if (duration != 0f)
                {
                    if (Loop) return duration * (1 + (int)(TrackTime / duration));
                    if (TrackTime < duration) return duration;
                }
                return TrackTime;
            }
        }

        /// <summary>
        /// This does nothing here; the Spine runtime clears the remembered rotation directions that
        /// mixing uses.
        /// </summary>
        public void ResetRotationDirections() { }

        public void SetMixDuration(float mixDuration, float delay)
        {
            MixDuration = mixDuration;
            if (delay <= 0f && Previous != null) delay = Math.Max(delay + Previous.TrackComplete - mixDuration, 0f);
            Delay = delay;
        }

        internal void OnStart() => Start?.Invoke(this);
        internal void OnInterrupt() => Interrupt?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnDispose() => Dispose?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        internal void OnEvent(Event e) => Event?.Invoke(this, e);

        public override string ToString() => Animation == null ? "<none>" : Animation.Name;
    }

    /// <summary>
    /// Plays animations on tracks. Each frame <see cref="Update"/> moves every current entry on by the
    /// elapsed time, raises Complete as an animation reaches its end (each loop for looping ones), moves
    /// to the queued next entry once its delay is reached (Interrupt/End for the old, Start for the new),
    /// and clears an entry whose TrackEnd has passed.
    /// </summary>
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        internal static readonly Animation EmptyAnimation = new Animation("<empty>", new ExposedList<Timeline>(), 0f);

        public AnimationStateData Data { get; }
        public ExposedList<TrackEntry> Tracks { get; } = new ExposedList<TrackEntry>();
        public float TimeScale { get; set; } = 1f;

        public event TrackEntryDelegate Start, Interrupt, End, Dispose, Complete;
        public event TrackEntryEventDelegate Event;

        public AnimationState(AnimationStateData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data), "data cannot be null.");
        }

        void FireStart(TrackEntry e) { if (e.started) return; e.started = true; e.OnStart(); Start?.Invoke(e); }
        void FireInterrupt(TrackEntry e) { e.OnInterrupt(); Interrupt?.Invoke(e); }
        void FireEnd(TrackEntry e)
        {
            if (e.ended) return;
            e.ended = true;
            e.OnEnd(); End?.Invoke(e);
            e.OnDispose(); Dispose?.Invoke(e);
        }
        void FireComplete(TrackEntry e) { e.OnComplete(); Complete?.Invoke(e); }
        void FireEvent(TrackEntry e, Event ev) { e.OnEvent(ev); Event?.Invoke(e, ev); }

        /// <summary>Moves every track on by <paramref name="delta"/> seconds.</summary>
        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < Tracks.Count; i++)
            {
                var current = Tracks.Items[i];
                if (current == null) continue;

                float currentDelta = delta * current.TimeScale;
                if (current.Delay > 0f)
                {
                    current.Delay -= currentDelta;
                    if (current.Delay > 0f) continue;
                    currentDelta = -current.Delay;
                    current.Delay = 0f;
                }

                float before = current.TrackTime;
                current.TrackTime += currentDelta;
                RaiseCompletes(current, before, current.TrackTime);
                UpdateMixingFrom(current, delta);

                var next = current.Next;
                if (next != null)
                {
                    // The next entry starts once the current one's track time passes the next one's delay.
                    float over = current.TrackTime - next.Delay;
                    if (over >= 0f)
                    {
                        next.Delay = 0f;
                        next.TrackTime += current.TimeScale == 0f ? 0f : over / current.TimeScale * next.TimeScale;
                        SetCurrent(i, next, true);
                        RaiseCompletes(next, 0f, next.TrackTime);
                        continue;
                    }
                }
                else if (current.TrackTime >= current.TrackEnd && current.MixingFrom == null)
                {
                    Tracks.Items[i] = null;
                    FireEnd(current);
                    continue;
                }
            }
        }

        void UpdateMixingFrom(TrackEntry to, float delta)
        {
            var from = to.MixingFrom;
            if (from == null) return;
            to.MixTime += delta;
            float before = from.TrackTime;
            from.TrackTime += delta * from.TimeScale;
            RaiseCompletes(from, before, from.TrackTime);
            if (to.MixTime >= to.MixDuration)
            {
                to.MixingFrom = null;
                from.MixingTo = null;
                FireEnd(from);
            }
        }

        void RaiseCompletes(TrackEntry entry, float before, float after)
        {
            float duration = entry.AnimationEnd - entry.AnimationStart;
            if (entry.Loop)
            {
                if (duration <= 0f)
                {
                    if (after > before || before == 0f) FireComplete(entry);
                    return;
                }
                int loopsBefore = (int)(before / duration), loopsAfter = (int)(after / duration);
                for (int k = loopsBefore; k < loopsAfter; k++) FireComplete(entry);
            }
            else if (!entry.completeFired && after >= duration)
            {
                entry.completeFired = true;
                FireComplete(entry);
            }
        }

        /// <summary>Poses the skeleton with the current animations (no keys are shipped, so the pose is the setup pose).</summary>
        public bool Apply(Skeleton skeleton)
        {
            // Unlike the Spine runtime, which applies each track's timelines to the skeleton with
            // mixing and alpha and raises keyed events, this stub leaves the skeleton as it is and
            // only moves AnimationLast on. So the Event notifications never fire.
            if (skeleton == null) throw new ArgumentNullException(nameof(skeleton), "skeleton cannot be null.");
            bool applied = false;
            for (int i = 0; i < Tracks.Count; i++)
            {
                var current = Tracks.Items[i];
                if (current == null || current.Delay > 0f) continue;
                applied = true;
                if (current.AnimationLast < 0f || current.AnimationLast < current.AnimationTime) current.AnimationLast = current.AnimationTime;
            }
            return applied;
        }

        TrackEntry ExpandToIndex(int index)
        {
            if (index < Tracks.Count) return Tracks.Items[index];
            Tracks.EnsureCapacity(index + 1);
            Tracks.Count = index + 1;
            return null;
        }

        void SetCurrent(int index, TrackEntry current, bool interrupt)
        {
            var from = ExpandToIndex(index);
            Tracks.Items[index] = current;
            current.Previous = null;
            if (from != null)
            {
                if (interrupt) FireInterrupt(from);
                current.MixingFrom = from;
                from.MixingTo = current;
                current.MixTime = 0f;
                if (from.MixingFrom != null)
                {
                    FireEnd(from.MixingFrom);
                    from.MixingFrom = null;
                }
            }
            FireStart(current);
            // Without a mix the old entry ends at once, after the new one started.
            if (from != null && current.MixDuration <= 0f && current.MixingFrom == from)
            {
                current.MixingFrom = null;
                from.MixingTo = null;
                FireEnd(from);
            }
        }

        Animation Find(string animationName)
        {
            var a = Data.SkeletonData.FindAnimation(animationName);
            if (a == null) throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return a;
        }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) => SetAnimation(trackIndex, Find(animationName), loop);

        /// <summary>Plays <paramref name="animation"/> now on the track, dropping what was queued there.</summary>
        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (trackIndex < 0) throw new ArgumentOutOfRangeException(nameof(trackIndex), "trackIndex must be >= 0.");
            if (animation == null) throw new ArgumentNullException(nameof(animation), "animation cannot be null.");
            // The Spine runtime does not mix from a current entry that was never applied: it puts
            // that entry's own mixing source back on the track and ends the entry without an
            // interrupt. This stub always interrupts and mixes from the current entry.
            bool interrupt = true;
            var current = ExpandToIndex(trackIndex);
            if (current != null) ClearNext(current);
            var entry = NewEntry(trackIndex, animation, loop, current);
            SetCurrent(trackIndex, entry, interrupt);
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay) => AddAnimation(trackIndex, Find(animationName), loop, delay);

        /// <summary>Queues <paramref name="animation"/> after the track's last entry (at once on an empty track).</summary>
        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            if (trackIndex < 0) throw new ArgumentOutOfRangeException(nameof(trackIndex), "trackIndex must be >= 0.");
            if (animation == null) throw new ArgumentNullException(nameof(animation), "animation cannot be null.");
            var last = ExpandToIndex(trackIndex);
            if (last != null) while (last.Next != null) last = last.Next;
            var entry = NewEntry(trackIndex, animation, loop, last);
            if (last == null)
            {
                SetCurrent(trackIndex, entry, true);
            }
            else
            {
                last.Next = entry;
                entry.Previous = last;
                if (delay <= 0f) delay = Math.Max(delay + last.TrackComplete - entry.MixDuration, 0f);
            }
            entry.Delay = delay;
            return entry;
        }

        public TrackEntry SetEmptyAnimation(int trackIndex, float mixDuration)
        {
            var entry = SetAnimation(trackIndex, EmptyAnimation, false);
            entry.MixDuration = mixDuration;
            entry.TrackEnd = mixDuration;
            return entry;
        }

        public TrackEntry AddEmptyAnimation(int trackIndex, float mixDuration, float delay)
        {
            var entry = AddAnimation(trackIndex, EmptyAnimation, false, delay);
            if (delay <= 0f && entry.Previous != null) entry.Delay = Math.Max(delay + entry.Previous.TrackComplete - mixDuration, 0f);
            entry.MixDuration = mixDuration;
            entry.TrackEnd = mixDuration;
            return entry;
        }

        public void SetEmptyAnimations(float mixDuration)
        {
            for (int i = 0; i < Tracks.Count; i++)
                if (Tracks.Items[i] != null) SetEmptyAnimation(i, mixDuration);
        }

        TrackEntry NewEntry(int trackIndex, Animation animation, bool loop, TrackEntry last)
        {
            return new TrackEntry
            {
                state = this,
                TrackIndex = trackIndex,
                Animation = animation,
                Loop = loop,
                AnimationStart = 0f,
                AnimationEnd = animation.Duration,
                AnimationLast = -1f,
                TrackEnd = float.MaxValue,
                TimeScale = 1f,
                Alpha = 1f,
                MixDuration = last == null ? 0f : Data.GetMix(last.Animation, animation),
                MixBlend = MixBlend.Replace,
            };
        }

        void ClearNext(TrackEntry entry)
        {
            var next = entry.Next;
            while (next != null)
            {
                var n = next.Next;
                next.OnDispose();
                Dispose?.Invoke(next);
                next = n;
            }
            entry.Next = null;
        }

        public void ClearTracks()
        {
            for (int i = 0; i < Tracks.Count; i++) ClearTrack(i);
            Tracks.Clear();
        }

        /// <summary>Removes the track's entries (End for the current one, Dispose for queued ones).</summary>
        public void ClearTrack(int trackIndex)
        {
            if (trackIndex >= Tracks.Count) return;
            var current = Tracks.Items[trackIndex];
            if (current == null) return;
            FireEnd(current);
            ClearNext(current);
            var entry = current;
            while (entry.MixingFrom != null)
            {
                var from = entry.MixingFrom;
                FireEnd(from);
                entry.MixingFrom = null;
                from.MixingTo = null;
                entry = from;
            }
            Tracks.Items[trackIndex] = null;
        }

        public TrackEntry GetCurrent(int trackIndex)
        {
            if (trackIndex < 0 || trackIndex >= Tracks.Count) return null;
            return Tracks.Items[trackIndex];
        }

        /// <summary>
        /// This does nothing here; the Spine runtime drops its queued listener notifications. This
        /// stub raises each notification at once and keeps no queue.
        /// </summary>
        public void ClearListenerNotifications() { }
    }
}
