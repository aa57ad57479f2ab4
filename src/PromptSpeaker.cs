using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using Syretec.ReadingPrompt;

/// <summary>
/// Reveals prompt lines on the page and speaks them, cueing the narrator and
/// the speakers on the stage as each line begins and ends.
/// </summary>
public class PromptSpeaker
{
    private readonly GameUIManager uiManager;
    private readonly PromptUIHandler promptUIHandler;
    private readonly NarratorManager narratorManager;
    private readonly QuestManager questManager;
    private readonly AudioSource audioSource;
    private readonly Func<bool> useRemoteSpeech;

    private readonly PromptLineReader lineReader;

    private List<DialogueLine> readLines = new List<DialogueLine>();
    private NarratorStagePlan chester;
    private bool chesterNarrated;
    private int chesterFirstLine;
    /// <summary>The first thing a page shows keeps its absolute cue: if Chester
    /// is narrating it, he rises on that line; otherwise he does not come up at all.</summary>
    private bool chesterAbsolute;
    private bool reading;

    /// <summary>
    /// Listeners are kept in a private delegate so Raise can call each handler on its own; a
    /// handler that throws is logged and the rest still run.
    /// </summary>
    public event Action<int, string> LineBegan
    {
        add { beginned = (Action<int, string>)Delegate.Combine(beginned, value); }
        remove { beginned = (Action<int, string>)Delegate.Remove(beginned, value); }
    }
    public event Action<int, string> LineEnded
    {
        add { ended = (Action<int, string>)Delegate.Combine(ended, value); }
        remove { ended = (Action<int, string>)Delegate.Remove(ended, value); }
    }

    private readonly PromptLinePlanner planner;
    private readonly PromptStageReader stage;

    public PromptSpeaker(GameUIManager uiManager,
                         NarratorManager narratorManager,
                         QuestManager questManager,
                         AudioSource audioSource,
                         Func<bool> useRemoteSpeech)
    {
        this.uiManager = uiManager;
        this.promptUIHandler = uiManager.promptUIHandler;
        this.narratorManager = narratorManager;
        this.questManager = questManager;
        this.audioSource = audioSource;
        this.useRemoteSpeech = useRemoteSpeech;

        var identity = PromptSpeakerIdentityResolver.CreateDefault(
            questManager,
            castDecorator: () => uiManager.backgroundManager != null
                ? uiManager.backgroundManager.CastDecorator
                : null,
            stage: () => uiManager.EnvironmentManager);
        planner = new PromptLinePlanner(identity);

        stage = new PromptStageReader(
            new StageSpeakerLocator(() => uiManager.EnvironmentManager),
            () => uiManager.EnvironmentManager?.GetVisibleCharacterIds(),
            identity.RigOf,
            () => promptUIHandler.CanvasSpace,
            null,
            true,
            NameplateOf);

        // The reader's hooks, in order: voice playback per speaker, a typewriter-length wait when
        // there is no speech, the hold after a line, line begin, speech start, and line end.
        lineReader = new PromptLineReader(
            speakerId =>
                UnitySpeechPlayback.Create(audioSource, ResolveVoiceSettings(speakerId)),
            text =>
                new WaitForSeconds(promptUIHandler.CalculateTypewriterDuration(text)),
            HoldAfterLine,
            (index, speakerId) =>
            {
                CueSpeaker(speakerId, speaking: true);
                Raise(beginned, index, speakerId);
            },
            speakerId => SetSpeaking(speakerId, true),
            (index, speakerId) =>
            {
                // Speaking stops before the stage cue and the page's end of line, so the face goes
                // quiet before listeners hear LineEnded.
                SetSpeaking(speakerId, false);
                CueSpeaker(speakerId, speaking: false);
                promptUIHandler.EndLine(index);
                Raise(ended, index, speakerId);
            });
    }

    /// <summary>Reveal whatever the current line holds and give up its speech.</summary>
    public void EndOpenLine()
    {
        lineReader.EndOpenLine();
        // The open line is always given up, but the page is only completed while a reveal is
        // running, so an idle call leaves the page as it is.
        if (!reading) return;

        reading = false;
        promptUIHandler.CompleteAll();
    }

