using System.Collections.Generic;

/// <summary>
/// Cinematic mode's camera brain, stripped to pure logic so it can be unit-tested without a
/// GameObject: it tracks which characters are talking and decides what the virtual camera
/// should frame — one speaker (closeup), two talking at once (a two-shot),
/// or a crowd that needs a wide overview.
/// <para>
/// Feed it per-character loudness levels each frame and it tracks who is speaking, then
/// steers a shot plan with hysteresis so it never flickers between speakers.
/// </para>
/// </summary>
public partial class CinematicShotPlanner
{
    /// <summary>What the shot should frame on.</summary>
    public enum ShotKind { None, Closeup, GroupShot, Overview }

    /// <summary>The planner's current decision: a shot kind and, for the two speaking kinds, whose ids are framed (empty otherwise).</summary>
    public readonly partial struct ShotPlan
    {
        public ShotKind Kind { get; }
        public IReadOnlyList<string> Subjects { get; }
    }

    /// <summary>Loudness a sample must exceed to count toward speech.</summary>
    public const float NoiseGateLevel = 0.2f;

    /// <summary>Seconds of continuous above-gate loudness before a character counts as speaking.</summary>
    public const float SpeechStartSeconds = 0.25f;

    /// <summary>Seconds of silence before a speaking character stops counting.</summary>
    public const float SpeechEndSeconds = 1f;

    /// <summary>Seconds of two-plus loud speakers before framing them both instead of just the loudest.</summary>
    public const float GroupShotOverlapSeconds = 2f;

    /// <summary>A second speaker joins the group only if their loudness is at least this fraction of the loudest's.</summary>
    public const float QuietSpeakerRatio = 0.6f;

    /// <summary>At least this many loud speakers forces an overview rather than a group shot.</summary>
    public const int CrowdOverviewMinSpeakers = 3;

    /// <summary>Minimum seconds a shot holds constant after a change before the plan may change again (the first plan is exempt).</summary>
    public const float MinShotHoldSeconds = 1.1f;

    /// <summary>The conversation-pair detector only counts cuts inside this window — a slow chat doesn't count as rapid-fire.</summary>
    public const float ConversationWindowSeconds = 10f;

    /// <summary>Consecutive alternating closeup cuts within the window — the A→B→A shape — start an overview beat.</summary>
    public const int ConversationAlternations = 3;

    public const int OverviewEveryNthCut = 3;

    /// <summary>Seconds one overview beat holds before normal planning resumes.</summary>
    public const float OverviewHoldSeconds = 2.2f;

    /// <summary>
    /// Time constant for the exponential loudness smoothing in UpdateOneSpeaker.
    /// </summary>
    private const float LoudnessSmoothingSeconds = 0.8f;
    private const float SpeakerPruneSeconds = 30f;

    // speaker id -> state for everyone heard recently; entries age out via SpeakerPruneSeconds.
    private readonly Dictionary<string, SpeakerState> speakers = new Dictionary<string, SpeakerState>();
    /// <summary>
    /// Scratch lists are cleared and refilled on each call, so the planner is not safe to use from
    /// several threads at once.
    /// </summary>
    private readonly List<string> speakingIds = new List<string>();
    private readonly List<string> candidateIds = new List<string>();
    private readonly List<string> pruneScratch = new List<string>();

    // the committed plan currently on screen; planChangedAt starts far enough in the past that
    // the first real plan (closeup of the first speaker) is never delayed by the hold time.
    private CinematicShotPlanner.ShotKind currentKind = CinematicShotPlanner.ShotKind.None;
    private List<string> currentSubjects = new List<string>();
    /// <summary>
    /// Negative infinity makes now - planChangedAt infinite, so the hold check never blocks the
    /// first plan.
    /// </summary>
    private float planChangedAt = float.NegativeInfinity;
    private float lastTickAt = float.NegativeInfinity;
    /// <summary>
    /// -1 means no overlap is building; otherwise it holds the time two or more candidates first
    /// appeared together.
    /// </summary>
    private float groupOverlapSince = -1f;

    // scratch for building a desired subject list without a per-call allocation
    private readonly List<string> desiredScratch = new List<string>();

