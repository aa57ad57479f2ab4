using Syretec;
using Syretec.ReadingPrompt;
using UnityEngine;

/// <summary>
/// Shows prompt text in the banner and, when there's speaker talk to play, raises
/// their word cards above the banner, reveals them one by one, and re-docks to the
/// flow once everyone's done.
/// </summary>
public class PromptUIHandler : MonoBehaviour
{
    [SerializeField] private GameObject promptContainer;  // the banner
    [SerializeField] private PromptBannerView banner;     // frame, bevel, text: the face
    [SerializeField] private SpeechBubbleLayer bubbles;   // speakers' word cards, above the banner

    // Text
    // Reveal owns the typing. This layer keeps what's about speech and
    // playback: the loop under the typing and the speakers' cards.
    private readonly RevealLoopSound revealLoop = new();
    /// <summary>
    /// Created on first use through Reveal, with ShowPage as its callback, so the banner and
    /// bubbles are read only once they're needed.
    /// </summary>
    private PromptRevealMachine reveal;
    private PromptStageReader speechStage;

    // The scene canvas's sorting order from before RaiseUntilHidden raised it.
    // Null means it isn't raised.
    private int? sceneCanvasOrder;

    /// <summary>Whether the page is up at all, set and hidden from one place.</summary>
    public bool IsVisible => promptContainer != null && promptContainer.activeSelf;

    /// <summary>Whether anyone's reveal is still running on this page.</summary>
    public bool IsRevealing => Reveal.IsTypingAny;

    /// <summary>What this page should look like: every line, by who speaks it and to whom.</summary>
    public PromptLinePlan Plan => banner.Plan;

    /// <summary>
    /// Where the page's bottom edge is, for a sheet of yours that reads it.
    /// </summary>
    public float PageBottom => banner.Layout == null ? 310f : banner.Layout.Bottom;

    /// <summary>Where the page's words end, in panel space. Falls back to the page's bottom.</summary>
    public float WordsBottom => banner.Layout is PromptPage p ? p.ContentTop + p.ContentHeight : PageBottom;

    /// <summary>The banner's canvas space.</summary>
    public RectTransform CanvasSpace => banner.CanvasSpace;

    /// <summary>The word cards, where the speakers stand.</summary>
    public SpeechBubbleLayer Bubbles => bubbles;

    /// <summary>The measurer text wraps against, for a speech bubble that needs it.</summary>
    public ITextMeasurer MeasurerFor(string text) => banner.MeasurerFor(text);

    /// <summary>Where the world's speakers stand, read fresh when there's talk to play.</summary>
    public PromptStageReader SpeechStage => speechStage;

    /// <summary>
    /// Lazy so the machine is built after serialized fields are assigned; every caller goes through
    /// this, never the field.
    /// </summary>
    private PromptRevealMachine Reveal =>
        reveal ?? (reveal = new PromptRevealMachine(banner, bubbles, ShowPage));

    private bool BubblesUp => bubbles != null && bubbles.gameObject.activeSelf;
    private void OnDestroy() => StopRevealLoop();

    // Closing the banner goes through Hide, but the host is kept and may be
    // component-disabled first. Then the loop has to stop with it, or it stays in
    // hand with nothing left to drive it.
    private void OnDisable() => StopRevealLoop();

    private void Update()
    {
        // Ticks while either layer is up, so talk in word cards keeps typing even with the banner
        // itself hidden.
        if (IsVisible || BubblesUp) Reveal.Tick(Time.deltaTime);
        // Runs every frame after the reveal ticks, so the loop stops on the same frame the last
        // line finishes typing.
        revealLoop.Tick(IsRevealing);
    }

    /// <summary>Sets where the speakers are read from when there's talk to play.</summary>
    public void SetSpeechStage(PromptStageReader stage)
    {
        speechStage = stage;
    }

    /// <summary>Shows the prompt: as talk when a speaker can be placed, otherwise in the banner.</summary>
    public void Show(string prompt, bool useTypewriterEffect = true, float? tryMatchingAudioDuration = null,
        PromptHeightPolicy policy = PromptHeightPolicy.Story,
        string speakerName = null, string revealLoopSoundKey = null, string speakerId = null)
    {
        // Dialogue with a speaker becomes talk: word cards where they stand.
        if (useTypewriterEffect &&
            TryTalk(prompt, tryMatchingAudioDuration, policy, speakerName, revealLoopSoundKey, speakerId))
            return;

        // No speaker to place: the banner takes the line.
        ShowLayers();
        SetTextAndLayout(prompt, useTypewriterEffect, tryMatchingAudioDuration, policy, speakerName,
            revealLoopSoundKey);
    }

