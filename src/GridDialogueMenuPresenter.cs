using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Creates/updates the single <see cref="IGridDialogueBox"/> presentation
/// for an NPC dialogue node: latest-wins update so a rapid node follow-up
/// can't be clobbered by an earlier async instantiate that hadn't returned
/// yet.
///
/// When an <see cref="IGridNodeSpeech"/> seam is configured the node's line
/// becomes a speech bubble on the speaking NPC while the box shows the
/// choices; without a seam, without an NPC, or when the bubble can't be
/// placed, the box's header shows the line.
/// </summary>
public interface IGridDialogueMenuPresenter
{
    /// <summary>
    /// Kicks off the async box instantiate ahead of need. Cheap to call
    /// repeatedly: a no-op once the box is loaded or while a load is already
    /// in flight.
    /// </summary>
    void Prewarm();

    void ShowNode(string npcRoomObjectId, string speakerName, string line, List<DialogueUIMenuOption> options, string revealLoopSoundKey);
    /// <summary>
    /// Plays the selection animation on the currently-shown box and returns
    /// its duration; 0 when no box is loaded or visible.
    /// </summary>
    float PlaySelection(string choiceId);
    void Hide();
}

public class GridDialogueMenuPresenter : IGridDialogueMenuPresenter
{
    readonly IGridNodeSpeech speech;
    readonly Func<Task<IGridDialogueBox>> loadBox;

    IGridDialogueBox menu;
    bool loading;

    bool desiredVisible;
    string desiredNpcId;
    string desiredSpeaker;
    string desiredLine;
    List<DialogueUIMenuOption> desiredOptions;
    string desiredRevealLoopSoundKey;

    // Identity of the speaker whose bubble currently owns the line; null
    // while the header readout owns it (seam absent, bubble unplaceable,
    // or not visible at all).
    string bubbled;
    int node;

    public GridDialogueMenuPresenter(IGridNodeSpeech speech = null, Func<Task<IGridDialogueBox>> loadBox = null)
    {
        this.speech = speech;
        this.loadBox = loadBox ?? (async () => await DialogueUIMenu.GetOrInstantiateAsync());

        if (this.speech != null)
            this.speech.Lost += OnBubbleLost;
    }

    public void Prewarm()
    {
        if (HasBox || loading)
            return;

        loading = true;
        LoadAndApplyLatest();
    }

    public void ShowNode(string npcRoomObjectId, string speakerName, string line, List<DialogueUIMenuOption> options, string revealLoopSoundKey)
    {
        desiredVisible = true;
        desiredNpcId = npcRoomObjectId;
        desiredSpeaker = speakerName;
        desiredLine = line;
        desiredOptions = options;
        desiredRevealLoopSoundKey = revealLoopSoundKey;

        Apply();
    }

    public float PlaySelection(string choiceId)
    {
        if (!HasBox || !desiredVisible)
            return 0f;

        return menu.PlaySelection(choiceId);
    }

    public void Hide()
    {
        desiredVisible = false;
        Apply();
    }

    void Apply()
    {
        // Each call takes a fresh generation number; a bubble callback compares against it so only
        // the latest request acts on its result.
        int shown = ++node;

        // Dismissed before the box check so a hide still clears the bubble while the box is
        // loading or absent.
        if (!desiredVisible)
            DismissBubble();

        if (!HasBox)
        {
            // Only one load runs at a time; its completion calls Apply again and picks up whatever
            // is desired by then.
            if (desiredVisible && !loading)
            {
                loading = true;
                LoadAndApplyLatest();
            }

            return;
        }

        if (!desiredVisible)
        {
            menu.Hide();
            return;
        }

        // No seam, no NPC (tutorials, intros), or nothing to say: the
        // choices (or the line, when there are none) ride in the box.
        if (speech == null || string.IsNullOrEmpty(desiredNpcId) || string.IsNullOrWhiteSpace(desiredLine))
        {
            DismissBubble();
            ShowHeader();
            return;
        }

        // The bubble owns the line, but the box still needs the choices
        // this node offers.
        if (desiredOptions != null && desiredOptions.Count > 0)
            menu.ShowOptions(desiredOptions);
        else
            menu.Hide();

        // Switching speakers drops the old bubble first so two NPCs never hold the line at once.
        if (bubbled != null && bubbled != desiredNpcId)
            speech.Dismiss(bubbled);

        bubbled = desiredNpcId;

        speech.Speak(desiredNpcId, desiredLine, desiredSpeaker, desiredRevealLoopSoundKey, placed =>
        {
            // Superseded, closed, or boxless since the request.
            if (shown != node || !desiredVisible || !HasBox)
                return;

            if (placed)
            {
                menu.Reveal();
                return;
            }

            // Placement failed: fall back to the header readout so the line is still shown.
            bubbled = null;
            ShowHeader();
        });
    }

    void ShowHeader()
    {
        menu.Show(desiredSpeaker, desiredLine, desiredOptions, desiredRevealLoopSoundKey);
    }

    void DismissBubble()
    {
        if (bubbled == null)
            return;

        speech?.Dismiss(bubbled);
        bubbled = null;
    }

    // The bubble dissolved on its own mid-node: bring the header readout
    // back for as long as this turn stays open.
    void OnBubbleLost(string speakerId)
    {
        // Ignores losses of a bubble that no longer owns the line, or once the turn is closed or
        // boxless.
        if (speakerId != bubbled || !desiredVisible || !HasBox)
            return;

        bubbled = null;
        ShowHeader();
    }

    bool HasBox
    {
        get
        {
            // A destroyed Unity object is non-null by reference but compares equal to null, so it
            // counts as having no box.
            UnityEngine.Object unityObject = menu as UnityEngine.Object;
            return !ReferenceEquals(unityObject, null)
                ? unityObject != null
                : menu != null;
        }
    }

    async Task LoadAndApplyLatest()
    {
        // Result may arrive after later ShowNode or Hide calls; Apply then uses the newest desired
        // state, not the one at load time.
        IGridDialogueBox instance = await loadBox();

        // Cleared before the null check so a failed load can be retried by the next Prewarm or
        // Apply.
        loading = false;

        if (instance == null)
            return;

        menu = instance;
        Apply();
    }
}
