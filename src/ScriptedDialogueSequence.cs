using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Syretec.Dungeon;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;
using Syretec;

/// <summary>
/// Walks the lines of a chat in order, showing each on the prompt box and holding it long
/// enough to read - scaled to the actual voice-over length when one plays. A permanent
/// sequence leaves its final line open for the caller.
/// Glides the camera onto `focusWorldPosition` (Dialogue zoom) for the whole sequence,
/// popping back to the map afterwards.
/// </summary>
public class ScriptedDialogueSequence
{
    const float SecondsPerCharacter = 0.05f;
    const float MinLineDelay = 2.5f;
    const float MaxLineDelay = 8f;
    const float VoiceSettleSeconds = 0.6f;

    // The dungeon's "dialogue" zoom profile.
    public const GridCameraController.FocusProfile SpeakerFocusProfile = GridCameraController.FocusProfile.Dialogue;
    static int occlusionHoldCounter;
    internal const float FailsafeGraceSeconds = 30f;
    static readonly Regex RichTextTagPattern = new Regex(@"<[^>]+>", RegexOptions.Compiled);

    #region World-hold tickets

    /// <summary>
    /// One running sequence's world-freeze claim. A sequence holds the player still for the
    /// whole chat and tracks its speaking visual. Unity skips the `finally` of a killed
    /// coroutine, so a leaked claim must free itself: <see cref="activeTickets"/> is pruned of
    /// claims past their failsafe deadline at every <see cref="IsAnyActive"/> read.
    /// </summary>
    internal sealed class SequenceTicket
    {
        public float ExpiresAtRealtime;
        public GridPlayerController Controller;
        public GridCharacterVisual SpeakerVisual;
    }

    static readonly List<SequenceTicket> activeTickets = new List<SequenceTicket>();

    /// <summary>
    /// Whether any sequence is running (talking, world held) once the self-healing prune has run.
    /// </summary>
    public static bool IsAnyActive
    {
        get
        {
            // Every read prunes expired tickets, so the occlusion fader's IsAnyActive callback
            // also drives the failsafe.
            PruneExpiredTickets(Time.realtimeSinceStartup);
            return activeTickets.Count > 0;
        }
    }

    /// <summary>Drops every ticket without running its cleanup.</summary>
    public static void ResetActiveSequences() => activeTickets.Clear();

    internal static SequenceTicket BeginSequenceTicket(float maxRealtimeSeconds, GridPlayerController controller, GridCharacterVisual initialSpeakerVisual)
    {
        var ticket = new SequenceTicket
        {
            ExpiresAtRealtime = Time.realtimeSinceStartup + maxRealtimeSeconds,
            Controller = controller,
            SpeakerVisual = initialSpeakerVisual
        };
        activeTickets.Add(ticket);
        if (controller != null)
        {
            controller.MovementPaused = true;
        }
        return ticket;
    }

    /// <summary>
    /// Releases one sequence's claims on the way out. The player unfreezes only when NO ticket
    /// still holds them. Idempotent (the ticket is removed first).
    /// </summary>
    internal static void EndSequenceTicket(SequenceTicket ticket)
    {
        // Remove returning false means the ticket was already ended or pruned. Returning here
        // keeps a second end call from unfreezing a controller another ticket holds.
        if (ticket == null || !activeTickets.Remove(ticket))
        {
            return;
        }
        // The ticket is already out of the list, so the scan inside sees only the other holders.
        ReleaseMovementUnlessHeld(ticket);
    }

    /// <summary>
    /// The sequence's failsafe: any ticket past its hard deadline died without its cleanup.
    /// Its speaker visual stops talking and its movement hold is freed.
    /// </summary>
    internal static void PruneExpiredTickets(float nowRealtime)
    {
        // Iterating backwards keeps indices valid while expired tickets are removed in place.
        for (int i = activeTickets.Count - 1; i >= 0; i--)
        {
            if (nowRealtime < activeTickets[i].ExpiresAtRealtime)
            {
                continue;
            }
            var leaked = activeTickets[i];
            // Removal comes before the release so that the release scan does not count the leaked
            // ticket as still holding the controller.
            activeTickets.RemoveAt(i);
            Debug.LogWarning("[ScriptedDialogueSequence] A sequence never completed (killed coroutines skip their finally) — failsafe releasing its world hold");
            if (leaked.SpeakerVisual != null)
            {
                leaked.SpeakerVisual.StopTalking();
            }
            ReleaseMovementUnlessHeld(leaked);
        }
    }

