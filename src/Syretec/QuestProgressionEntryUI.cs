using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System; // Required for DateTime

namespace Syretec
{
    /// <summary>
    /// Visual representation for to encapsulate data about a completed quest so it can be redisplayed in the quest progression panel
    /// Appears as row in table completedQuestProgressionEntryUIList
    /// </summary>
    public class QuestProgressionEntryUI : MonoBehaviour
    {
        public Button selectableButton;
        public TextMeshProUGUI questNameText;
        public TextMeshProUGUI completionDateText; 

        private QuestData loadedQuestData;
        private QuestPriorityPreference currentPriority; // Track the current state

        public Image iconPriorityDefault;
        public Image iconPriorityFavorited;
        public Image iconPriorityBlocked;

        /// <summary>
        /// Loads an entry from a completed quest save record.
        /// </summary>
        public void LoadData(System.Collections.Generic.KeyValuePair<string, DateTime> completedQuestDataKVP)
        {
            // The save record always carries a date, so it goes through the nullable overload and
            // is always shown.
            LoadData(completedQuestDataKVP.Key, completedQuestDataKVP.Value);
        }

        /// <summary>
        /// Called when this object is created.
        /// Reads the dictionary and fills the panel accordingly.
        /// </summary>
        public void LoadData(string questId, DateTime? completedDate)
        {
            // Unknown ids leave the entry blank and out of the save: loadedQuestData stays null,
            // so a later click would fail when it reaches the save call.
            if (!QuestOptions.quests.TryGetValue(questId, out var questData))
            {
                Debug.LogWarning("Unable to load quest data for questId: " + questId);
                return;
            }
            
            loadedQuestData = questData;
            questNameText.text = questData.Title;

			// A null date, as for a creator quest not yet completed, shows an empty string instead
			// of a date.
			completionDateText.text = (completedDate?.ToString("d", Localization.CurrentCulture))
			                          ?? ""; 
            
            // SAVE
            var savedPriorities = SaveSystemManager.Instance.TryGettingQuestPriorityPreferenceDictionary();
            if (savedPriorities != null)
            {
                try {
                    // A quest with no stored preference keeps Default, the enum's zero value, and
                    // no icon is shown until the first click.
                    if (savedPriorities.TryGetValue(questId, out var storedPriority))
                    {
                        // Passing false keeps loading from writing back the value it just read.
                        SetPriorityPreference(storedPriority, savePreference: false);
                    }
                } catch (Exception e) {
                    Debug.LogError("SetPriorityreference: Failed to load existing Priority Preference: " + e.Message);
                }
            }
        }

        public void OnPlayerClicked()
        {
            // Each click advances one step: Default, Favorited, Blocked, then back to Default.
            switch (currentPriority)
            {
                case QuestPriorityPreference.Default:
                    SetPriorityPreference(QuestPriorityPreference.Favorited);
                    break;
                case QuestPriorityPreference.Favorited:
                    SetPriorityPreference(QuestPriorityPreference.Blocked);
                    break;
                case QuestPriorityPreference.Blocked:
                    SetPriorityPreference(QuestPriorityPreference.Default);
                    break;
            }
        }

        // --- RUNTIME LOGIC ---

        // We use 'bool savePreference = true' so that when we load data from file, we don't accidentally re-save it.
        private void SetPriorityPreference(QuestPriorityPreference newPriority, bool savePreference = true)
        {
            // If we didn't actually change the state, exit early
            if (currentPriority == newPriority) return;

            // 1. Update Data System (Only if this is a user interaction)
            if (savePreference)
            {
                // The save is written before local state changes, so the stored value leads the
                // icon if the manager is missing.
                SaveSystemManager.Instance?.SetQuestPriorityPreferenceEntry(loadedQuestData.QuestId, newPriority);
            }

            // 2. Update Local State
            currentPriority = newPriority;

            // 3. Update Visuals
            SetVisualsForPriorityPreference(newPriority);
        }

        private void HideAllPriorityIcons()
        {
            iconPriorityDefault.gameObject.SetActive(false);
            iconPriorityFavorited.gameObject.SetActive(false);
            iconPriorityBlocked.gameObject.SetActive(false);
        }

        private void SetVisualsForPriorityPreference(QuestPriorityPreference priority)
        {
            // Hiding all three first keeps exactly one icon visible after any change.
            HideAllPriorityIcons();

            switch (priority)
            {
                case QuestPriorityPreference.Default:
                    ShowAndPulsateIcon(iconPriorityDefault);
                    break;

                case QuestPriorityPreference.Favorited:
                    ShowAndPulsateIcon(iconPriorityFavorited);
                    break;
                    
                case QuestPriorityPreference.Blocked:
                    ShowAndPulsateIcon(iconPriorityBlocked);
                    break;
            }
        }

        private void ShowAndPulsateIcon(Image iconImage)
        {
            if (iconImage == null) return;

            // Stop any existing animation on this icon to prevent conflicts
            iconImage.transform.DOKill();
            
            // Reset scale before animating
            iconImage.transform.localScale = Vector3.one; 
            iconImage.gameObject.SetActive(true);

            // Nice little "Pop" animation (Punch Scale)
            iconImage.transform.DOPunchScale(new Vector3(0.15f, 0.15f, 0), 0.3f, 10, 1f);
        }
    }
}
