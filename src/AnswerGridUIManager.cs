using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main display's answer grid: one <see cref="AnswerSlot"/> per ballot card. Phase managers seat
/// answers into slots by index, hide unused slots and dim or reset them; the grid reads the running
/// ballot through <see cref="Ballot"/> to fit its rows to the number of cards.
/// </summary>
public class AnswerGridUIManager : MonoBehaviour
{
    [Tooltip("The grid the answer cards are laid out in; its object is shown and hidden with the grid.")]
    [SerializeField] private GridLayoutGroup answerGridLayoutGroup;
    [Tooltip("The card slots in grid order; collected from the grid's children when empty.")]
    [SerializeField] private List<AnswerSlot> answerSlots = new List<AnswerSlot>();

    /// <summary>The running ballot (GameManager's current answers), read when the rows are fitted.</summary>
    public Func<List<Answer>> Ballot { get; set; }

    /// <summary>The card slots, in grid order.</summary>
    public List<AnswerSlot> AnswerSlots => answerSlots;

    private GameObject GridObject => answerGridLayoutGroup != null ? answerGridLayoutGroup.gameObject : gameObject;

    public void Initialize()
    {
        if (answerSlots == null) answerSlots = new List<AnswerSlot>();
        if (answerSlots.Count == 0)
        {
            Transform root = answerGridLayoutGroup != null ? answerGridLayoutGroup.transform : transform;
            answerSlots.AddRange(root.GetComponentsInChildren<AnswerSlot>(true));
        }
        ClearAnswerSlots();
    }

    public void SetDrawingCommunicator(IDrawingCommunicator communicator)
    {
        foreach (AnswerSlot slot in answerSlots)
        {
            if (slot != null) slot.SetDrawingCommunicator(communicator);
        }
    }

    public void SetGridActive(bool active)
    {
        GridObject.SetActive(active);
    }

    public int GetAnswerSlotsCount() => answerSlots.Count;

    /// <summary>
    /// Binds <paramref name="answer"/> to the slot at <paramref name="slotIndex"/> and shows it.
    /// Once voting is over (<paramref name="hasVoted"/>) the card shows its authors and votes;
    /// a highlighted card jitters; an arriving card pops with the card-placement whoosh. Indexes
    /// outside the grid are ignored.
    /// </summary>
    public void SetAnswerSlot(
        int slotIndex,
        Answer answer,
        bool hasVoted = false,
        bool isHighlighted = false,
        bool isAudienceFavorite = false,
        bool isClickable = false,
        bool resetVotedStampState = false,
        bool animateArrival = false,
        bool animateDrawing = false,
        IReadOnlyList<AnswerCardAuthor> authors = null)
    {
        AnswerSlot slot = SlotAt(slotIndex);
        if (slot == null || answer == null) return;

        slot.gameObject.SetActive(true);
        slot.SetAnswer(
            answer,
            showPlayerName: hasVoted,
            showVotes: hasVoted,
            jitter: isHighlighted,
            showPop: animateArrival,
            isAudienceVote: isAudienceFavorite,
            playCardFlickSfx: animateArrival,
            authors: authors);
    }

    /// <summary>Empties the slot at <paramref name="slotIndex"/> and hides it.</summary>
    public void HideAnswerSlot(int slotIndex)
    {
        AnswerSlot slot = SlotAt(slotIndex);
        if (slot == null) return;
        slot.Clear();
        slot.gameObject.SetActive(false);
    }

    public void ClearAnswerSlots()
    {
        for (int i = 0; i < answerSlots.Count; i++) HideAnswerSlot(i);
        FitRows();
    }

    /// <summary>Takes the dimming off every card.</summary>
    public void ResetAnswerSlotColors()
    {
        foreach (AnswerSlot slot in answerSlots)
        {
            if (slot != null) slot.SetDimmed(false);
        }
    }

    /// <summary>
    /// Fits the grid to the ballot: up to <see cref="AnswerCardLayout.TwoRowCards"/> cards are drawn
    /// at <see cref="AnswerCardLayout.TwoRowScale"/>, more at 1.
    /// </summary>
    public void FitRows()
    {
        int cards = Ballot?.Invoke()?.Count ?? ActiveSlotCount();
        float scale = cards <= AnswerCardLayout.TwoRowCards ? AnswerCardLayout.TwoRowScale : 1f;
        GridObject.transform.localScale = Vector3.one * scale;
    }

    private int ActiveSlotCount()
    {
        int active = 0;
        foreach (AnswerSlot slot in answerSlots)
        {
            if (slot != null && slot.gameObject.activeSelf) active++;
        }
        return active;
    }

    private AnswerSlot SlotAt(int index) =>
        index >= 0 && index < answerSlots.Count ? answerSlots[index] : null;
}