    static void ReleaseMovementUnlessHeld(SequenceTicket closing)
    {
        if (closing.Controller == null)
        {
            return;
        }
        for (int i = 0; i < activeTickets.Count; i++)
        {
            // Another live ticket on the same controller still needs the player frozen, so the
            // release is left to whichever ticket ends last.
            if (ReferenceEquals(activeTickets[i].Controller, closing.Controller))
            {
                return;
            }
        }
        closing.Controller.MovementPaused = false;
    }
    #endregion

    /// <summary>
    /// Resolves the visual of a room object by its room-file id, falling back to nothing when
    /// the room has no such character visual - then the speaker talks without being
    /// mouth-animated.
    /// </summary>
    static GridCharacterVisual TryResolveSpeaker(GridExplorationContext context, string speakerRoomObjectId)
    {
        if (string.IsNullOrEmpty(speakerRoomObjectId) || context?.GridManager == null)
        {
            return null;
        }
        if (context.GridManager.CharacterVisuals.TryGetSpeakerVisual(speakerRoomObjectId, out var visual))
        {
            return visual;
        }
        Debug.LogWarning($"[ScriptedDialogueSequence] No room character visual for '{speakerRoomObjectId}'");
        return null;
    }

    /// <summary>Hold time (seconds) for one already-resolved line; drives the talking
    /// animation's length for the whole line. With voice the line holds longer than the clip
    /// (the player still reads after the voice ends); without voice an explicit delay wins,
    /// otherwise it holds proportionally to its length, clamped.</summary>
    public static float LineHoldSeconds(string line, float voiceSeconds, float delayPerLine = 0f)
    {
        if (voiceSeconds > 0f)
        {
            // A voiced line holds for clip plus settle time, but never less than the explicit
            // delay or the minimum: a 1.2 s clip gives max(1.8, 2.5) = 2.5 s, a 4 s clip gives 4.6
            // s.
            return Mathf.Max(voiceSeconds + VoiceSettleSeconds, Mathf.Max(delayPerLine, MinLineDelay));
        }
        if (delayPerLine > 0f)
        {
            return delayPerLine;
        }
        // Rich-text tags are stripped first so markup does not lengthen the hold. 30 visible
        // characters give 30 * 0.05 + 1.5 = 3.0 s; anything past 130 characters caps at 8 s, and
        // an empty or null line gets the 2.5 s floor.
        return Mathf.Clamp(RichTextTagPattern.Replace(line ?? string.Empty, string.Empty).Length * SecondsPerCharacter + 1.5f, MinLineDelay, MaxLineDelay);
    }

    /// <summary>
    /// Walks `lineKeys` (translation keys) in order, one line at a time, on the prompt box, voice-over
    /// first through DialogueVoiceover when the line can be voiced, holding each line for its voice
    /// length (or, with voice off, a beat scaled to the line length, or an explicit `delayPerLine`).
    /// </summary>
    public static IEnumerator Play(List<string> lineKeys, GridExplorationContext context, string npcNameKey = null,
        Vector3? focusWorldPosition = null, float delayPerLine = 0f, string speakerRoomObjectId = null,
        string tongueId = null, bool permanent = false, GridCameraController.FocusProfile focusProfile = GridCameraController.FocusProfile.Dialogue,
        bool animateSpeaker = true)
    {
        if (lineKeys == null || lineKeys.Count == 0)
        {
            yield break;
        }
        var lines = new List<ScriptedLine>(lineKeys.Count);
        foreach (var key in lineKeys)
        {
            lines.Add(ScriptedLine.FromKey(key));
        }
        yield return Play(lines, context, npcNameKey, focusWorldPosition, delayPerLine, speakerRoomObjectId, tongueId, permanent, focusProfile, animateSpeaker);
    }