    // Conversation pair detector
    // sliding record of recent committed closeup cuts: (subject, gameTime), pruned by
    // ConversationWindowSeconds. the cut count resets every time an overview beat plays.
    private readonly List<(string subject, float time)> closeupCuts = new List<(string subject, float time)>();
    /// <summary>
    /// -1 means no overview beat; the beat holds while now is below this.
    /// </summary>
    private float overviewUntil = -1f;
    private string lastCloseupSubject;
    private int conversationCutCount;

    /// <summary>Clears all speakers, the current plan, and detector state back to a fresh start (e.g. a new Cinematic session).</summary>
    public void Reset()
    {
        speakers.Clear();
        closeupCuts.Clear();
        currentKind = CinematicShotPlanner.ShotKind.None;
        currentSubjects.Clear();
        planChangedAt = float.NegativeInfinity;
        lastTickAt = float.NegativeInfinity;
        groupOverlapSince = -1f;
        lastCloseupSubject = null;
        conversationCutCount = 0;
        overviewUntil = -1f;
    }

    // Feeds one frame's measured loudness for everyone the feeders know about and returns the
    // shot plan to apply this frame. delta drives the speaker-state machine (how long someone has
    // been above the gate / silent), computed internally from now.
    /// <summary>Advances the planner one frame from the current clock and measured loudness map, returning the shot to apply (<see cref="ShotKind.None"/> when nobody is talking).</summary>
    public CinematicShotPlanner.ShotPlan Tick(float now, Dictionary<string, float> levels)
    {
        // Delta is clamped to 0..SpeechStartSeconds so a long pause or a clock going backwards
        // cannot blow up the smoothing. The first tick uses 0.
        float delta = (lastTickAt > float.NegativeInfinity) ? System.Math.Clamp(now - lastTickAt, 0f, SpeechStartSeconds) : 0f;
        lastTickAt = now;

        UpdateSpeakerStates(now, delta, levels);

        (CinematicShotPlanner.ShotKind kind, List<string> subjects) = ComputeDesiredShot(now);
        CommitPlan(now, kind, subjects);

        // The current subject list is replaced in ApplyPlan, never changed in place, so a returned
        // plan keeps the subjects it was given.
        return new CinematicShotPlanner.ShotPlan(currentKind, currentSubjects);
    }

    private void UpdateSpeakerStates(float now, float delta, Dictionary<string, float> levels)
    {
        // Every id this frame's levels mention is active; everyone else decays to silence —
        // and ages out once they've been quiet for SpeakerPruneSeconds.
        foreach (KeyValuePair<string, float> kvp in levels)
        {
            if (!speakers.TryGetValue(kvp.Key, out SpeakerState state))
            {
                state = new SpeakerState();
                speakers[kvp.Key] = state;
            }

            UpdateOneSpeaker(state, now, delta, kvp.Value);
        }

        pruneScratch.Clear();
        foreach (KeyValuePair<string, SpeakerState> kvp in speakers)
        {
            // Ids missing from this frame's map are fed level 0, so they fall silent just like a
            // quiet sample would.
            if (!levels.ContainsKey(kvp.Key))
            {
                UpdateOneSpeaker(kvp.Value, now, delta, 0f);
            }

            // A speaker must have stopped Speaking and been above the gate last over
            // SpeakerPruneSeconds ago. An id never heard above the gate keeps LastAboveGateAt at
            // -1 and is pruned once now passes 29.
            if (!kvp.Value.Speaking && now - kvp.Value.LastAboveGateAt > SpeakerPruneSeconds)
            {
                pruneScratch.Add(kvp.Key);
            }
        }

        foreach (string id in pruneScratch)
        {
            // Removal happens after the loop because the dictionary cannot change while it is
            // enumerated.
            speakers.Remove(id);
        }
    }