    /// <summary>Reveal a whole story line by line, pausing after each one.</summary>
    public IEnumerator RevealAllLines(List<DialogueLine> lines,
                                      PromptHeightPolicy policy = PromptHeightPolicy.Story,
                                      bool continuing = false)
    {
        // Ending the open line first keeps a voice from the previous reveal from running on into
        // the new one.
        lineReader.EndOpenLine();  // giving up the rest gives up its speech too
        promptUIHandler.Show();

        // No line may speak behind the faces.
        yield return WaitForSpeakersOnStage(lines);

        // When continuing, the new lines fill in beneath those already shown,
        // as long as the whole run still fits the page; otherwise they start
        // a page of their own.
        int first = continuing ? LinesOnPage() : 0;
        // The capacity counts the kept lines and the new ones; a null lines list counts as none.
        var message = new List<DialogueLine>(first + (lines?.Count ?? 0));
        if (first > 0) message.AddRange(readLines);
        if (lines != null) message.AddRange(lines);

        // Shown lines are kept only when the whole run still fits; otherwise first falls back to 0
        // and the page holds only the new lines.
        if (first > 0 && !FitsThePage(message, policy))
        {
            first = 0;
            message = lines != null ? new List<DialogueLine>(lines) : new List<DialogueLine>();
        }

        SetPlan(message, policy, linesRead: first);
        // A null list still plans an empty page, so the old lines leave the page even though
        // nothing is read.
        if (lines == null) yield break;

        // Two frames let the new plan lay out before waiting again for the on-stage speakers this
        // page brings up.
        if (AnyOnStage(first))
        {
            yield return null;
            yield return null;
            yield return WaitForSpeakersOnStage(lines);
        }

        reading = true;
        // The sink depth is taken once per run, so Chester keeps one depth across every line of
        // the page.
        float sink = ChesterSink;
        for (int i = 0; i < lines.Count; i++)
        {
            // Indexes count from the top of the page, so with two lines kept the first new line is
            // index 2.
            int index = first + i;
            var l = lines[i];
            string text = l?.text ?? "";
            string speaker = l?.speaker;
            // Blank lines are skipped without cueing Chester or raising LineBegan or LineEnded.
            if (PromptPlannedLine.IsBlank(text)) continue;

            StageChester(index, sink);
            yield return lineReader.Read(
                index, text, speaker,
                GameSettings.NarratePrompts, useRemoteSpeech(),
                (spokenText, spokenDuration) =>
                    promptUIHandler.RevealLine(index, spokenDuration),
                () => promptUIHandler.IsLineRevealing(index),
                null);
        }

        reading = false;
    }

    public IEnumerator RevealAndSpeak(string text,
                                      PromptHeightPolicy policy = PromptHeightPolicy.Story)
    {
        lineReader.EndOpenLine();  // giving up the stage gives up its speech too

        // No page behind it, no neighbour: planning through the same path keeps
        // Chester from keying on a line that is no longer here.
        SetPlan(new List<DialogueLine>
        {
            new DialogueLine { text = text ?? string.Empty },
        }, policy);

        // The plan is set even for blank text, so an empty call still clears the page of the old
        // lines.
        if (PromptPlannedLine.IsBlank(text)) yield break;

        Debug.Log($"[PromptSpeaker] RevealAndSpeak: {text}");
        reading = true;
        // Index 0 is the only line on this page, so Chester keys on it alone.
        StageChester(0, ChesterSink);
        yield return lineReader.Read(
            0, text, null,
            GameSettings.NarratePrompts, useRemoteSpeech(),
            (spokenText, spokenDuration) =>
                promptUIHandler.RevealLine(0, spokenDuration),
            () => false,
            promptUIHandler.CompleteAll);
        reading = false;
    }

    /// <summary>
    /// No line may *speak* behind the faces: waits until every speaker of the
    /// given lines has settled on the stage.
    /// </summary>
    private IEnumerator WaitForSpeakersOnStage(List<DialogueLine> lines)
    {
        if (lines == null) yield break;
        // The speaker ids are distinct and non-empty; the two numbers are passed straight to
        // Settle.
        yield return stage.Settle(
            lines.Where(l => !string.IsNullOrEmpty(l?.speaker))
                 .Select(l => l.speaker)
                 .Distinct()
                 .ToList(),
            0f, 1.5f);
    }

    private Rect? NameplateOf(string characterId, RectTransform space)
    {
        var slot = uiManager.EnvironmentManager?
            .StageSlotFor(characterId)?
            .GetComponentInParent<QuestCharacterSlot>();
        // A slot without a nameplate in this space gives null, not an empty rect.
        return slot != null && slot.TryNameplateIn(space, out var tag) ? tag : (Rect?)null;
    }

    /// <summary>Whether anyone who will show their face is on the page.</summary>
    private bool AnyOnStage(int first)
    {
        var plan = promptUIHandler.Plan;
        // Only lines from first onward count, so faces already on the page from kept lines do not
        // trigger the extra wait.
        for (int i = first; plan != null && i < plan.Count; i++)
            if (plan[i].Role == PromptLineRole.OnStage) return true;
        return false;
    }

    /// <summary>The rule is the plan's; only his rise and fall reach him.</summary>
    private void StageChester(int index, float sink)
    {
        bool narrated = GameSettings.NarratePrompts;
        // If the narrate setting flips mid-page, Chester's plan is rebuilt from the same first
        // line and the next cue is absolute again.
        if (narrated != chesterNarrated)
        {
            chesterNarrated = narrated;
            chester = NarratorStagePlan.For(promptUIHandler.Plan, narrated, chesterFirstLine);
            chesterAbsolute = true;
        }

        var cue = chester.AtLineBegan(index);
        if (chesterAbsolute)
        {
            chesterAbsolute = false;
            var plan = promptUIHandler.Plan;
            bool own = plan != null && index >= 0 && index < plan.Count && plan[index].IsNarration;
            // The absolute cue ignores the plan's relative cue: Chester rises only if narration is
            // on and this line is his own; otherwise he sinks.
            cue = narrated && own ? NarratorCue.Rise : NarratorCue.Sink;
        }
        switch (cue)
        {
            case NarratorCue.Rise:
                narratorManager?.ShowAsQuestNarrator(sink);
                break;
            case NarratorCue.Sink:
                narratorManager?.Hide();
                break;
        }
    }