    /// <summary>
    /// The ordered event stream: walks `lines` in order. Each line may carry
    /// its own setup `Cue`, `SpeakerNameKey` and `SpeakerRoomObjectId` overrides; a line without
    /// overrides inherits the sequence-wide `npcNameKey` and `speakerRoomObjectId`. `tongueId`
    /// switches to the tongue variant: the prompt shows the composed tongue line and its sound
    /// effect plays with it.
    /// </summary>
    public static IEnumerator Play(List<ScriptedLine> lines, GridExplorationContext context, string npcNameKey = null,
        Vector3? focusWorldPosition = null, float delayPerLine = 0f, string speakerRoomObjectId = null,
        string tongueId = null, bool permanent = false, GridCameraController.FocusProfile focusProfile = GridCameraController.FocusProfile.Dialogue,
        bool animateSpeaker = true)
    {
        if (lines == null || lines.Count == 0)
        {
            yield break;
        }

        GridCharacterVisual speakerVisual = TryResolveSpeaker(context, speakerRoomObjectId);
        GridCharacterVisual previousSpeaker = null;
        bool cameraFocusedSpeaker = false;
        bool cameraGlided = false;
        bool retainVoiceover = false;
        // The permanent early exit must key off the last non-null line, because trailing null
        // entries are skipped and would otherwise never trigger it.
        int lastLineIndex = lines.FindLastIndex(l => l != null);
        // The dungeon's dialogue occlusion: the camera glide below tucks toward the speaker, so
        // walls drawn between it and the speaker would hide them - fade such meshes out until
        // the chat ends.
        GridDialogueOcclusionFader occlusionFader = context.GridManager != null ? context.GridManager.OcclusionFader : null;
        // The counter gives each run its own hold id, so overlapping sequences release only their
        // own occlusion hold.
        string occlusionHoldId = $"scripted-sequence-{++occlusionHoldCounter}";
        List<string> occlusionKeepIds = null;
        if (occlusionFader != null)
        {
            occlusionKeepIds = new List<string>();
            if (!string.IsNullOrEmpty(speakerRoomObjectId))
            {
                occlusionKeepIds.Add(speakerRoomObjectId);
            }
            foreach (var scriptedLine in lines)
            {
                if (!string.IsNullOrEmpty(scriptedLine?.SpeakerRoomObjectId))
                {
                    occlusionKeepIds.Add(scriptedLine.SpeakerRoomObjectId);
                }
            }
        }
        // Claim the world a touch longer than any hold the loop can schedule; the whole
        // sequence holds the player still.
        float sequenceBudget = lines.Count * Mathf.Max(delayPerLine, MaxLineDelay) + FailsafeGraceSeconds;
        // The ticket is claimed before the try, so the finally always has a ticket to end.
        // Movement freezes here, before any yield.
        var sequenceTicket = BeginSequenceTicket(sequenceBudget, context.PlayerController, animateSpeaker ? speakerVisual : null);
        try
        {
            if (focusWorldPosition.HasValue && context.CameraController != null)
            {
                context.CameraController.SetFocusOnWorldPosition(focusWorldPosition.Value, true, focusProfile);
                cameraGlided = true;
                occlusionFader?.FadeAroundWorldPosition(occlusionHoldId, focusWorldPosition.Value, occlusionKeepIds,
                    () => IsAnyActive, sequenceBudget);
            }

            for (int i = 0; i < lines.Count; i++)
            {
                var scriptedLine = lines[i];
                if (scriptedLine == null)
                {
                    continue;
                }
                scriptedLine.Cue?.Invoke();

                string textKey = scriptedLine.Resolve();
                string speakerNameKey = scriptedLine.SpeakerNameKey ?? npcNameKey;
                var resolvedSpeakerName = !string.IsNullOrEmpty(speakerNameKey)
                    ? Syretec.Localization.T(speakerNameKey)
                    : null;
                string WithSpeaker(string text) => resolvedSpeakerName != null
                    ? GridDialogueManager.SpeakerLine(resolvedSpeakerName, text)
                    : text;
                string lineSpeakerRoomId = scriptedLine.SpeakerRoomObjectId ?? speakerRoomObjectId;
                GridCharacterVisual lineSpeakerVisual = scriptedLine.SpeakerRoomObjectId != null
                    ? TryResolveSpeaker(context, scriptedLine.SpeakerRoomObjectId)
                    : speakerVisual;
                GridCharacterVisual currentSpeaker = animateSpeaker ? lineSpeakerVisual : null;
                // Talking stops only when the speaker changes; a run of lines by the same speaker
                // keeps one continuous animation.
                if (!ReferenceEquals(previousSpeaker, currentSpeaker))
                {
                    previousSpeaker?.StopTalking();
                }
                previousSpeaker = currentSpeaker;
                // The ticket tracks the current speaker so that a pruned, leaked sequence silences
                // the right visual.
                sequenceTicket.SpeakerVisual = currentSpeaker;

                if (scriptedLine.SpeakerRoomObjectId != null && lineSpeakerVisual != null && context.CameraController != null)
                {
                    context.CameraController.SetFocusOnTransform(lineSpeakerVisual.transform, true, focusProfile);
                    cameraFocusedSpeaker = true;
                    cameraGlided = true;
                    occlusionFader?.FadeAroundSpeaker(occlusionHoldId, scriptedLine.SpeakerRoomObjectId, occlusionKeepIds, () => IsAnyActive, sequenceBudget);
                }

                // Voice first: show the line, let the clip run, read behind it. A line that
                // can't be voiced plays silently.
                var speechStage = context.UIManager != null && context.UIManager.promptUIHandler != null
                    ? context.UIManager.promptUIHandler.SpeechStage
                    : null;
                // Settling runs once per camera move. The flag is cleared here and set again only
                // when a later line refocuses the camera.
                if (cameraGlided && speechStage != null && !string.IsNullOrEmpty(lineSpeakerRoomId) && resolvedSpeakerName != null)
                {
                    // Clearing the flag before yielding means a sequence stopped during settling
                    // does not settle again on the same move.
                    cameraGlided = false;
                    yield return Syretec.Dungeon.GridSpeechStage.SettleAfterCameraMove(speechStage, lineSpeakerRoomId);
                }
                // The voice starts before the line shows; the text loop sound plays only for
                // unvoiced lines.
                float voiceSeconds = DialogueVoiceover.CanVoice(scriptedLine, tongueId)
                    ? DialogueVoiceover.Play(scriptedLine.Key)
                    : 0f;

                var tongueLine = Syretec.TongueLineComposer.Compose(textKey, tongueId);
                string firebaseText;
                if (tongueLine == null)
                {
                    firebaseText = WithSpeaker(textKey);
                    context.Game.UpdateFirebasePrompt(firebaseText);
                    // The text loop sound plays only for a named speaker with no voice; a voiced
                    // line would double up audio.
                    context.UIManager?.ShowPrompt(textKey, true, policy: Syretec.ReadingPrompt.PromptHeightPolicy.Compact, speakerName: resolvedSpeakerName, revealLoopSoundKey: resolvedSpeakerName != null && voiceSeconds <= 0f ? Syretec.Dungeon.SoundEffectDungeon.TextLoop.ToSoundEffectKey() : null, speakerId: lineSpeakerRoomId);
                }
                else
                {
                    // Tongue variant: the player reads the warped line while the authored text is
                    // what's voiced; the line's sound effect plays with it.
                    firebaseText = WithSpeaker(tongueLine.DisplayText);
                    context.Game.UpdateFirebasePromptInTongue(WithSpeaker(tongueLine.GarbledText), tongueLine.TongueId, WithSpeaker(textKey));
                    context.UIManager?.ShowPrompt(tongueLine.DisplayText, true, policy: Syretec.ReadingPrompt.PromptHeightPolicy.Compact, speakerName: resolvedSpeakerName, speakerId: lineSpeakerRoomId);
                    if (!string.IsNullOrEmpty(tongueLine.SfxKey))
                    {
                        SoundEffectManager.Instance?.PlaySound(tongueLine.SfxKey);
                    }
                }
                Debug.Log($"[ScriptedDialogueSequence] {firebaseText}");

                if (permanent && i == lastLineIndex)
                {
                    // Hold the final line and leave its voice-over running; the prompt stays
                    // open for the caller.
                    retainVoiceover = true;
                    // Breaking out skips the hold, the prompt hide and the return to map centre,
                    // so a permanent sequence leaves the camera and prompt as they are. The
                    // finally still unfreezes the player.
                    break;
                }
                float holdSeconds = LineHoldSeconds(textKey, voiceSeconds, delayPerLine);
                currentSpeaker?.PlayTalkingForDuration(holdSeconds);
                yield return new WaitForSeconds(holdSeconds);
            }

            if (!permanent)
            {
                context.UIManager?.HidePrompt();
            }
            // The camera returns to the map only if this sequence moved it.
            if (!permanent && (focusWorldPosition.HasValue || cameraFocusedSpeaker) && context.CameraController != null)
            {
                context.CameraController.SetFocusOnMapCenter();
            }
        }
        finally
        {
            // On normal completion or an exception the finally releases everything. A killed
            // coroutine skips it, and the ticket failsafe covers that case.
            RetireDialog();
        }

        void RetireDialog()
        {
            previousSpeaker?.StopTalking();
            // A permanent sequence's last line keeps its voice running after the sequence ends.
            if (!retainVoiceover)
            {
                DialogueVoiceover.Stop();
            }
            occlusionFader?.ReleaseHold(occlusionHoldId);
            EndSequenceTicket(sequenceTicket);
        }
    }
}
