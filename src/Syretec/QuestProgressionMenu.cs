using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Rewired;
using TMPro;
using UnityEngine.EventSystems;
using MoreMountains.Tools;

namespace Syretec
{
    /// <summary>
    /// Read-only-ish list of completed quests but the entries can be clicked allow you to set their priority for randomized spots
    /// VIsually this is a quest entry list obtained from SaveData, each of of which has a icon showing its current priority 
    /// This menu will just read and edit SaveData directly rather than await a commit from the player
    /// </summary>
    public class QuestProgressionMenu : MenuPanelController
    {
        [Header("Quest Progression UI")]
        public List<QuestProgressionEntryUI> completedQuestProgressionEntryUIList = new();
        public QuestProgressionEntryUI questProgressionEntryPrefab;
        public GridLayoutGroup gridLayoutGroup;
        public GameObject noQuestsCompletedContainer;


        public override void ShowMenu(float delayToFadeIn, float fadeInTime)
        {
            base.ShowMenu(delayToFadeIn, fadeInTime);
            RefreshCompletedQuests();
        }

        /// <summary>
        /// Order matters: entries must exist as grid children before navigation is wired to them.
        /// </summary>
        public void RefreshCompletedQuests()
        {
            ClearAndDestroyCompletedQuestEntryUIList();
            LoadCompletedQuestsFromLiveSaveData();
            RefreshExplicitUINavigation();
        }

        public void ClearAndDestroyCompletedQuestEntryUIList()
        {
            // First, destroy the GameObjects managed by our list
            foreach (var o in completedQuestProgressionEntryUIList)
            {
                // Destroy takes effect at the end of the frame, so destroyed entries still count
                // as grid children until then.
                Destroy(o.gameObject);
            }
            // Then, clear the list itself, leaving it as an empty list
            completedQuestProgressionEntryUIList.Clear();
        }

        public void LoadCompletedQuestsFromLiveSaveData()
        {
            ClearAndDestroyCompletedQuestEntryUIList();
            
            // Reloads from disk so the list reflects the current save file rather than a cached
            // copy.
            SaveSystemManager.Instance.LoadData();
            var completedQuestDictionary = SaveSystemManager.Instance.TryGettingCompletedQuestDictionary();
            
            // Creator content lists every enabled creator and user quest, completed or not, with a
            // date only for completed ones.
            if (GameManager.SelectedGamePackId == "CreatorContent")
            {
                foreach (var kvp in EnumerateCreatorQuests())
                {
                    DateTime? completedDate = null;
                    if (completedQuestDictionary != null &&
                        completedQuestDictionary.TryGetValue(kvp.Key, out var storedDate))
                        completedDate = storedDate;

                    var entryUIclone = Instantiate(questProgressionEntryPrefab, gridLayoutGroup.transform);
                    entryUIclone.LoadData(kvp.Key, completedDate);
                    completedQuestProgressionEntryUIList.Add(entryUIclone);
                }

                noQuestsCompletedContainer.SetActive(completedQuestProgressionEntryUIList.Count == 0);
                return;
            }

            // With no saved dictionary there is nothing to list in the stock game, so only the
            // empty-state container shows.
            if (completedQuestDictionary == null)
            {
                noQuestsCompletedContainer.SetActive(true);
                return;
            }

            foreach (var kvp in completedQuestDictionary)
            {
                // A completed-quest save entry can outlive its catalog entry (e.g. a
                // quest retired from the stock game). Skip it rather than spawning a
                // panel with no quest data behind it.
                if (!QuestOptions.quests.ContainsKey(kvp.Key))
                {
                    Debug.LogWarning($"[{nameof(QuestProgressionMenu)}] Skipping completed quest entry for retired quest id '{kvp.Key}'");
                    continue;
                }
                // User quests belong to creator content and are kept out of the stock list.
                if (UserQuestIds.IsUserQuest(kvp.Key))
                    continue;

                var entryUIclone = Instantiate(questProgressionEntryPrefab, gridLayoutGroup.transform);
                entryUIclone.LoadData(kvp);
                completedQuestProgressionEntryUIList.Add(entryUIclone);
            }

            noQuestsCompletedContainer.SetActive(completedQuestProgressionEntryUIList.Count == 0);
        }