    private void UpdateOneSpeaker(SpeakerState state, float now, float delta, float level)
    {
        if (level > NoiseGateLevel)
        {
            if (state.AboveGateSince < 0f)
            {
                state.AboveGateSince = now;
                // On the first loud sample, loudness jumps up to at least that level. Otherwise
                // the smoothing would start from 0 with alpha 0 on a zero delta.
                state.Loudness = System.Math.Max(state.Loudness, level);
            }

            state.LastAboveGateAt = now;

            // Example: delta 0.1 gives alpha 1 - e^(-0.125) ≈ 0.118, so loudness moves about 12%
            // toward the sample.
            float smoothingAlpha = delta > 0f ? 1f - (float)System.Math.Exp(-delta / LoudnessSmoothingSeconds) : 0f;
            state.Loudness += (level - state.Loudness) * smoothingAlpha;

            if (!state.Speaking && now - state.AboveGateSince >= SpeechStartSeconds)
            {
                state.Speaking = true;
            }
        }
        else
        {
            // Any sample at or below the gate restarts the speech-start timer, so the 0.25 s of
            // loudness must be continuous.
            state.AboveGateSince = -1f;

            if (state.Speaking && now - state.LastAboveGateAt >= SpeechEndSeconds)
            {
                state.Speaking = false;
                // Loudness goes back to 0 only when speech ends; quiet gaps shorter than
                // SpeechEndSeconds keep it.
                state.Loudness = 0f;
            }
        }
    }

    // ---- who to frame ----

    // the rule the product wants: the single loudest character gets the closeup; a second
    // one who's nearly as loud — after GroupShotOverlapSeconds — joins them in a group shot; three
    // or more (possibly including the loudest) is too much for one frame, so it goes wide.
    // groupOverlapSince resets the instant loud speakers drop back below two — it has to be a build-up,
    // not memory of a past overlap.

    private (CinematicShotPlanner.ShotKind kind, List<string> subjects) ComputeDesiredShot(float now)
    {
        speakingIds.Clear();
        foreach (KeyValuePair<string, SpeakerState> kvp in speakers)
        {
            if (kvp.Value.Speaking) speakingIds.Add(kvp.Key);
        }

        if (speakingIds.Count == 0)
        {
            groupOverlapSince = -1f;
            return (CinematicShotPlanner.ShotKind.None, null);
        }

        // the loudest speaker, with ties broken by lexicographically-smallest id so the pick is deterministic
        string loudestId = null;
        // -1 is below any smoothed loudness, so the first speaking id always becomes the loudest.
        float loudestLevel = -1f;
        foreach (string id in speakingIds)
        {
            float level = speakers[id].Loudness;
            if (level > loudestLevel || (level == loudestLevel && System.String.CompareOrdinal(id, loudestId) < 0))
            {
                loudestLevel = level;
                loudestId = id;
            }
        }

        candidateIds.Clear();
        foreach (string id in speakingIds)
        {
            // The loudest speaker always passes its own ratio check, so a candidate count of 2 or
            // more means at least one other loud speaker.
            if (speakers[id].Loudness >= QuietSpeakerRatio * loudestLevel) candidateIds.Add(id);
        }

        // candidateIds is built in speakingIds order (a Dictionary's), so the group's subjects
        // are sorted into a fixed order — a stable output is friendlier to tests.
        if (candidateIds.Count >= 2)
        {
            if (groupOverlapSince < 0f) groupOverlapSince = now;

            if (now - groupOverlapSince >= GroupShotOverlapSeconds)
            {
                if (candidateIds.Count >= CrowdOverviewMinSpeakers)
                {
                    // Three or more candidates also wait out the overlap time, showing a closeup
                    // of the loudest until then.
                    return (CinematicShotPlanner.ShotKind.Overview, null);
                }

                desiredScratch.Clear();
                desiredScratch.AddRange(candidateIds);
                desiredScratch.Sort(System.StringComparer.Ordinal);
                // The returned list is reused scratch. ApplyPlan copies it before storing.
                return (CinematicShotPlanner.ShotKind.GroupShot, desiredScratch);
            }
        }
        else
        {
            // A single candidate clears the build-up even if a second one comes back on the next
            // frame.
            groupOverlapSince = -1f;
        }

        desiredScratch.Clear();
        desiredScratch.Add(loudestId);
        return (CinematicShotPlanner.ShotKind.Closeup, desiredScratch);
    }

    // ---- commit with hysteresis ----

    // Only commits a plan that's actually different AND has been held for MinShotHoldSeconds —
    // unless the shot is currently a deliberate overview beat (see ApplyPlan's callers).

