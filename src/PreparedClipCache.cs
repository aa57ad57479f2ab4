using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A small cache of prepared <see cref="AudioClip"/>s keyed by exact string, shared by the
/// engines that play voice.
///
/// LRU-capped so a session cannot grow without bound; an entry whose clip is null is a
/// reserved, in-flight request.
/// </summary>
public sealed class PreparedClipCache
{
    readonly int                                               cap;
    readonly Action<AudioClip>                                 destroy;
    readonly Dictionary<string, AudioClip>                     clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
    /// <summary>
    /// This map is concurrent so that IsWanted can be asked from a worker thread. The other
    /// collections are not thread-safe and are only meant for the owning thread.
    /// </summary>
    readonly ConcurrentDictionary<string, int>                 reservedIn = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
    readonly Queue<string>                                     order = new Queue<string>();

    // Incremented by Flush. A worker that finishes after a voice change may still mean the
    // same string, but storing it would keep audio in the old voice.
    volatile int generation;

    public PreparedClipCache(int cap, Action<AudioClip> destroy)
    {
        this.cap = cap;
        // A null destroy action becomes a no-op, so the cache can still drop entries without
        // owning clip lifetimes.
        this.destroy = destroy ?? (_ => {});
    }

    public int Generation => generation;

    public int Count => clips.Count;

    public bool Contains(string text) => clips.ContainsKey(text);

    /// <summary>Holds audio, rather than a placeholder or an in-flight request.</summary>
    public bool IsReady(string text)
    {
        AudioClip clip;
        return clips.TryGetValue(text, out clip) && clip != null;
    }

    public bool IsInFlight(string text)
    {
        AudioClip clip;
        return clips.TryGetValue(text, out clip) && clip == null;
    }

    public bool TryGetValue(string text, out AudioClip clip) => clips.TryGetValue(text, out clip);

    public bool IsWanted(string text, int generationAtStart)
        => reservedIn.TryGetValue(text, out int reservedAt) && reservedAt == generationAtStart;

    /// <summary>
    /// Mark an in-flight string as expected. A string already cached or reserved is not
    /// double-reserved. Returns whether a request should be made.
    /// </summary>
    public bool Reserve(string text)
    {
        if (clips.ContainsKey(text))
            return false;

        // A null value marks the entry as in flight. It takes up no place in the LRU order until
        // Store enqueues it.
        clips[text]    = null;
        reservedIn[text] = generation;
        return true;
    }

    /// <summary>
    /// Store a synthesised clip <b>if it is still wanted</b>.
    /// <c>generationAtStart</c> says a flush happened while the worker ran;
    /// <c>playing</c> is the clip the engine is sounding now, which LRU pressure
    /// must not destroy out from under its source.
    /// </summary>
    public bool Store(string text, AudioClip clip, int generationAtStart, AudioClip playing)
    {
        // An unwanted clip is destroyed here, because no one else holds a reference to it.
        if (clip == null || !IsWanted(text, generationAtStart))
        {
            if (clip != null)
                destroy(clip);
            return false;
        }

        clips[text] = clip;
        reservedIn.TryRemove(text, out _);
        // Storing the same text again enqueues it again. EnforceCap skips stale queue entries
        // whose text has since been removed.
        order.Enqueue(text);
        EnforceCap(protect: text, playing: playing);
        return true;
    }

    public void Remove(string text)
    {
        if (clips.TryGetValue(text, out AudioClip clip) && clip != null)
            destroy(clip);

        clips.Remove(text);
        reservedIn.TryRemove(text, out _);
    }

    /// <summary>
    /// A coroutine's tidy-up once nothing is sounding: keep the clip, or forget it.
    /// Checks the clip still owns the text before dropping the entry, so a flush that
    /// landed mid-play cannot remove another line's clip.
    /// </summary>
    public void Release(string text, AudioClip clip, bool keep)
    {
        if (clip == null) return;

        bool owned = clips.TryGetValue(text, out AudioClip held) && held == clip;
        // A clip that the entry no longer points to is destroyed even when keep is set, because it
        // belongs to no entry.
        if (keep && owned) return;

        if (owned) clips.Remove(text);
        destroy(clip);
    }

    /// <summary>Drop the store — used when the voice model changes, since old clips are wrong.</summary>
    public void Flush(AudioClip playing) => FlushExcept(null, playing);

    /// <summary>
    /// Flush every voice-specific clip, keeping one entry that may already be in use by a
    /// narrator playback coroutine.
    /// </summary>
    public void FlushExcept(string keep, AudioClip playing)
    {
        generation++;

        // The kept entry survives only if it has audio or is still truly reserved. A null entry
        // with no reservation is dropped like the rest.
        bool keepEntry = keep != null &&
                         clips.TryGetValue(keep, out AudioClip held) &&
                         (held != null || reservedIn.ContainsKey(keep));

        var doomed = new List<string>();
        foreach (KeyValuePair<string, AudioClip> kv in clips)
        {
            if (keepEntry && kv.Key == keep)
                continue;

            // The playing clip is taken out of the store but not destroyed. Release destroys it
            // later, once the entry no longer matches.
            if (kv.Value != null && kv.Value != playing)
                destroy(kv.Value);

            doomed.Add(kv.Key);
        }

        // Keys are removed only after the loop, because removing from a Dictionary while iterating
        // it throws.
        foreach (string key in doomed)
            clips.Remove(key);

        foreach (string key in reservedIn.Keys)
        {
            if (keepEntry && key == keep)
                continue;
            reservedIn.TryRemove(key, out _);
        }

        // LRU order is insertion order; rebuild it from the store. The kept clip goes
        // first in the queue.
        order.Clear();
        // A kept entry that is still in flight is not enqueued. Store enqueues it once its audio
        // arrives.
        if (keepEntry && clips[keep] != null) order.Enqueue(keep);
    }

    public void Clear()
    {
        foreach (KeyValuePair<string, AudioClip> kv in clips)
        {
            if (kv.Value != null) destroy(kv.Value);
        }
        clips.Clear();
        reservedIn.Clear();
        order.Clear();
    }

    void EnforceCap(string protect, AudioClip playing)
    {
        // The budget limits the loop to one pass over the queue. Without it, protected entries
        // that are put back could make the loop run forever, for example when the store only holds
        // the protected clip and the playing clip.
        int budget = order.Count;
        while (clips.Count > cap && order.Count > 0 && budget-- > 0)
        {
            string oldest = order.Dequeue();
            if (!clips.TryGetValue(oldest, out AudioClip clip) || clip == null)
                continue;

            // Never evict what is sounding or what was just stored.
            if (oldest == protect || clip == playing)
            {
                order.Enqueue(oldest);
                continue;
            }

            destroy(clip);
            clips.Remove(oldest);
        }
    }
}