        /// <summary>
        /// Creator quests come before user quests, and disabled ones are skipped in both.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, QuestData>> EnumerateCreatorQuests()
        {
            foreach (var kvp in CreatorQuestCatalog.Quests)
                if (kvp.Value.Enabled)
                    yield return kvp;
            foreach (var kvp in UserQuestCatalog.Quests)
                if (kvp.Value.Enabled)
                    yield return kvp;
        }

        public void RefreshExplicitUINavigation()
        {
            // Right after a refresh this can still see children destroyed this frame, so only
            // entries in the current list join the navigation grid.
            if (gridLayoutGroup == null || gridLayoutGroup.transform.childCount == 0)
                return;

            // 1. Collect entries that actually have a valid button
            List<QuestProgressionEntryUI> validEntries = new List<QuestProgressionEntryUI>();

            for (int i = 0; i < gridLayoutGroup.transform.childCount; i++)
            {
                var childEntryUI = gridLayoutGroup.transform.GetChild(i).GetComponent<QuestProgressionEntryUI>();
                if (childEntryUI != null && childEntryUI.selectableButton != null &&
                    completedQuestProgressionEntryUIList.Contains(childEntryUI))
                {
                    validEntries.Add(childEntryUI);
                }
            }

            int total = validEntries.Count;
            // Must match the grid layout's column count or gamepad moves will not follow the
            // visible layout.
            int columns = 3;
            int rows = (total + columns - 1) / columns; // Ceiling division

            // 2. Loop through all valid entries and set rigid navigation
            for (int i = 0; i < total; i++)
            {
                int row = i / columns;
                int col = i % columns;

                // --- STANDARD NAVIGATION ---
                int upIndex    = row > 0   ? i - columns : -1;
                // Down is cleared for any cell with no entry directly below it, before wrapping is
                // applied.
                int downIndex  = i + columns < total ? i + columns : -1;
                int leftIndex  = col > 0   ? i - 1 : -1;
                int rightIndex = col < columns - 1 && (i + 1 < total)   ? i + 1 : -1;

                // --- ROW WRAPPING LOGIC ---
                // (Handle the "Down" wrap for partial rows if necessary)
                if (row == rows - 2)
                {
                    // On the second-to-last row, down goes to the same column in a short last row
                    // or to its last item. With 7 entries, index 5 (row 1, col 2) goes down to 6.
                    int lastRowIndex = (rows - 1) * columns;
                    int itemsInLastRow = total - lastRowIndex;
                    if (itemsInLastRow > 0)
                    {
                        if (col < itemsInLastRow) 
                            downIndex = lastRowIndex + col; 
                        else 
                            downIndex = lastRowIndex + itemsInLastRow - 1;
                    }
                }

                // --- APPLY NAVIGATION ---
                Selectable up    = upIndex    >= 0 ? validEntries[upIndex].selectableButton    : null;
                Selectable down  = downIndex  >= 0 ? validEntries[downIndex].selectableButton  : null;
                Selectable left  = leftIndex  >= 0 ? validEntries[leftIndex].selectableButton  : null;
                Selectable right = rightIndex >= 0 ? validEntries[rightIndex].selectableButton : null;

                Navigation nav = validEntries[i].selectableButton.navigation;
                // Explicit mode stops Unity's automatic navigation from jumping to selectables
                // outside the grid.
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = up;
                nav.selectOnDown = down;
                nav.selectOnLeft = left;
                nav.selectOnRight = right;

                // Navigation is a struct, so it must be assigned back for the change to apply.
                validEntries[i].selectableButton.navigation = nav;
            }
        }

    
        public override GameObject GetDefaultEventSystemSelectedGameObject()
        {
            // Check if the list is populated
            if (completedQuestProgressionEntryUIList != null && completedQuestProgressionEntryUIList.Count > 0)
            {
                // Return the button GameObject of the first entry in the list
                return completedQuestProgressionEntryUIList[0].selectableButton.gameObject;
            }

            // Return null if the list is empty
            return null;
        }
    }
}