    private void CommitPlan(float now, CinematicShotPlanner.ShotKind desiredKind, List<string> desiredSubjects)
    {
        // a deliberate overview beat holds while anyone is still speaking.
        if (currentKind == CinematicShotPlanner.ShotKind.Overview && now < overviewUntil && desiredKind != CinematicShotPlanner.ShotKind.None)
        {
            // A plan of None ends the beat early; any other desired shot waits until
            // overviewUntil.
            return;
        }

        bool subjectsChanged = !SubjectsEqual(currentSubjects, desiredSubjects);
        // An unchanged plan does not reset planChangedAt, so the hold timer keeps counting from
        // the last real change.
        if (desiredKind == currentKind && !subjectsChanged) return;

        // an empty screen has no actor to rush, so only the very first real plan skips the hold time —
        // it opens on the first speaker already talking instead of holding a blank frame.
        // After that every change waits out MinShotHoldSeconds (or triggers a beat instead).
        if (currentKind != CinematicShotPlanner.ShotKind.None && now - planChangedAt < MinShotHoldSeconds)
        {
            // Blocked changes are dropped, not queued; the desired shot is worked out again on the
            // next tick.
            return;
        }

        // Only closeups feed the conversation detector. Group and overview shots bypass it.
        if (desiredKind == CinematicShotPlanner.ShotKind.Closeup && TryBeginOverviewBeat(now, desiredSubjects[0]))
        {
            return;
        }

        ApplyPlan(now, desiredKind, desiredSubjects);
    }

    // runs when a closeup is about to be committed —
    // every closeup subject change is recorded into the sliding window
    // whether or not it ends up triggering a beat, so a conversation's own cuts count too.

    private bool TryBeginOverviewBeat(float now, string subject)
    {
        // The first closeup, or a repeat of the same subject, only updates lastCloseupSubject and
        // is not recorded as a cut.
        if (lastCloseupSubject == null || subject == lastCloseupSubject)
        {
            lastCloseupSubject = subject;
            return false;
        }

        closeupCuts.RemoveAll(cut => now - cut.time > ConversationWindowSeconds);
        closeupCuts.Add((subject, now));
        lastCloseupSubject = subject;

        // conversation pair: three alternating cuts in the window — the A→B→A shape, or its
        // mirror B→A→B, both detected by the (x, y, x) pattern check below.

        if (IsAlternatingPair())
        {
            // Each cut that completes an x,y,x pattern adds one. The beat fires on the third such
            // cut and the count goes back to 0.
            conversationCutCount++;

            if (conversationCutCount >= ConversationAlternations)
            {
                conversationCutCount = 0;
                overviewUntil = now + OverviewHoldSeconds;
                ApplyPlan(now, CinematicShotPlanner.ShotKind.Overview, null);
                return true;
            }
        }
        else
        {
            // Starts at 1 because this cut may be the start of a new alternation.
            conversationCutCount = 1; // this cut just started a fresh candidate pair
        }

        return false;
    }

    private bool IsAlternatingPair()
    {
        if (closeupCuts.Count < ConversationAlternations) return false;
        int n = closeupCuts.Count;
        string last = closeupCuts[n - 1].subject;
        string middle = closeupCuts[n - 2].subject;
        string first = closeupCuts[n - 3].subject;
        // Needs the last three cuts to be distinct neighbours with the ends equal, e.g. A,B,A.
        // A,B,C fails.
        return last != middle && middle != first && last == first;
    }

    private void ApplyPlan(float now, CinematicShotPlanner.ShotKind kind, List<string> subjects)
    {
        currentKind = kind;
        // Copied so later changes to the caller's scratch list cannot change the committed plan. A
        // null list becomes empty.
        currentSubjects = (subjects != null) ? new List<string>(subjects) : new List<string>();
        planChangedAt = now;
    }

    private static bool SubjectsEqual(List<string> current, List<string> desired)
    {
        // A null list counts as empty, so None with null subjects equals a plan with an empty
        // list.
        int currentCount = current?.Count ?? 0;
        int desiredCount = desired?.Count ?? 0;
        if (currentCount != desiredCount) return false;

        for (int i = 0; i < currentCount; i++)
        {
            // Order matters, which is why group subjects are sorted before they are compared.
            if (current[i] != desired[i]) return false;
        }

        return true;
    }

    private class SpeakerState
    {
        public bool Speaking;
        public float Loudness;
        /// <summary>
        /// -1 marks never above the gate. The prune check also reads it as long ago.
        /// </summary>
        public float AboveGateSince = -1f;
        public float LastAboveGateAt = -1f;
    }
}