    /// <summary>
    /// Depends on the page bottom at the time it is read, so it must be taken after SetPlan has
    /// laid the page out.
    /// </summary>
    private float ChesterSink =>
        NarratorStagePlan.SinkUnder(promptUIHandler.PageBottom, CanvasHeight);

    private void SetPlan(IReadOnlyList<DialogueLine> lines,
                         PromptHeightPolicy policy,
                         int linesRead = 0)
    {
        var stage = this.stage.Read();
        if (stage.Characters.Count > 0)
            Debug.Log("[PromptSpeaker] on stage: " + string.Join(", ",
                stage.Characters.Select(c => $"{c.Id} ({c.Side})")));
        promptUIHandler.SetPlan(
            planner.Plan(lines ?? Array.Empty<DialogueLine>(), stage),
            stage, policy, this.stage,
            linesRead, PromptPageMode.Always);

        // Chester's state is reset on every plan so that StageChester can tell later setting
        // changes apart from this baseline.
        chesterNarrated = GameSettings.NarratePrompts;
        chesterFirstLine = linesRead;
        chester = NarratorStagePlan.For(promptUIHandler.Plan, chesterNarrated, linesRead);
        // A continued page starts with an absolute cue, because Chester's state from the kept
        // lines may not match the first new line.
        chesterAbsolute = linesRead > 0;
        readLines.Clear();
        if (lines != null) readLines.AddRange(lines);
    }

    /// <summary>
    /// Whether the lines already shown and the new ones in `message` still
    /// fit on one page together.
    /// </summary>
    private bool FitsThePage(IReadOnlyList<DialogueLine> message, PromptHeightPolicy policy)
    {
        // Plans against the stage as it stands now, without changing what the page shows.
        var plan = planner.Plan(message, stage.Read());
        var reason = promptUIHandler.PageReasonFor(plan, policy);
        return reason != PromptPageReason.PastCeiling
            && reason != PromptPageReason.Overfull;
    }

    /// <summary>
    /// How many lines the prompt already shows, when the page still holds
    /// exactly the lines last read - otherwise 0.
    /// </summary>
    private int LinesOnPage()
    {
        if (readLines.Count == 0) return 0;

        // Lines are joined with a single newline, so the check holds only when the handler's text
        // is exactly the last read lines in order.
        string joined = string.Join("\n", readLines.Select(l => l?.text ?? string.Empty));
        if (promptUIHandler.GetText() != joined) return 0;

        return readLines.Count;
    }

    /// <summary>
    /// How long a finished line stands before the next one, and whether
    /// Chester sinks during that pause.
    /// </summary>
    private IEnumerator HoldAfterLine(int index)
    {
        float hold = promptUIHandler.HoldAfter(index);

        // Without a Chester plan, or when he does not sink after this line, the whole hold runs as
        // one wait.
        if (chester == null || !chester.SinksAfterLineEnded(index))
        {
            yield return new WaitForSeconds(hold);
            yield break;
        }

        // He sinks shortly after the line ends, then the rest of the hold runs.
        yield return new WaitForSeconds(0.15f);
        narratorManager?.Hide();
        // A hold under 0.15 s is clamped to zero here, so the pause is never shorter than the sink
        // delay.
        yield return new WaitForSeconds(Mathf.Max(0f, hold - 0.15f));
    }

    private float CanvasHeight =>
        promptUIHandler.CanvasSpace != null ? promptUIHandler.CanvasSpace.rect.height : 1080f;
    private void CueSpeaker(string speakerId, bool speaking)
    {
        if (!string.IsNullOrEmpty(speakerId))
            uiManager.EnvironmentManager?.CueSpeaker(speakerId, speaking);
    }

    private void SetSpeaking(string speakerId, bool speaking)
    {
        // A line with no speaker belongs to the narrator, so his talk animation is driven instead
        // of a stage character's.
        if (!string.IsNullOrEmpty(speakerId))
            uiManager.EnvironmentManager?.SetSpeaking(speakerId, speaking);
        else
            narratorManager?.SetAnimationState(
                speaking
                    ? NarratorManager.NarratorAnimationState.Speaking
                    : NarratorManager.NarratorAnimationState.Idle);
    }

    private static void Raise(Action<int, string> listeners, int index, string speakerId)
    {
        if (listeners == null) return;
        foreach (var handler in listeners.GetInvocationList())
        {
            try { ((Action<int, string>)handler)(index, speakerId); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    private InworldVoiceSettings ResolveVoiceSettings(string speakerId)
    {
        // Both a missing quest manager and an unknown speaker fall back to the default voice.
        return questManager?.ResolveVoiceSettings(speakerId) ?? InworldVoiceSettings.Defaults;
    }

    private Action<int, string> beginned;
    private Action<int, string> ended;
}
