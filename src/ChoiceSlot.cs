using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using Syretec;

/// <summary>
/// Individual choice slot in the choice voting UI
/// Displays a single choice option with vote count
/// </summary>
public class ChoiceSlot : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private TMP_Text choiceText;         // Display text for the choice
    [SerializeField] private TMP_Text voteCountText;      // Vote count display
    [SerializeField] private TMP_Text choiceIndexText;    // Index number (1, 2, 3)
    [SerializeField] private Image backgroundImage;        // Background for highlighting

    [Header("Visual Settings")]
    [SerializeField] private Color defaultBackgroundColor = new Color(0.2f, 0.2f, 0.2f, 0.9f);
    [SerializeField] private Color highlightedBackgroundColor = new Color(0.3f, 0.6f, 0.3f, 1f);

    // Skill-check indicator. Shown only when the choice carries one;
    // a plain choice hides indicator and text. The indicator shows the skill name.
    [SerializeField] private GameObject skillCheckIndicator;
    [SerializeField] private TMP_Text skillCheckText;

    // State
    public int ChoiceIndex { get; private set; } = -1;
    /// <summary>
    /// A vote count of 0 keeps the count text hidden; see UpdateVotes.
    /// </summary>
    public int VoteCount { get; private set; } = 0;

    private void Awake()
    {
        // Initialize with default appearance
        if (backgroundImage != null)
        {
            backgroundImage.color = defaultBackgroundColor;
        }
    }

    /// <summary>
    /// Set the choice this slot represents
    /// </summary>
    public void SetChoice(ChoiceOption choice, int index)
    {
        ChoiceIndex = index;
        VoteCount = 0;

        if (choiceText != null)
        {
            // A null choice shows an empty slot rather than failing.
            choiceText.text = choice?.text ?? "";
        }

        if (choiceIndexText != null)
        {
            choiceIndexText.text = $"{index + 1}.";
        }

        if (voteCountText != null)
        {
            voteCountText.text = "";
            voteCountText.gameObject.SetActive(false);
        }

        // Skill-check indicator + skill name. Hidden entirely on a plain choice.
        if (skillCheckIndicator != null)
        {
            // When the indicator is unassigned, the skill text is left untouched, even for a
            // skill-check choice.
            bool hasCheck = choice?.HasSkillCheck ?? false;
            skillCheckIndicator.SetActive(hasCheck);
            if (skillCheckText != null)
            {
                skillCheckText.text = hasCheck
                    ? Syretec.SkillCheckUtils.DisplayName(choice.skillCheck?.skill) ?? ""
                    : "";
            }
        }

        if (backgroundImage != null)
        {
            backgroundImage.color = defaultBackgroundColor;
        }

        gameObject.SetActive(true);
    }

    /// <summary>
    /// Update the vote count display
    /// </summary>
    public void UpdateVotes(int count)
    {
        VoteCount = count;

        if (voteCountText != null)
        {
            if (count > 0)
            {
                // Counts of 1 or more use the plural-aware key, so "1 vote" and "n votes" come
                // from localisation.
                voteCountText.text = Syretec.Localization.TPlural("voting.votes", count);
                voteCountText.gameObject.SetActive(true);
            }
            else
            {
                // Zero or a negative count hides the text instead of showing "0 votes".
                voteCountText.text = "";
                voteCountText.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Highlight this slot as the winning choice
    /// </summary>
    public void SetHighlighted(bool highlighted)
    {
        if (backgroundImage == null) return;

        Color targetColor = highlighted ? highlightedBackgroundColor : defaultBackgroundColor;

        // Animate the color change
        backgroundImage.DOColor(targetColor, 0.3f);

        // Add a punch scale for emphasis
        if (highlighted)
        {
            // Punch goes on x and y only; z is 0 so a UI element is not scaled in depth.
            transform.DOPunchScale(new Vector3(0.05f, 0.05f, 0f), 0.3f, 5, 0.5f);
        }
    }

    /// <summary>
    /// Dim this slot (for non-winning choices when results are shown)
    /// </summary>
    public void SetDimmed(bool dimmed)
    {
        if (backgroundImage == null) return;

        // Undimming restores the default alpha, even on a highlighted slot whose colour has its
        // own alpha.
        float targetAlpha = dimmed ? 0.4f : defaultBackgroundColor.a;
        Color color = backgroundImage.color;
        color.a = targetAlpha;
        backgroundImage.DOColor(color, 0.3f);

        if (choiceText != null)
        {
            Color textColor = choiceText.color;
            // Only alpha changes, so the text keeps any colour set elsewhere.
            textColor.a = dimmed ? 0.5f : 1f;
            choiceText.DOColor(textColor, 0.3f);
        }
    }

    /// <summary>
    /// Clear the slot for reuse
    /// </summary>
    public void Clear()
    {
        ChoiceIndex = -1;
        VoteCount = 0;

        if (choiceText != null)
        {
            choiceText.text = "";
        }

        if (voteCountText != null)
        {
            voteCountText.text = "";
            voteCountText.gameObject.SetActive(false);
        }

        if (choiceIndexText != null)
        {
            choiceIndexText.text = "";
        }

        if (skillCheckIndicator != null)
        {
            skillCheckIndicator.SetActive(false);
        }
        if (skillCheckText != null)
        {
            skillCheckText.text = "";
        }

        if (backgroundImage != null)
        {
            backgroundImage.color = defaultBackgroundColor;
        }

        // Clear also hides the slot; SetChoice reactivates it.
        gameObject.SetActive(false);
    }
}