    /// <summary>Show with whatever the banner already holds.</summary>
    public void Show()
    {
        ShowLayers();
        Reveal.Dock();
    }

    /// <summary>Hides the banner and the word cards, stops the loop and lowers the scene canvas.</summary>
    public void Hide()
    {
        // The reveal is told first, before the containers go inactive, so it stops driving layers
        // that are about to be hidden.
        Reveal.Hidden();
        promptContainer.SetActive(false);
        bubbles.gameObject.SetActive(false);
        StopRevealLoop();
        // Lowering after hiding puts the scene canvas back only if RaiseUntilHidden raised it;
        // otherwise this does nothing.
        LowerSceneCanvas();
    }

    private void ShowLayers()
    {
        promptContainer.SetActive(true);
        bubbles.gameObject.SetActive(true);
    }

    private void ShowPage(bool show) => promptContainer.SetActive(show);

    // A prompt that belongs to a speaker becomes talk: their words at their place.
    // False means there's no speaker to place, and the banner takes the line.
    private bool TryTalk(string prompt, float? clip, PromptHeightPolicy policy,
        string speakerName, string revealLoopSoundKey, string speakerId)
    {
        // Talk needs a stage, a speaker id, a speaker name and a non-blank line; missing any one
        // sends the line to the banner.
        if (speechStage == null || string.IsNullOrEmpty(speakerId)
            || string.IsNullOrEmpty(speakerName) || PromptPlannedLine.IsBlank(prompt)) return false;

        // The stage is read fresh here so speakers are placed where they stand now, not where they
        // stood last line.
        PromptStage stage = speechStage.Read();
        var identity = new PromptSpeakerIdentity(speakerName, speechStage.RigOf(speakerId), null, null);
        // Bubbles go up before the plan is set so the word cards exist when the reveal begins.
        bubbles.gameObject.SetActive(true);
        SetPlan(PromptLinePlanner.Single(prompt, speakerId, identity, stage.Find(speakerId)),
            stage, policy, speechStage, 0, PromptPageMode.WhenNeeded);
        // The line starts revealing before the loop plays, so the loop's first Tick already sees
        // typing and doesn't stop it.
        RevealLine(0, clip);
        // The loop starts once the line is revealing.
        if (!string.IsNullOrEmpty(revealLoopSoundKey)) revealLoop.Play(revealLoopSoundKey);
        return true;
    }

    /// <summary>
    /// Raise the scene's canvas above the dimmer for as long as this page is up,
    /// so the dim reads as something behind it. Remembers where the canvas was and
    /// puts it back when the page goes.
    /// </summary>
    public void RaiseUntilHidden(int sortingOrder)
    {
        Canvas canvas = SceneCanvas;
        if (canvas == null) return;
        // Only the first raise is remembered; raising again while up changes the order but keeps
        // the original to restore.
        if (!sceneCanvasOrder.HasValue) sceneCanvasOrder = canvas.sortingOrder;
        canvas.sortingOrder = sortingOrder;
    }

    private void LowerSceneCanvas()
    {
        if (!sceneCanvasOrder.HasValue) return;
        Canvas canvas = SceneCanvas;
        if (canvas != null) canvas.sortingOrder = sceneCanvasOrder.Value;
        // Cleared even when the canvas is gone, so a later raise records a fresh original.
        sceneCanvasOrder = null;
    }

    private Canvas SceneCanvas
    {
        get
        {
            RectTransform parent = banner != null ? CanvasSpace : null;
            return parent != null ? parent.GetComponent<Canvas>() : null;
        }
    }

    /// <summary>The banner's current text.</summary>
    public string GetText() => banner.Text;

    /// <summary>
    /// Puts a line on the page. A blank one is laid out but not revealed.
    /// </summary>
    public void SetTextAndLayout(string prompt, bool useTypewriterEffect = true, float? tryMatchingAudioDuration = null,
        PromptHeightPolicy policy = PromptHeightPolicy.Story,
        string speakerName = null, string revealLoopSoundKey = null)
    {
        // A null prompt is planned as empty text, and a speaker name without an id gets
        // CharacterId.None.
        var plan = PromptLinePlanner.Single(prompt ?? string.Empty, null,
            string.IsNullOrEmpty(speakerName)
                ? (PromptSpeakerIdentity?)null
                : new PromptSpeakerIdentity(speakerName, CharacterId.None, null, null), null);
        // The empty stage falls back to a height of 1080 when there's no canvas space to measure.
        SetPlan(plan, PromptStage.Empty(CanvasSpace != null ? CanvasSpace.rect.height : 1080f), policy, null);
        // A blank line is laid out so the page clears, but nothing is revealed and no loop starts.
        if (PromptPlannedLine.IsBlank(prompt)) return;

        if (useTypewriterEffect)
        {
            RevealLine(0, tryMatchingAudioDuration);
            if (!string.IsNullOrEmpty(revealLoopSoundKey))
                revealLoop.Play(revealLoopSoundKey);
        }
        else
        {
            // Without the typewriter the line shows whole at once, and no loop plays.
            Reveal.ShowLine(0);
        }
    }

