using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Consumes live mic-level submissions from the room's "micLevel" bucket and exposes the latest level
/// per announced player.  The key set IS presence: a key missing from a submission update is pruned and
/// raises <c>PhoneRemoved</c>; the first receipt for a key raises <c>PhoneAnnounced</c>.
/// A level reads 0 once its value/change marker hasn't changed within <c>FreshSeconds</c>, or while
/// levels are suppressed.
/// </summary>
public class PhoneMicLevelReceiver : IPhoneMicSource, IDisposable
{
    /// <summary>A level whose value hasn't changed within this many seconds reads 0.</summary>
    internal const float FreshSeconds = 3.5f;

    private readonly RoomService roomService;
    private readonly Func<float> now;
    private readonly Func<bool> suppressLevels;
    private Action<Dictionary<string, object>> handler;
    // The suppression check is evaluated at most once per distinct now() value.
    private bool suppressCached;
    /// <summary>
    /// Starts at negative infinity so the first SuppressedNow call always differs from it and
    /// evaluates suppressLevels.
    /// </summary>
    private float suppressCheckedAt = float.NegativeInfinity;

    // phones is THE tracked set (AnnouncedPlayerIds); diffScratch is reused to avoid per-call allocation.
    private readonly Dictionary<string, PhoneState> phones = new Dictionary<string, PhoneState>();
    private readonly List<string> diffScratch = new List<string>();

    /// <summary>First receipt that put the name in the tracked set.</summary>
    public event Action<string> PhoneAnnounced;
    /// <summary>The name was REMOVED (missing from a submission update, or Dispose).</summary>
    public event Action<string> PhoneRemoved;

    public PhoneMicLevelReceiver(RoomService roomService, Func<float> now, Func<bool> suppressLevels)
    {
        this.roomService = roomService;
        this.now = now;
        this.suppressLevels = suppressLevels;
    }

    public void Start()
    {
        if (handler != null) return;
        handler = OnMicLevelSubmissions;
        roomService?.SubscribeSubmissions("micLevel", handler);
    }

    public void Dispose()
    {
        if (handler != null)
        {
            roomService?.UnsubscribeSubmissions("micLevel", handler);
            handler = null;
        }
        // Tear down every tracked name through ONE path (immediate removals + PhoneRemoved).
        diffScratch.Clear();
        // Keys are copied before Clear so PhoneRemoved handlers see the set already empty and
        // can't disturb the enumeration.
        diffScratch.AddRange(phones.Keys);
        phones.Clear();
        foreach (string playerId in diffScratch) PhoneRemoved?.Invoke(playerId);
    }

    /// <inheritdoc/>
    /// <remarks>A direct dictionary probe, no scratch set, no LINQ.</remarks>
    public bool TryGetLevel(string playerId, out float level)
    {
        level = 0f;
        if (string.IsNullOrEmpty(playerId) || !phones.TryGetValue(playerId, out PhoneState state))
            return false; // name not tracked
        // Freshness counts from the last value change, not the last receipt; a phone re-sending
        // the same level and marker goes stale after 3.5 s, e.g. changed at t=10 reads 0 from
        // t=13.51.
        bool fresh = now() - state.ReceivedAt <= FreshSeconds;
        // Returns true even when the level is forced to 0: tracked-ness and audible level are
        // separate answers.
        level = fresh && !SuppressedNow() ? state.Level : 0f;
        return true;
    }

    /// <summary>True while level suppression is active.</summary>
    private bool SuppressedNow()
    {
        if (suppressLevels == null) return false;
        float t = now();
        // Calls sharing one now() value reuse the cached answer, so many players polled in one
        // frame cost one suppression check.
        if (t != suppressCheckedAt)
        {
            suppressCheckedAt = t;
            suppressCached = suppressLevels();
        }
        return suppressCached;
    }

    public bool IsAnnounced(string playerId) =>
        !string.IsNullOrEmpty(playerId) && phones.ContainsKey(playerId);

    /// <summary>
    /// A copy, so callers can enumerate while a submission update adds or prunes names.
    /// </summary>
    public IEnumerable<string> AnnouncedPlayerIds => new List<string>(phones.Keys);

    /// <param name="submissions">Bucket payload: submitter key → payload dictionary ("level", "at").</param>
    internal void OnMicLevelSubmissions(Dictionary<string, object> submissions)
    {
        float receivedAt = now();

        // Removals run before additions, so a name in the new payload is never pruned and
        // re-announced in the same update.
        diffScratch.Clear();
        foreach (string playerId in phones.Keys)
            if (submissions == null || !submissions.ContainsKey(playerId))
                diffScratch.Add(playerId); // key gone = that name's phone stopped sending
        foreach (string playerId in diffScratch)
        {
            phones.Remove(playerId);
            PhoneRemoved?.Invoke(playerId);
        }

        // null payload = the bucket was cleared — every name was pruned above.
        if (submissions == null) return;

        foreach (KeyValuePair<string, object> kv in submissions)
        {
            float level = ParseLevel(kv.Value);
            // The phone's publish time ("at") marks a fresh write even when the level repeats.
            double changeMarker = ParseChangeMarker(kv.Value);
            // Compares against the stored float and double exactly; any difference in either
            // counts as a new write.
            if (phones.TryGetValue(kv.Key, out PhoneState state))
            {
                if (state.ChangeMarker != changeMarker || state.Level != level)
                {
                    state.Level = level; // VALUE CHANGE: phone says so (marker) or the level itself flipped
                    state.ChangeMarker = changeMarker;
                    state.ReceivedAt = receivedAt; // refresh freshness
                }
                // else: pure re-send — same stamp, same value; freshness does not advance.
            }
            else
            {
                // A new key gets ReceivedAt = now, so it reads as fresh for FreshSeconds even if
                // the phone's "at" is old.
                phones[kv.Key] = new PhoneState { Level = level, ChangeMarker = changeMarker, ReceivedAt = receivedAt };
                PhoneAnnounced?.Invoke(kv.Key); // FIRST receipt for this name
            }
        }
    }

    /// <summary>Phone-side publish time ("at").  Missing/wrong type → 0.0.</summary>
    private static double ParseChangeMarker(object payload) =>
        payload is Dictionary<string, object> dict && dict.TryGetValue("at", out object raw)
            ? raw is double d ? d : raw is long l ? l : raw is float f ? f : raw is int i ? i : 0.0
            : 0.0;

    /// <summary>Payload "level" as a real clamped to [0,1]; non-dict / missing → 0.</summary>
    private static float ParseLevel(object payload) =>
        payload is Dictionary<string, object> dict && dict.TryGetValue("level", out object raw)
            ? raw is double d ? Mathf.Clamp01((float)d) : raw is long l ? Mathf.Clamp01(l) : raw is float f ? Mathf.Clamp01(f) : raw is int i ? Mathf.Clamp01(i) : 0f
            : 0f;

    private class PhoneState
    {
        public float Level;
        public float ReceivedAt;
        public double ChangeMarker; // parsed phone-side "at" (0 = absent)
    }
}
