/*
 * Moves the UI between the lobby and the tavern view. Entering slides the lobby menu out, sends
 * the player grid off-screen below and shows the tavern menu; exiting reverses these steps. A
 * wanted-poster close-up and its clickable hotspots are built on the tavern canvas at
 * construction. Gamepad back and the default-selection lookup both check the open layers with the
 * poster first, so focus and back presses follow the layer on top.
 */
using Syretec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MoreMountains.Tools;

public class TavernViewPresenter
{
    private readonly TavernViewMenu tavernViewMenu;
    private readonly LobbyMenuPresenter lobbyMenuPresenter;
    private readonly PlayerGridUIManager playerGridUI;
    private readonly WantedPosterCloseUpMenu posterCloseUp;

    public TavernViewPresenter(
        TavernViewMenu tavernViewMenu,
        LobbyMenuPresenter lobbyMenuPresenter,
        PlayerGridUIManager playerGridUI)
    {
        this.tavernViewMenu = tavernViewMenu;
        this.lobbyMenuPresenter = lobbyMenuPresenter;
        this.playerGridUI = playerGridUI;

        if (tavernViewMenu != null && tavernViewMenu.canvas != null)
        {
            // The close-up and hotspots exist only when a menu with a canvas is given. OpenPoster
            // is subscribed only here, so it never runs without a close-up.
            posterCloseUp = WantedPosterCloseUpMenu.Create(tavernViewMenu.canvas.transform, new AddressablesLoader<Texture2D>());
            posterCloseUp.CloseButton.onClick.AddListener(() => TryClosePoster());

            WantedPosterHotspots.Create(tavernViewMenu.canvas.transform).Clicked += OpenPoster;
        }
    }

    public bool IsShowing => tavernViewMenu != null && tavernViewMenu.showingMenu;
    public bool IsPosterOpen => posterCloseUp != null && posterCloseUp.showingMenu;

    /// <summary>
    /// Menu-consistent close behavior for the poster enlargement: closes it (hide tween),
    /// restores the default selection, and returns true. A no-op returning
    /// false when the poster is not open.
    /// </summary>
    public bool TryClosePoster()
    {
        if (!IsPosterOpen)
        {
            return false;
        }
        // Hidden over 0.15 s, then focus goes to whichever layer GetDefaultEventSystemSelection
        // picks.
        posterCloseUp.HideMenu(0.15f, 0f, false);
        GameUIManager.SetEventSystemSelectedGameObject(GetDefaultEventSystemSelection());
        return true;
    }

    private void OpenPoster(string backer, Rect screenRect)
    {
        // A poster opens only while the tavern shows and neither the wanted board nor quest
        // progression is open; a second click while one is open does nothing.
        if (!IsShowing || IsPosterOpen || tavernViewMenu.wantedBoardMenu.showingMenu || tavernViewMenu.questProgressionMenu.showingMenu)
        {
            return;
        }
        posterCloseUp.Show(backer, screenRect);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.General_Book_Page_Flip_1.ToSoundEffectKey(), 0.5f, 1f);
        GameUIManager.SetEventSystemSelectedGameObject(posterCloseUp.GetDefaultEventSystemSelectedGameObject());
    }

    public void EnterTavern()
    {
        // Returns early when the experiment setting, given the demo flag, reports true.
        if (LocalExperimentSettings.DemoFor_enableTavernBrowsing(BuildFlavors.IsDemo))
        {
            return;
        }
        // A tavern that is already showing is not shown again, so the lobby slide and door sound
        // do not replay.
        if (tavernViewMenu == null || tavernViewMenu.showingMenu)
        {
            return;
        }

        lobbyMenuPresenter?.Menu?.SlideOutForTavern();
        playerGridUI?.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);

        tavernViewMenu.ShowMenu(0.35f, 0.2f);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Doors_Swinging_1.ToSoundEffectKey(), 0.5f, 1.0f);
        GameUIManager.SetEventSystemSelectedGameObject(tavernViewMenu.GetDefaultEventSystemSelectedGameObject());
    }

    public void ExitTavern()
    {
        if (tavernViewMenu == null)
        {
            return;
        }

        // The poster hides with zero duration so it does not linger over the closing tavern.
        posterCloseUp?.HideMenu(0f);
        lobbyMenuPresenter?.Menu?.SlideInFromTavern();
        tavernViewMenu.HideMenu(0.2f);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Doors_Two_Beats_1.ToSoundEffectKey(), 0.5f, 1.0f);
        // Focus goes to the lobby menu's default; with no lobby menu it is set to null.
        GameUIManager.SetEventSystemSelectedGameObject(lobbyMenuPresenter?.Menu?.GetDefaultEventSystemSelectedGameObject());
    }

    public void HandleGamepadBack()
    {
        if (tavernViewMenu == null)
        {
            return;
        }

        // Back closes only the topmost layer: the poster, then the wanted board, then quest
        // progression. It leaves the tavern only when none of them is open.
        if (TryClosePoster())
        {
            return;
        }
        if (tavernViewMenu.wantedBoardMenu.showingMenu)
        {
            tavernViewMenu.ButtonPressed_BackFromWantedBoard();
        }
        else if (tavernViewMenu.questProgressionMenu.showingMenu)
        {
            tavernViewMenu.ButtonPressed_BackFromQuestProgression();
        }
        else
        {
            ExitTavern();
        }
    }

    public GameObject GetDefaultEventSystemSelection()
    {
        if (tavernViewMenu == null)
        {
            return null;
        }
        // Poster first, then quest progression before the wanted board, which is the opposite of
        // the back-button order for those two.
        if (IsPosterOpen)
        {
            return posterCloseUp.GetDefaultEventSystemSelectedGameObject();
        }

        if (tavernViewMenu.questProgressionMenu.showingMenu)
        {
            return tavernViewMenu.questProgressionMenu.GetDefaultEventSystemSelectedGameObject();
        }

        if (tavernViewMenu.wantedBoardMenu.showingMenu)
        {
            return tavernViewMenu.wantedBoardMenu.GetDefaultEventSystemSelectedGameObject();
        }

        return tavernViewMenu.GetDefaultEventSystemSelectedGameObject();
    }
}
