/*
 * Gives answer slots shared display helpers. Each one skips its work when its serialized reference
 * is unset, so a slot prefab without a votes label or audience image still works. Derived slots
 * fill name, votes and audience marker through these setters, reset them with ClearCommon, and
 * hand character loading to the optional representation slot.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UIAnimation;

namespace Syretec
{
    /// <summary>
    /// Base class for answer display slots, containing common fields and behavior.
    /// </summary>
    public class BaseAnswerSlot : MonoBehaviour
    {
        [SerializeField] protected TMP_Text playerNameText;
        [SerializeField] protected TMP_Text votesText;
        [SerializeField] protected GameObject audienceVoteImage;
        [SerializeField] protected UIAButton animator;
        public CharacterRepresentationSlot characterRepresentationSlot;

        /// <summary>Pops the slot so a newly placed answer reads as freshly added.</summary>
        protected void PlayPop(bool showPop)
        {
            // When the Inspector leaves the animator empty, it is looked up on this GameObject
            // once and cached for later pops.
            if (animator == null) animator = GetComponent<UIAButton>();
            if (animator != null && showPop)
            {
                animator.Initialize();
                animator.PlayAnimation(InteractiveData.Bounce, "Pop");
            }
        }

        protected void SetPlayerName(string name)
        {
            if (playerNameText != null)
            {
                playerNameText.richText = false; // Don't parse as rich text - player names aren't markup
                playerNameText.text = name ?? string.Empty;
            }
        }

        protected void SetVotesValue(int votes, bool showVotes)
        {
            // When votes are hidden the label is blanked rather than showing zero: (3, false)
            // shows nothing, while (3, true) shows "3".
            if (votesText != null)
                votesText.text = showVotes ? votes.ToString() : string.Empty;
        }

        protected void SetAudienceVoteActive(bool isActive)
        {
            if (audienceVoteImage != null)
                audienceVoteImage.SetActive(isActive);
        }

        /// <summary>
        /// Clears only the text and the audience marker. The character representation and the
        /// rich-text setting stay as they are.
        /// </summary>
        public virtual void ClearCommon()
        {
            if (playerNameText != null) playerNameText.text = string.Empty;
            if (votesText != null) votesText.text = string.Empty;
            if (audienceVoteImage != null) audienceVoteImage.SetActive(false);
        }

        public void LoadCharacterRepresentationSlotViaCharacterId(CharacterId characterId)
        {
            // The two extra arguments are passed as null. With no representation slot assigned,
            // nothing loads.
            characterRepresentationSlot?.LoadViaCharacterId(characterId, null, null);
        }

        public void LoadCharacterRepresentationViaPlayerData(CharacterId characterId, List<string> skinConfiguration)
        {
            characterRepresentationSlot?.LoadViaPlayerData(characterId, skinConfiguration);
        }
    }
}
