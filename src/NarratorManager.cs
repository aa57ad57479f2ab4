/*
 * Drives an on-screen narrator. It slides a container between a measured on-screen spot, a spot
 * 1100 units lower and a quest-table spot 380 units lower, and it switches the Spine rig between
 * looping idle and talk animations. Lines are shown either in a typed-out speech bubble or, at the
 * quest table, through a reveal callback the caller supplies. In a language with recorded audio, a
 * preloaded clip plays; otherwise the localized text is voiced through the speech playback, with
 * the prefetch buffer preparing announced lines ahead of time. Speak, Interrupt, Hide(true) and
 * ShowAsQuestNarrator all go through StopLine, which stops every coroutine on this component,
 * slides included, and clears the buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using TrackEntry = Spine.TrackEntry;
using Febucci.UI;
using Febucci.UI.Core;
using UnityEngine.AddressableAssets;

public class NarratorManager : MonoBehaviour
{
    public enum NarratorAnimationState
    {
        Idle,
        Speaking
    }
    
    [Header("UI References")]
    [SerializeField] private GameObject container;
    [SerializeField] private GameObject speechBubble;
    [SerializeField] private GameObject narratorScalarContainer;
    [SerializeField] private SpineUIAnimationController narratorRig;
    [SerializeField] private TextMeshProUGUI dialogueText;
    [SerializeField] private TextAnimator_TMP dialogueTextAnimator;
    [SerializeField] private TypewriterByCharacter dialogueTextTypewriter;
    [SerializeField] private GameObject dungeonMasterTableContainer;

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;

    private RectTransform containerRect;
    /// <summary>
    /// Animation names in the rig. SetAnimationState loops one of them on track 0.
    /// </summary>
    public const string IdleAnimation = "box-idle";
    public const string TalkAnimation = "box-talk";

    [Header("Animation Settings")]
    [SerializeField] private float showDuration = 0.5f;
    [SerializeField] private float hideDuration = 0.5f;
    private float questNarrationScale = 0.7f; // 70% of normal size

    private Vector2 onScreenPosition;
    private Vector2 offScreenPosition;
    private Vector2 questNarrationPosition;

    // Buffer of upcoming lines: texts already handed over for speech and
    // the TTS requests prepared for them.
    private readonly NarratorLinePrefetch prefetch = new NarratorLinePrefetch(
        GetDialogueText,
        text => UnitySpeechPlayback.Prepare(text, InworldVoiceSettings.Defaults, RemoteTTSService.IsEnabled),
        text => RemoteTTSService.Instance?.Release(text, null));

    /// <summary>
    /// True only while PlayVoiced is inside a speech playback. StopAllCoroutines ends PlayVoiced
    /// before it can reset the flag itself, so StopLine resets it and interrupts the speaker.
    /// </summary>
    private bool voicedLineInFlight;

    /// <summary>
    /// Null when no container is assigned.
    /// </summary>
    public Transform ContainerTransform => container != null ? container.transform : null;

    /// <summary>
    /// The on-screen spot is read from the layout before the preload await, so a Show or Speak
    /// called from another object's Start while the preload runs already slides to the right spots.
    /// The container is moved off-screen only after all three positions are measured.
    /// </summary>
    private async void Awake()
    {
        containerRect = container.GetComponent<RectTransform>();

        onScreenPosition = containerRect.anchoredPosition;
        // For example, if the layout places the box at (0, 40), the off-screen spot becomes (0,
        // -1060) and the quest spot (0, -340).
        offScreenPosition = onScreenPosition + new Vector2(0, -1100f);
        questNarrationPosition = onScreenPosition + new Vector2(0, -380f);
        containerRect.anchoredPosition = offScreenPosition;

        // The handler is subscribed before the await, so a locale switch during the first preload
        // still triggers a reload. OnDestroy removes the same handler.
        Localization.OnLocaleChanged += PreloadRecordedLines;
        await PreloadRecordedLinesAsync();
    }

    private void OnDestroy()
    {
        Localization.OnLocaleChanged -= PreloadRecordedLines;
    }

    /// <summary>
    /// Wraps the Task-returning preload so it fits the parameterless event handler.
    /// </summary>
    private async void PreloadRecordedLines()
    {
        await PreloadRecordedLinesAsync();
    }

    /// <summary>
    /// Failures are logged and swallowed, so none escapes Awake or a locale change.
    /// </summary>
    private async System.Threading.Tasks.Task PreloadRecordedLinesAsync()
    {
        try
        {
            await NarratorAudioAddressableService.Instance.PreloadAsync();
        }
        catch (Exception exception)
        {
            Debug.LogError("[NarratorManager] Failed to preload audio: " + exception.Message);
        }
    }

    public void Show()
    {
        // The container is activated before the slide because MoveToPosition only ever deactivates
        // it.
        container.SetActive(true);
        SetAnimationState(NarratorAnimationState.Idle);
        StartCoroutine(MoveToPosition(onScreenPosition, showDuration));
    }

    public void Hide()
    {
        Hide(false);
    }

    /// <summary>
    /// Passing true also cuts off the current line. With false, a running speaking coroutine keeps
    /// going while the box slides away.
    /// </summary>
    public void Hide(bool immediately)
    {
        if (immediately)
        {
            StopLine();
        }

        SetAnimationState(NarratorAnimationState.Idle);
        // Stops recorded or voice-only audio even when not hiding immediately.
        audioSource.Stop();
        // A zero duration skips the lerp loop, so the container snaps off-screen and is
        // deactivated before StartCoroutine returns.
        StartCoroutine(MoveToPosition(offScreenPosition, immediately ? 0f : hideDuration));
    }

    public void SetAnimationState(NarratorAnimationState animationState)
    {
        narratorRig.skeletonGraphic.Initialize(false);
        
        var stateToSet = animationState == NarratorAnimationState.Speaking ? TalkAnimation : IdleAnimation;
        // Loops on track 0. A zero mix duration makes idle and talk swap instantly instead of
        // blending.
        var trackEntries = narratorRig.SetSpineAnimation(stateToSet, 0, true);
        foreach (var entry in trackEntries)
        {
            entry.MixDuration = 0f;
        }
    }

    public void Speak(NarratorDialogue dialogue)
    {
        // Stops the previous line first, so its coroutine, clip or speech cannot overlap the new
        // one.
        StopLine();
        StartCoroutine(SpeakDialogue(dialogue));
    }

    private IEnumerator MoveToPosition(Vector2 targetPosition, float duration)
    {
        // The slide starts from wherever the box is now, so a slide cut off midway carries on from
        // that point.
        Vector2 startPosition = containerRect.anchoredPosition;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // On the last frame t passes 1; Vector2.Lerp clamps it, and the assignment after the
            // loop lands exactly on the target. For example, a duration of 0.5 s at 60 fps runs
            // about 30 frames.
            float t = elapsed / duration;
            containerRect.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, t);
            yield return null;
        }

        containerRect.anchoredPosition = targetPosition;

        // Only a slide that ends at the off-screen spot hides the container. Slides to the
        // on-screen or quest spot leave it active.
        if (targetPosition == offScreenPosition)
        {
            container.SetActive(false);
        }
    }

    // Animate the box away now instead of waiting out the current line.
    public void Interrupt()
    {
        // After StopLine clears the line, Hide eases the box out over hideDuration instead of
        // snapping it away.
        StopLine();
        Hide();
    }

    // Cut off whatever the narrator is saying: the speech bubble text, any
    // TTS clip still fetching, and a voiced line still playing out.
    private void StopLine()
    {
        // This halts every coroutine on this component, including slides and show routines, not
        // just speech.
        StopAllCoroutines();
        // The speaker is interrupted only when a line voiced through PlayVoiced is running.
        if (voicedLineInFlight)
        {
            voicedLineInFlight = false;
            TextSpeaker.Instance?.InterruptCurrentSpeech();
        }
        // Clears the prefetch buffer of the lines announced for the sequence being cut off.
        prefetch.DropAll();
    }

    public void PrepareLines(params NarratorDialogue[] lines)
    {
        PrepareLines((IReadOnlyList<NarratorDialogue>)lines);
    }

    public void PrepareLines(IReadOnlyList<NarratorDialogue> lines)
    {
        // Recorded languages play clips, so the speech buffer is emptied and nothing is announced.
        if (NarratorAudioAddressableService.IsRecordedLanguage(Localization.CurrentLocale))
        {
            prefetch.DropAll();
            return;
        }

        // The whole list is handed over at once, so later lines can be prepared while earlier ones
        // play.
        prefetch.Announce(lines);
    }

    public IEnumerator SpeakDialogues(params NarratorDialogue[] lines)
    {
        return SpeakDialogues((IReadOnlyList<NarratorDialogue>)lines);
    }

    public IEnumerator SpeakDialogues(IReadOnlyList<NarratorDialogue> lines)
    {
        PrepareLines(lines);

        for (var i = 0; i < lines.Count; i++)
        {
            // Only the last line hides the box. Earlier lines leave it on screen, so the sequence
            // runs without sliding out and back between lines.
            yield return SpeakDialogue(lines[i], hideAtEnd: i == lines.Count - 1);
        }
    }

    public IEnumerator SpeakDialogue(NarratorDialogue dialogue, bool hideAtEnd = true,
        bool voiceOnly = false)
    {
        // Languages without recordings take the voiced path, which keeps the prefetch buffer in
        // step.
        if (!NarratorAudioAddressableService.IsRecordedLanguage(Localization.CurrentLocale))
        {
            yield return SpeakTranslatedLine(dialogue, hideAtEnd, voiceOnly);
            yield break;
        }

        if (voiceOnly)
        {
            // No bubble and no typewriter: just the line's voice.
            var voiceClip = NarratorAudioAddressableService.Instance.GetClip(dialogue);
            // With no recorded clip, voice-only mode has nothing to play and returns at once.
            if (voiceClip == null)
            {
                yield break;
            }

            audioSource.clip = voiceClip;
            audioSource.Play();
            yield return WaitForAudioToFinish();
            yield break;
        }

        yield return PrepareSpeechBubble();

        var text = GetDialogueText(dialogue);

        SetAnimationState(NarratorAnimationState.Speaking);
        var clip = NarratorAudioAddressableService.Instance.GetClip(dialogue);
        // The clip length, when there is a clip, is passed to pace the typewriter; null is passed
        // when there is none.
        RevealSpeechBubbleText(text, clip == null ? (float?)null : clip.length);
        yield return PlayLine(clip, text);

        yield return FinishSpeechBubble(hideAtEnd);
    }
    

    /// <summary>
    /// Plays a line in the smaller quest-table layout. revealText receives the text and a duration
    /// in seconds, or null, and displays the text itself.
    /// </summary>
    public IEnumerator SpeakDialogueAtTable(NarratorDialogue dialogue, Action<string, float?> revealText)
    {
        // This goes through StopLine, so other coroutines on this component are stopped and the
        // buffer is emptied before the line begins.
        ShowAsQuestNarrator();

        // Lines in a language without recordings are voiced through TTS.
        if (!NarratorAudioAddressableService.IsRecordedLanguage(Localization.CurrentLocale))
        {
            var text = prefetch.Starting(dialogue);
            yield return PlayVoiced(
                text,
                useAITTS: RemoteTTSService.IsEnabled,
                narrationEnabled: true,
                duration =>
                {
                    // Receives whatever display duration the playback reports.
                    revealText?.Invoke(text, duration);
                },
                () =>
                {
                    SetAnimationState(NarratorAnimationState.Speaking);
                }, true);
            // Marks the line as done in the buffer once playback returns.
            prefetch.Finished(text);

            SetAnimationState(NarratorAnimationState.Idle);
            yield break;
        }

        var recordedText = GetDialogueText(dialogue);
        var clip = NarratorAudioAddressableService.Instance.GetClip(dialogue);
        // The text is revealed before the audio starts, with the clip length or null as its
        // duration.
        revealText?.Invoke(recordedText, clip == null ? (float?)null : clip.length);

        SetAnimationState(NarratorAnimationState.Speaking);
        yield return PlayLine(clip, recordedText);

        SetAnimationState(NarratorAnimationState.Idle);
    }

    private IEnumerator PlayLine(AudioClip clip, string text)
    {
        if (clip == null)
        {
            // Without a clip, the line stays up for its estimated speaking time instead.
            yield return new WaitForSeconds(TextOnlySeconds(text));
            yield break;
        }
        
        audioSource.clip = clip;
        audioSource.Play();
        yield return WaitForAudioToFinish();
    }

    private IEnumerator WaitForAudioToFinish()
    {
        // track whether we're currently paused so we can resume
        bool audioSourcePaused = false;

        // A paused AudioSource reports isPlaying as false, so the flag is what keeps the loop
        // alive while paused. A clip that ends on its own ends the wait.
        while (audioSource.isPlaying || audioSourcePaused)
        {
            // While timeScale is zero, the clip is paused rather than left playing over a paused
            // game.
            if (Mathf.Approximately(Time.timeScale, 0f))
            {
                if (!audioSourcePaused && audioSource.isPlaying)
                {
                    audioSource.Pause();
                    audioSourcePaused = true;
                }

                // wait until the game is running again before re-checking
                yield return null;
            }
            else
            {
                // Resumes the clip on the first frame the game runs again.
                if (audioSourcePaused)
                {
                    audioSource.UnPause();
                    audioSourcePaused = false;
                }

                yield return null;
            }
        }
    } 

    // Estimated time a line stays up without audio: about 0.043 s per
    // spoken character plus half a second.
    private static float TextOnlySeconds(string text)
    {
        // The factor is 1/23, about 23 spoken characters per second. For example, a 46-character
        // line holds for 46 × 0.0435 + 0.5 = 2.5 seconds.
        return SpeechText.SpokenLength(text) * 0.04347826f + 0.5f;
    }

    private static string GetDialogueText(NarratorDialogue dialogue)
    {
        // Each listed value maps to its own narrator key. Any other value falls back to
        // narrator.default before the key is localized.
        var key = (dialogue) switch
        {
            NarratorDialogue.Welcome => "narrator.welcome",
            NarratorDialogue.TimeRunningOut => "narrator.timeRunningOut",
            NarratorDialogue.FiveTurnsLeft => "narrator.fiveTurnsLeft",
            NarratorDialogue.DrawingTime => "narrator.drawingTime",
            NarratorDialogue.GameOver => "narrator.gameOver",
            NarratorDialogue.NoAnswers => "narrator.noAnswers",
            NarratorDialogue.QuestSuccess => "narrator.questSuccess",
            NarratorDialogue.ViewPoints => "narrator.viewPoints",
            NarratorDialogue.QuestFailed => "narrator.questFailed",
            NarratorDialogue.Intro1 => "narrator.intro1",
            NarratorDialogue.Intro2 => "narrator.intro2",
            NarratorDialogue.Intro3 => "narrator.intro3",
            NarratorDialogue.Intro4 => "narrator.intro4",
            NarratorDialogue.Intro5 => "narrator.intro5",
            NarratorDialogue.Intro6 => "narrator.intro6",
            NarratorDialogue.Intro7 => "narrator.intro7",
            NarratorDialogue.Intro8 => "narrator.intro8",
            NarratorDialogue.Tiebreaker => "narrator.tiebreaker",
            NarratorDialogue.WorkTogether1 => "narrator.workTogether1",
            NarratorDialogue.WorkTogetherOnly1 => "narrator.workTogetherOnly1",
            NarratorDialogue.WorkTogether2 => "narrator.workTogether2",
            NarratorDialogue.PairUp => "narrator.pairUp",
            NarratorDialogue.BCCIntro => "narrator.bccIntro",
            NarratorDialogue.BCCRollInstructions => "narrator.bccRollInstructions",
            NarratorDialogue.StatCustomizationInstructions => "narrator.statCustomizationInstructions",
            NarratorDialogue.NameYourParty => "narrator.nameYourParty",
            NarratorDialogue.NoCreatorQuests => "narrator.noCreatorQuests",
            NarratorDialogue.GroupAnswerIntro => "narrator.groupAnswerIntro",
            NarratorDialogue.GroupAnswerExplain => "narrator.groupAnswerExplain",
            NarratorDialogue.GroupAnswerEncourage => "narrator.groupAnswerEncourage",
            NarratorDialogue.RandomEventIntro => "narrator.randomEventIntro",
            NarratorDialogue.RandomEventTitle => "narrator.randomEventTitle",
            NarratorDialogue.RandomEventRollIntro => "narrator.randomEventRollIntro",
            NarratorDialogue.RandomEventDieName => "narrator.randomEventDieName",
            NarratorDialogue.RandomEventRollShort => "narrator.randomEventRollShort",
            NarratorDialogue.RandomEventReveal => "narrator.randomEventReveal",
            NarratorDialogue.VoteCombatTutorialAttack => "narrator.voteCombatTutorialAttack",
            NarratorDialogue.VoteCombatTutorialBlock => "narrator.voteCombatTutorialBlock",
            NarratorDialogue.VoteCombatTutorialOneVote => "narrator.voteCombatTutorialOneVote",
            NarratorDialogue.DemoWishlist => "narrator.demoWishlist",
            NarratorDialogue.QuestReward => "narrator.questReward",
            _ => "narrator.default"
        };

        return Localization.T(key);
    }

    private IEnumerator SpeakTranslatedLine(NarratorDialogue dialogue, bool hideAtEnd, bool voiceOnly)
    {
        // The text comes from the prefetch buffer, which was built with GetDialogueText, rather
        // than from a direct lookup.
        var text = prefetch.Starting(dialogue);

        if (voiceOnly)
        {
            yield return PlayVoiced(
                text,
                useAITTS: RemoteTTSService.IsEnabled,
                narrationEnabled: true,
                revealText: null);
        }
        else
        {
            yield return SpeakVoicedLine(
                text,
                useAITTS: RemoteTTSService.IsEnabled,
                narrationEnabled: true,
                hideAtEnd: hideAtEnd);
        }

        // Not reached when StopLine cuts the line off; in that case the DropAll in StopLine clears
        // the buffer instead.
        prefetch.Finished(text);
    }

    // Free-text narration, voiced only when prompt narration is enabled.
    public IEnumerator SpeakDynamicText(string text, bool useAITTS, bool hideAtEnd = true)
    {
        // Blank text leaves the box untouched.
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        // GameSettings.NarratePrompts becomes narrationEnabled. The bubble is shown regardless,
        // because SpeakVoicedLine always prepares it.
        yield return SpeakVoicedLine(text, useAITTS, GameSettings.NarratePrompts, hideAtEnd);
    }

    // Shared delivery for free-text lines: shows the speech bubble, voices
    // the line and reveals its text.
    private IEnumerator SpeakVoicedLine(string text, bool useAITTS,
        bool narrationEnabled, bool hideAtEnd)
    {
        // The box slides on-screen with an empty bubble before any text or audio begins.
        yield return PrepareSpeechBubble();

        yield return PlayVoiced(
            text,
            useAITTS,
            narrationEnabled,
            revealText: displayDurationSeconds =>
            {
                // Receives the duration reported by the playback, which may be null.
                RevealSpeechBubbleText(text, displayDurationSeconds);
            },
            startSpeaking: () =>
            {
                SetAnimationState(NarratorAnimationState.Speaking);
            },
            holdWithoutAudio: true);

        yield return FinishSpeechBubble(hideAtEnd);
    }

    // The one place a free-text line touches the speaker. holdWithoutAudio
    // keeps the line up for its estimated speaking time when no clip plays.
    // Interruptible: StopLine cuts the speech.
    private IEnumerator PlayVoiced(string text, bool useAITTS,
        bool narrationEnabled, Action<float?> revealText,
        Action startSpeaking = null, bool holdWithoutAudio = false)
    {
        // A fresh playback is created for each line, bound to this component's audio source.
        var speechPlayback = UnitySpeechPlayback.Create(audioSource, InworldVoiceSettings.Defaults);
        // Set before the yield, so a StopLine during playback knows it must interrupt the speaker.
        voicedLineInFlight = true;
        yield return speechPlayback.Speak(
            text,
            narrationEnabled,
            useAITTS,
            (spokenText, displayDurationSeconds) => revealText?.Invoke(displayDurationSeconds),
            () => startSpeaking?.Invoke(),
            () => holdWithoutAudio
                ? new WaitForSeconds(TextOnlySeconds(text))
                : null);
        // Reached only when playback finishes without being stopped.
        voicedLineInFlight = false;
    }

    // Warms one free-text line's conversion for later playback.
    public void PrefetchDynamicText(string text, bool useAITTS)
    {
        // Nothing is fetched when prompt narration is off, remote speech is not used, or the text
        // is blank.
        if (!GameSettings.NarratePrompts || !useAITTS || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        RemoteTTSService.Instance?.StartFetch(text, InworldVoiceSettings.Defaults);
    }

    private IEnumerator PrepareSpeechBubble()
    {
        dialogueText.gameObject.SetActive(true);
        speechBubble.gameObject.SetActive(true);
        dungeonMasterTableContainer.gameObject.SetActive(false);
        // Bubble mode uses full scale, unlike the shrunken quest layout.
        narratorScalarContainer.transform.localScale = new Vector3(1, 1, 1);
        // The text is cleared so the previous line does not show during the slide in.
        dialogueText.SetText("");

        SetAnimationState(NarratorAnimationState.Idle);

        container.SetActive(true);
        // Waits for the slide to finish before enabling the text animator.
        yield return StartCoroutine(MoveToPosition(onScreenPosition, showDuration));

        dialogueTextAnimator.gameObject.SetActive(true);
    }

    private void RevealSpeechBubbleText(string text, float? duration)
    {
        // Pacing is set on the typewriter before the animator receives the new text.
        TypewriterPacing.Pace(dialogueTextTypewriter, text, duration);
        dialogueTextAnimator.textFull = text;
    }

    private IEnumerator FinishSpeechBubble(bool hideAtEnd)
    {
        // Shows any text the typewriter has not reached yet, so the whole line is visible during
        // the pause.
        dialogueTextTypewriter.SkipTypewriter();
        SetAnimationState(NarratorAnimationState.Idle);

        if (hideAtEnd)
        {
            // A half-second pause before the box slides out.
            yield return new WaitForSeconds(0.5f);
            Hide();
        }
    }

    public void ShowAsQuestNarrator(float sinkBelowPage = 0f)
    {
        StopLine();
        // Negative sink values are clamped to zero. For example, a sink of 120 puts the target 120
        // units below the quest spot, which is 500 units below the on-screen spot.
        StartCoroutine(ShowAsQuestNarratorRoutine(
            questNarrationPosition + new Vector2(0, -Mathf.Max(0f, sinkBelowPage))));
    }

    private IEnumerator ShowAsQuestNarratorRoutine(Vector2 questPosition)
    {
        bool wasVisible = container.activeSelf;

        container.SetActive(true);
        
        dialogueTextAnimator.gameObject.SetActive(false);
        speechBubble.gameObject.SetActive(false);
        dungeonMasterTableContainer.gameObject.SetActive(true);
        narratorScalarContainer.transform.localScale = new Vector3(questNarrationScale, questNarrationScale, 1);
        SetAnimationState(NarratorAnimationState.Idle);
        
        // A box within 0.1 units of the target counts as already in place.
        bool isAlreadyAtPosition = Vector2.Distance(containerRect.anchoredPosition, questPosition) <= 0.1f;
        
        // Only reposition if we're not already in a state that works for quest narration
        if (!wasVisible || !isAlreadyAtPosition)
        {
            // A hidden box, or one sitting elsewhere, snaps off-screen first so it always rises
            // from below. An active box already in place skips the snap, and the following slide
            // then changes nothing visible.
            containerRect.anchoredPosition = offScreenPosition;
        }
    
        yield return StartCoroutine(MoveToPosition(questPosition, showDuration));
    }
}
