using System;
using System.Collections;
using Syretec;
using UnityEngine;

/// <summary>
/// Tracks the room's skip-intro votes and ends narration once enough humans have voted.
/// </summary>
public class IntroSkipVoteMonitor {
    private readonly RoomService roomService;
    private Action onSkipRequested;
    private bool active;
    /// <summary>
    /// Stays set across Begin and End calls, so once a skip is granted it covers all later
    /// narration too.
    /// </summary>
    public bool SkipRequested { get; private set; }

    public IntroSkipVoteMonitor(RoomService roomService) {
        this.roomService = roomService;
    }

    public void Begin(Action onSkipRequested = null) {
        this.onSkipRequested = onSkipRequested;
        // Votes already past the threshold at activation count like a live one.
        if (!SkipRequested && MeetsThreshold()) {
            SkipRequested = true;
        }
        // Guarded so repeated Begin calls subscribe to player changes only once.
        if (!active) {
            active = true;
            roomService.PlayersChanged += OnPlayersChanged;
        }
        roomService.SetValue("skipIntroAvailable", !SkipRequested);
        if (SkipRequested) {
            this.onSkipRequested?.Invoke();
        }
    }

    public void End() {
        if (active) {
            active = false;
            roomService.PlayersChanged -= OnPlayersChanged;
        }
        onSkipRequested = null;
        // Clears only the callback and the room flag; SkipRequested stays set.
        roomService.SetValue("skipIntroAvailable", false);
    }

    // Prepares all lines up front, then speaks them in turn; only the last one hides the narrator at its end.
    public IEnumerator SpeakLines(NarratorManager narrator, params NarratorDialogue[] lines) {
        PrepareLines(narrator, lines);
        for (int i = 0; i < lines.Length; i++) {
            yield return Speak(narrator, lines[i], hideAtEnd: i == lines.Length - 1);
        }
    }

    // Hands the lines to the narrator ahead of time unless a skip is already in.
    public void PrepareLines(NarratorManager narrator, params NarratorDialogue[] lines) {
        if (SkipRequested) {
            return;
        }
        narrator.PrepareLines(lines);
    }

    // Speaks the line in its own coroutine so a skip can end the wait immediately and interrupt the narrator.
    public IEnumerator Speak(NarratorManager narrator, NarratorDialogue dialogue, bool hideAtEnd) {
        if (SkipRequested) {
            yield break;
        }
        bool finished = false;
        narrator.StartCoroutine(RunLine(narrator, dialogue, hideAtEnd, () => finished = true));
        while (!finished && !SkipRequested) {
            yield return null;
        }
        // The narrator is interrupted only when the skip cut the line short.
        if (!finished) {
            narrator.Interrupt();
        }
    }

    private static IEnumerator RunLine(NarratorManager narrator, NarratorDialogue dialogue, bool hideAtEnd, Action onFinished) {
        yield return narrator.SpeakDialogue(dialogue, hideAtEnd: hideAtEnd);
        onFinished();
    }

    // Raised when the room's players change; once the threshold is met the narration is fast-forwarded.
    private void OnPlayersChanged() {
        if (SkipRequested || !MeetsThreshold()) {
            return;
        }
        Debug.Log("[IntroSkipVoteMonitor] Skip threshold met; fast-forwarding intro narration");
        SkipRequested = true;
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey());
        roomService.SetValue("skipIntroAvailable", false);
        onSkipRequested?.Invoke();
    }

    // Half of the human players must vote to skip; with no humans present there is no skip.
    private bool MeetsThreshold() {
        var players = roomService.Players;
        // CPU players neither count toward the threshold nor make one possible alone.
        int humans = CpuPlayers.HumanCount(players);
        if (humans == 0) {
            return false;
        }
        // Only human votes are counted, keyed like HumanCount.
        int votes = System.Linq.Enumerable.Count(players, kv => kv.Value.SkipIntro && !CpuPlayers.IsCpu(kv.Key));
        // Rounds up: with 3 humans 2 votes are needed, and with 1 human 1 vote is needed.
        int required = Mathf.CeilToInt(humans * 0.5f);
        return votes >= required;
    }
}
