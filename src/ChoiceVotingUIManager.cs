using UnityEngine;
using System.Collections.Generic;
using Syretec;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Manages the UI display for choice voting
/// Displays choices and vote counts in real-time
/// </summary>
public class ChoiceVotingUIManager : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private GameObject choicesPanel;     // Panel containing choice slots
    [SerializeField] private ChoiceSlot choiceSlotPrefab; // Prefab for choice slots
    [SerializeField] private GameUIManager gameUIManager; // Optional, can be left null

    private List<ChoiceSlot> activeChoiceSlots = new List<ChoiceSlot>();

    /// <summary>
    /// Display a set of choices for voting
    /// </summary>
    public void DisplayChoices(List<ChoiceOption> choices)
    {
        // Clear any existing choices first — but leave the prompt layout alone: a fresh
        // prompt typically arrives right after, and the host must not see a Story -> Compact
        // flicker in between.
        ClearChoices(restorePromptLayout: false);

        // Null or empty choices still clear the old slots, but leave the panel hidden and the
        // layout untouched.
        if (choices == null || choices.Count == 0)
        {
            return;
        }

        if (choicesPanel == null || choiceSlotPrefab == null)
        {
            Debug.LogWarning("[ChoiceVotingUIManager] Choices panel or prefab not assigned");
            return;
        }

        // Compact is set only once choices are known to be displayable.
        gameUIManager?.SetPromptLayout(ReadingPrompt.PromptHeightPolicy.Compact);

        // Show the panel
        choicesPanel.SetActive(true);

        // Create UI slots for each choice
        for (int i = 0; i < choices.Count; i++)
        {
            ChoiceSlot slot = Instantiate(choiceSlotPrefab, choicesPanel.transform);
            // The slot index matches the list position, which UpdateChoiceVotes and
            // HighlightWinningChoice rely on.
            slot.SetChoice(choices[i], i);
            activeChoiceSlots.Add(slot);
        }
    }

    /// <summary>
    /// Update vote count for a specific choice
    /// </summary>
    public void UpdateChoiceVotes(int choiceIndex, int voteCount)
    {
        // Out-of-range indices, such as votes for an earlier prompt after a clear, are dropped
        // silently.
        if (choiceIndex >= 0 && choiceIndex < activeChoiceSlots.Count)
        {
            activeChoiceSlots[choiceIndex].UpdateVotes(voteCount);
        }
    }

    /// <summary>
    /// Highlight the winning choice (called before response)
    /// </summary>
    public void HighlightWinningChoice(int winningIndex)
    {
        for (int i = 0; i < activeChoiceSlots.Count; i++)
        {
            // A winningIndex out of range dims every slot and highlights none.
            if (i == winningIndex)
            {
                activeChoiceSlots[i].SetHighlighted(true);
            }
            else
            {
                activeChoiceSlots[i].SetDimmed(true);
            }
        }
    }

    /// <summary>
    /// Clear all choice displays
    /// </summary>
    public void ClearChoices(bool restorePromptLayout = true)
    {
        foreach (var slot in activeChoiceSlots)
        {
            // Slots may already be destroyed, for example along with the panel, so Unity's null
            // check guards Destroy.
            if (slot != null)
            {
                Destroy(slot.gameObject);
            }
        }
        activeChoiceSlots.Clear();

        if (choicesPanel != null)
        {
            choicesPanel.SetActive(false);
        }

        // Narration resumes (a response, or a choice with no response to give):
        // back to the story window. A fresh prompt clears with restorePromptLayout
        // off and lands in its own compact layout instead.
        if (restorePromptLayout)
        {
            gameUIManager?.SetPromptLayout(ReadingPrompt.PromptHeightPolicy.Story);
        }
    }

    public int ActiveChoiceCount => activeChoiceSlots.Count;
}