    /// <summary>
    /// Removes the text, keeping the page's current height policy.
    /// </summary>
    public void ClearText()
    {
        // Passing the banner's own policy keeps the page's height as it is.
        SetTextAndLayout(string.Empty, false, null, banner.Policy);
    }

    private void StopRevealLoop() => revealLoop.Stop();

    /// <summary>
    /// Change this page's sizing policy without touching what it says. When the
    /// layout changes, the reveal is told about the relaid message.
    /// </summary>
    public void SetLayout(PromptHeightPolicy policy)
    {
        // The reveal only hears of it when Relayout reports the layout actually changed.
        if (banner.Relayout(policy)) Reveal.Relaid(banner.Message);
    }

    /// <summary>
    /// Previews the page reason this plan would get under the given policy.
    /// </summary>
    public PromptPageReason PageReasonFor(PromptLinePlan plan, PromptHeightPolicy policy)
        => banner.PreviewReason(plan, policy);

    /// <summary>
    /// Put a plan down as the page's, without revealing anything.
    /// </summary>
    public void SetPlan(PromptLinePlan plan, PromptStage stage, PromptHeightPolicy policy,
        IPromptStageSource liveStage, int linesRead = 0, PromptPageMode pageMode = PromptPageMode.Always)
    {
        // Any running loop stops first, since a new plan replaces what was being typed.
        StopRevealLoop();
        // linesRead - 1 is the last line already read: with the default 0 that is -1, meaning none
        // yet.
        banner.Present(plan, stage, policy, linesRead - 1, pageMode);
        // Every way of reaching a plan comes through here into the reveal.
        Reveal.Begin(banner.Message, liveStage, linesRead - 1);
    }

    /// <summary>Starts revealing a line, paced to the clip's duration when one is given.</summary>
    public void RevealLine(int index, float? clipDuration) => Reveal.LineBegan(index, clipDuration);

    /// <summary>Whether the given line is still typing.</summary>
    public bool IsLineRevealing(int index) => Reveal.IsTyping(index);

    /// <summary>The reveal stage of the given line.</summary>
    internal PromptRevealMachine.LineStage StageOf(int index) => Reveal.StageOf(index);

    /// <summary>A line is done.</summary>
    public void EndLine(int index) => Reveal.LineEnded(index);

    /// <summary>How long to sit on a finished line before the next one comes.</summary>
    public float HoldAfter(int index) => Reveal.HoldAfter(index);

    /// <summary>Skip this page's reveal and any line's still on its way.</summary>
    public void CompleteAll() => Reveal.CompleteAll();

    /// <summary>How long this text takes to type at the banner's pacing.</summary>
    public float CalculateTypewriterDuration(string text)
        => TypewriterPacing.Duration(banner.PacingTypewriter, text);
}

/// <summary>
/// The loop on a reveal: plays while typing, holds at pause, stops when typing does.
/// </summary>
public sealed class RevealLoopSound
{
    /// <summary>Quiet under the speech it's there to stay tucked behind.</summary>
    public const float Volume = 0.0625f;

    private AudioSource source;

    public bool IsOn => source != null;

    // A new one replaces the old instead of stacking.
    public void Play(string soundEffectKey)
    {
        Stop();
        // Stays null when no sound manager exists, so IsOn is false and Tick does nothing.
        source = SoundEffectManager.Instance?.PlayLoopingSound(soundEffectKey, Volume, 1f);
    }

    /// <summary>Away with it, and with the handle.</summary>
    public void Stop()
    {
        if (source == null) return;
        SoundEffectManager.Instance?.StopLoopingSound(source);
        source = null;
    }

    // Holds still while time is stopped, carries on after, and stops when typing ends.
    public void Tick(bool typing)
    {
        // No loop playing means nothing to hold, resume or stop.
        if (source == null) return;
        if (!typing)
        {
            Stop();
            return;
        }

        // A time scale of zero counts as paused: the loop is paused, not stopped, and carries on
        // where it was.
        bool paused = Mathf.Approximately(Time.timeScale, 0f);
        if (paused && source.isPlaying) source.Pause();
        else if (!paused && !source.isPlaying) source.UnPause();
    }
}
