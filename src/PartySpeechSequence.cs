/*
 * Walks a list of (player, line) pairs, focusing the camera on each speaker and fading occluders
 * around them. Each line is shown as a bubble or, when the bubble reports it was not shown, in the
 * prompt box. One scripted-dialogue ticket spans the whole run. The local Release function in the
 * finally block stops talking, dismisses any bubble, drops the last fade hold and ends the ticket,
 * however the loop exits. Lines that are blank, or whose player has no visual, are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using Syretec.Dungeon;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;
using Syretec;

// Plays party members' lines one at a time, each as a speech bubble or, when no bubble
// is shown, in the prompt box.
public static class PartySpeechSequence
{
    // Reading pause after a line's bubble finishes typing.
    public const float ReadSeconds = 2.5f;
    // Caps so a line that never finishes cannot hold the round up.
    public const float MaxTypingSeconds = 15f;
    public const float MaxPlacingSeconds = 3f;

    /// <summary>
    /// The counter is shared across all runs, so each fade hold gets a distinct name even across
    /// successive sequences.
    /// </summary>
    static int holdCounter;

    public static IEnumerator Play(GridExplorationContext context, IReadOnlyList<(string playerId, string line)> lines)
    {
        if (context == null || lines == null || lines.Count == 0)
        {
            yield break;
        }

        var clip = context.PlayerController;
        // This is the budget for the whole ticket and for each fade hold: every line's worst case
        // plus 30 seconds. For example, 2 lines give 2 x 20.5 + 30 = 71 seconds.
        var sequenceSeconds = lines.Count * (MaxTypingSeconds + ReadSeconds + MaxPlacingSeconds) + 30f;
        var sequenceTicket = ScriptedDialogueSequence.BeginSequenceTicket(sequenceSeconds, clip, null);
        var occlusionFader = context.GridManager != null ? context.GridManager.OcclusionFader : null;
        var speech = context.Speech;
        var loopKey = SoundEffectDungeon.TextLoop.ToSoundEffectKey();
        string activeHold = null;
        string bubbleOwner = null;
        GridCharacterVisual heldVisual = null;
        // This is set once any line reaches the camera step, so the view returns to the map centre
        // only if a speaker was focused.
        var camera = false;

        void Release()
        {
            if (heldVisual != null)
            {
                heldVisual.StopTalking();
            }

            if (bubbleOwner != null)
            {
                speech?.Dismiss(bubbleOwner);
            }

            if (activeHold != null)
            {
                occlusionFader?.ReleaseHold(activeHold);
            }

            ScriptedDialogueSequence.EndSequenceTicket(sequenceTicket);
        }

        try
        {
            context.UIManager?.HidePrompt();

            foreach (var (playerId, text) in lines)
            {
                if (string.IsNullOrWhiteSpace(text) || !TryGetPlayerVisual(context, playerId, out var visual))
                {
                    continue;
                }

                if (context.CameraController != null)
                {
                    context.CameraController.SetFocusOnTransform(visual.transform, true, GridCameraController.FocusProfile.Dialogue);
                }

                camera = true;

                var hold = $"party-speech-{++holdCounter}";
                occlusionFader?.FadeAroundSpeaker(hold, playerId,
                    stillNeeded: () => ScriptedDialogueSequence.IsAnyActive, maxHoldRealtimeSeconds: sequenceSeconds);
                // The previous speaker's hold is released once the new one is in place.
                if (activeHold != null)
                {
                    occlusionFader?.ReleaseHold(activeHold);
                }

                activeHold = hold;

                // placed has three states: null while waiting for SpeakAloud's callback, true if
                // the bubble was shown, and false if not. With no speech service it starts as
                // false, so the wait below is skipped and the prompt box is used.
                bool? placed = speech != null ? (bool?)null : false;
                speech?.SpeakAloud(playerId, text, loopKey, shown => placed = shown);
                bubbleOwner = speech != null ? playerId : null;

                // Wait a few seconds at most for the bubble to report whether it was shown.
                for (var elapsed = 0f; placed == null && elapsed < MaxPlacingSeconds; elapsed += Time.unscaledDeltaTime)
                {
                    yield return null;
                }

                var ownerName = context.Game?.GetPlayerName(playerId);
                // Each line is also passed to UpdateFirebasePrompt with its speaker's name,
                // whether or not a bubble was shown.
                context.Game?.UpdateFirebasePrompt(GridDialogueManager.SpeakerLine(ownerName, Syretec.Dungeon.GridSpeechBubbles.Literal(text)));
                // Without a shown bubble the line goes to the prompt box instead.
                if (placed != true)
                {
                    speech?.Dismiss(playerId);
                    bubbleOwner = null;
                    context.UIManager?.ShowPrompt(Syretec.Dungeon.GridSpeechBubbles.Literal(text), true, null,
                        Syretec.ReadingPrompt.PromptHeightPolicy.Compact, Syretec.Dungeon.GridSpeechBubbles.Literal(ownerName),
                        loopKey);
                }

                heldVisual = visual;
                sequenceTicket.SpeakerVisual = visual;
                visual.PlayTalkingForDuration(MaxTypingSeconds);

                // Typing is watched on the bubble when one is shown, and otherwise on the prompt
                // box's reveal. Either way, MaxTypingSeconds caps the wait.
                for (var elapsed = 0f; elapsed < MaxTypingSeconds && IsTyping(context, speech, bubbleOwner); elapsed += Time.deltaTime)
                {
                    yield return null;
                }

                if (visual != null)
                {
                    visual.StopTalking();
                }
                // heldVisual is cleared here, so Release stops talking only for a speaker who was
                // cut off before this point.
                heldVisual = null;

                yield return new WaitForSeconds(ReadSeconds);

                // bubbleOwner is null here when the line went to the prompt box, so that box is
                // hidden instead.
                if (bubbleOwner != null)
                {
                    speech.Dismiss(bubbleOwner);
                    bubbleOwner = null;
                }
                else
                {
                    context.UIManager?.HidePrompt();
                }
            }

            if (camera)
            {
                context.CameraController?.SetFocusOnMapCenter();
            }
        }
        finally
        {
            Release();
        }
    }

    private static bool IsTyping(GridExplorationContext context, GridSpeechBubbles speech, string bubbleOwner)
    {
        if (bubbleOwner != null)
        {
            return speech != null && speech.IsTyping(bubbleOwner);
        }

        return context.UIManager != null && context.UIManager.promptUIHandler != null
            && context.UIManager.promptUIHandler.IsRevealing;
    }

    private static bool TryGetPlayerVisual(GridExplorationContext context, string playerId, out GridCharacterVisual visual)
    {
        visual = null;
        // This returns false for an empty id, an absent visuals registry or a null visual, which
        // makes the caller skip that line.
        return !string.IsNullOrEmpty(playerId)
            && context.GridManager?.CharacterVisuals != null
            && context.GridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out visual)
            && visual != null;
    }
}
