using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    public class TavernViewMenu : MenuPanelController
    {
        public GameUIManager uiManager;
        public QuestProgressionMenu questProgressionMenu;
        public Button toggleQuestProgressionButton;
        public WantedBoardMenu wantedBoardMenu;
        public Button toggleWantedBoardButton;
        public Button backButton;
        public List<MenuPanelController> allSubMenuPanelControllers = new List<MenuPanelController>();

        [Tooltip("The tavern's Back button labels (its own and each sub-menu's). They live in nested button prefabs, so the text is set here.")]
        public List<TMP_Text> backButtonLabels = new List<TMP_Text>();

        // This panel is deactivated until the player opens the tavern, and the sub-menus besides
        // quest progression are built on demand — so a one-time Start() would stamp the default
        // locale's text once and never refresh it. Awake runs when the panel is first activated,
        // so subscribing here also gives every sub-menu built later a live binding.
        public override void Awake()
        {
            base.Awake();
            Localization.OnLocaleChanged += RefreshBackButtonLabels;
            RefreshBackButtonLabels();
        }

        /// <summary>
        /// Unsubscribes the handler Awake added, so a destroyed panel is never called on a locale
        /// change.
        /// </summary>
        private void OnDestroy() => Localization.OnLocaleChanged -= RefreshBackButtonLabels;

        private void RefreshBackButtonLabels()
        {
            foreach (TMP_Text label in backButtonLabels)
            {
                if (label != null) label.text = "common.back".T();
            }
        }

        public void OnEnable()
        {
            // Every time the tavern opens, the wanted board button starts disabled.
            if (toggleWantedBoardButton != null)
                toggleWantedBoardButton.interactable = false;
        }

        // Button functions
        public void ButtonPressed_ViewQuestProgression()
        {
            // Progress is saved before the quest progression screen opens; with no save manager,
            // this step is skipped.
            SaveSystemManager.Instance?.SaveData();
            SwitchToShowingSubMenu(questProgressionMenu);
        }
        public void ButtonPressed_BackFromQuestProgression()
        {
            // Leaving a sub-menu brings back the tavern's own Back button and returns focus to the
            // button that opened that sub-menu.
            CloseAllSubMenus(showBackButton: true);
            GameUIManager.SetEventSystemSelectedGameObject(toggleQuestProgressionButton.gameObject);
        }

        public void ButtonPressed_ViewWantedBoard()
        {
            SwitchToShowingSubMenu(wantedBoardMenu);
        }
        public void ButtonPressed_BackFromWantedBoard()
        {
            CloseAllSubMenus(showBackButton: true);
            GameUIManager.SetEventSystemSelectedGameObject(toggleWantedBoardButton.gameObject);
        }

        // Other functions
        public void CloseAllSubMenus(bool showBackButton)
        {
            // Hide all sub-menus
            foreach (MenuPanelController subMenu in allSubMenuPanelControllers) { subMenu.HideMenu(0.2f); }
            backButton.gameObject.SetActive(showBackButton);
        }
        public void SwitchToShowingSubMenu(MenuPanelController subMenuPanelController)
        {
            // All sub-menus are hidden first, so at most one is showing. A null target only hides
            // them.
            CloseAllSubMenus(showBackButton: false);
            if (subMenuPanelController != null)
            {
                subMenuPanelController.ShowMenu(0f, 0.2f);
                GameUIManager.SetEventSystemSelectedGameObject(subMenuPanelController.GetDefaultEventSystemSelectedGameObject());
            }
        }
    }
}
