using System.Threading.Tasks;
using DG.Tweening;
using Syretec.Dungeon.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Syretec;
using Syretec.HostUi;

/// <summary>
/// Owns the <see cref="LobbyMenu"/> prefab (tavern pre-game menu and lobby list) and directs the game from it.
/// PLAY asks the launcher to create a session. BACK cancels a creation in progress, leaves the lobby, or goes
/// back a state.
/// </summary>
public class LobbyMenuPresenter : ILobbyMenuHandler
{
    /// <summary>The instantiated menu panel, or null when it wasn't created in this scene.</summary>
    public LobbyMenu Menu { get; private set; }

    private readonly GameSessionLauncher launcher;
    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;

    /// <summary>True from the first Show* call until <see cref="Destroy"/>. Cleared by Destroy so an
    /// in-flight EnsureCreatedAsync discards its late result instead of linking a dead window.</summary>
    private bool menuRequested;

    /// <summary>The countdown panel render + clock, or null while none is showing. Created on entering
    /// countdown and hidden when it ends.</summary>
    private ScenePhaseTimer countdownTimer;

    /// <summary>How long the seats take to fly off the bottom when leaving a room.</summary>
    private const float SeatsLeaveSeconds = 0.3f;

    /// <summary>The running leave sequence, so a second press doesn't start another.</summary>
    private Tween leaving;

    /// <summary>Set when a room is left, so the next pre-game menu keeps the title wood standing.</summary>
    private static bool titleWoodStands;

    public LobbyMenuPresenter(GameSessionLauncher launcher, GameManager gameManager, GameUIManager uiManager)
    {
        this.launcher = launcher;
        this.gameManager = gameManager;
        this.uiManager = uiManager;
    }

    /// <summary>True in the two menu states this window stands in for.</summary>
    public static bool StateUsesLobbyMenu(GameState state)
    {
        return state == GameState.PreGame || state == GameState.Lobby;
    }

    /// <summary>
    /// Shows the pre-game tavern menu and the game wood beside it.
    /// </summary>
    public async void ShowPreGame()
    {
        // The await yields, so Destroy or another Show* may run meanwhile; Menu is null here when
        // the load failed, was discarded, or lacked the component.
        await EnsureCreatedAsync();
        if (Menu == null)
        {
            return;
        }

        RefreshLoadButton();
        RefreshCreateQuestButton();
        // The flag is read once and cleared, so only the first pre-game menu after leaving a room
        // keeps the title wood standing.
        Menu.ShowPreGame(titleWoodStands);
        titleWoodStands = false;
        GameUIManager.SetEventSystemSelectedGameObject(Menu.GetDefaultEventSystemSelectedGameObject());
    }

    /// <summary>
    /// Shows the lobby list beside the wood.
    /// </summary>
    public async void ShowLobby()
    {
        await EnsureCreatedAsync();
        if (Menu == null)
        {
            return;
        }

        // With no game manager the lobby is shown as if quest creation were off.
        Menu.ShowLobby(gameManager != null && gameManager.QuestCreationActive);
        GameUIManager.SetEventSystemSelectedGameObject(Menu.GetDefaultEventSystemSelectedGameObject());
    }

    /// <summary>
    /// Mirrors the server's single countdown state onto the window's timer panel.
    /// </summary>
    /// <param name="isCountingDown">Whether a start countdown is running.</param>
    /// <param name="countdownRemainingSeconds">Whole seconds remaining, to the display.</param>
    public void ApplyCountdownState(bool isCountingDown, int countdownRemainingSeconds)
    {
        Menu?.ApplyCountdownState(isCountingDown, countdownRemainingSeconds);

        // The timer panel is only shown when the menu can give a viewport; any other case falls to
        // Hide, so a lost viewport also hides the timer.
        if (isCountingDown && Menu != null && Menu.TryGetCountdownViewport(out Rect viewport))
        {
            // Built lazily once and reused for later countdowns; the menu's sorting, outline,
            // scale and punch are read only at that first creation.
            countdownTimer ??= new ScenePhaseTimer(
                uiManager,
                Menu.CountdownSortingOrder,
                Menu.CountdownNumeralOutline,
                Menu.CountdownNumeralScale,
                Menu.CountdownTickPunch);
            countdownTimer.Show(viewport, countdownRemainingSeconds);
        }
        else
        {
            countdownTimer?.Hide();
        }

        // The countdown panel can cover or remove the selected control, so the dpad focus is
        // checked after every change.
        SelectDefaultIfLost();
    }

    /// <summary>
    /// Puts the four-letter code on the lobby menu (empty clears).
    /// </summary>
    public void SetGameCode(string gameCode)
    {
        Menu?.SetGameCode(gameCode);
    }

    /// <summary>
    /// Whether the window's own wood is overlaying the fixed camera wood right now.
    /// </summary>
    public bool TitleWoodShown => Menu != null && Menu.TitleBar != null && Menu.TitleBar.WoodShown;

    /// <summary>
    /// The first beat of a session creation: the lobby goes quiet while the session is being created.
    /// </summary>
    public void BeginSessionCreation()
    {
        Menu?.BeginSessionCreation();
        SelectDefaultIfLost();
    }

    /// <summary>
    /// Progress of the session creation so far, 0 to 1, for the creating pill to fill with.
    /// </summary>
    public void UpdateSessionProgress(float progress, string statusText)
    {
        Menu?.UpdateSessionProgress(progress, statusText);
    }

    /// <summary>
    /// Settles the menu once a session creation is over, on every outcome, success or abort.
    /// </summary>
    public void EndSessionCreation()
    {
        // Both buttons are refreshed before the menu settles, so a save made or a quest toggle
        // changed during creation shows at once.
        RefreshLoadButton();
        RefreshCreateQuestButton();
        Menu?.EndSessionCreation();
        SelectDefaultIfLost();
    }

    /// <summary>
    /// Keeps the dpad pointing at a live control when the one it sat on is gone.
    /// </summary>
    private void SelectDefaultIfLost()
    {
        if (Menu == null)
        {
            return;
        }

        GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // A selection that is only deactivated counts as lost too, since the dpad can't move from
        // a hidden control.
        if (current == null || !current.activeInHierarchy)
        {
            GameUIManager.SetEventSystemSelectedGameObject(Menu.GetDefaultEventSystemSelectedGameObject());
        }
    }

    /// <summary>
    /// Rewrites LOAD QUEST's visibility and availability from the current pack's saves.
    /// </summary>
    public void RefreshLoadButton()
    {
        if (Menu == null)
        {
            return;
        }

        // Non-DLC packs, no game manager and demo builds where the experiment setting applies all
        // hide the button; it is then never shown as merely disabled.
        if (gameManager == null || !gameManager.IsDlcPack || LocalExperimentSettings.DemoFor_enableSaveLoad(BuildFlavors.IsDemo))
        {
            Menu.SetLoadButton(false, false);
            return;
        }

        int saveCount = DlcSaveSystem.Service.ListSlots(GameManager.SelectedGamePackId).Count;
        // Visible for any DLC pack, but only clickable when the selected pack has at least one
        // save slot.
        Menu.SetLoadButton(true, saveCount > 0);
    }

    /// <summary>
    /// Shows the creator pack's make-a-quest toggle for this game, on when quest creation is active.
    /// </summary>
    public void RefreshCreateQuestButton()
    {
        if (Menu == null)
        {
            return;
        }

        // Visibility depends only on the static selected pack id, so it holds even without a game
        // manager.
        bool visible = GameManager.SelectedGamePackId == "CreatorContent";
        bool active = gameManager != null && gameManager.QuestCreationActive;
        Menu.SetCreateQuestButton(visible, active);
    }

    /// <summary>
    /// Releases the panel.
    /// </summary>
    public void Destroy()
    {
        countdownTimer?.Hide();
        // Cleared before the singleton is destroyed so that an EnsureCreatedAsync still awaiting
        // the load sees it and throws away its late result.
        menuRequested = false;
        AddressablePrefabService.Instance.DestroySingleton("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LobbyMenu.prefab");
        Menu = null;
    }

    /// <summary>
    /// Loads the menu. It's awaited by every Show* call before the caller touches Menu, so the
    /// guard afterwards keeps a second request that raced past this one from making two panels.
    /// </summary>
    private async Task EnsureCreatedAsync()
    {
        // Set before the early return too, so a Show* after Destroy marks the menu wanted again.
        menuRequested = true;
        if (Menu != null)
        {
            return;
        }

        GameObject created = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LobbyMenu.prefab");
        // Destroy ran while the prefab was loading; the freshly made instance is destroyed rather
        // than linked.
        if (!menuRequested)
        {
            AddressablePrefabService.Instance.DestroySingleton("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LobbyMenu.prefab");
            return;
        }
        // Another request finished first and set Menu; this one keeps the existing panel instead
        // of replacing it.
        if (Menu != null)
        {
            return;
        }
        if (created == null)
        {
            Debug.LogWarning("[LobbyMenuPresenter] Failed to load LobbyMenu prefab.");
            return;
        }

        Menu = created.GetComponent<LobbyMenu>();
        if (Menu == null)
        {
            Debug.LogError("[LobbyMenuPresenter] LobbyMenu prefab is missing the LobbyMenu component.");
            return;
        }

        // Initialize runs only once per panel, on the path that first assigns Menu.
        Menu.Initialize(this);
    }

    public void PlayPressed()
    {
        launcher?.OnPlayButtonClicked();
    }

    public void SettingsPressed()
    {
        uiManager?.SettingsButtonPressed();
    }

    public void QuitPressed()
    {
        if (!PlatformCapabilities.Current.CanQuit)
        {
            return;
        }
        Application.Quit();
    }

    public void BackPressed()
    {
        if (gameManager == null)
        {
            return;
        }

        // Cancelling only applies in the main menu while the launcher is creating; a lobby press
        // always leaves the room, and anything else goes back a state.
        if (gameManager.currentState == GameState.PreGame && launcher != null && launcher.IsCreating)
        {
            launcher.CancelCreation();
        }
        else if (gameManager.currentState == GameState.Lobby)
        {
            LeaveRoom();
        }
        else
        {
            gameManager.OnBackButtonPressed();
        }
    }

    /// <summary>
    /// Seats the party off the bottom, then asks the game to leave once they are gone.
    /// </summary>
    public void LeaveRoom()
    {
        // A leave already running is not restarted; a second press during the 0.3 s slide is
        // ignored.
        if (gameManager == null || (leaving != null && leaving.IsActive()))
        {
            return;
        }

        PlayerGridUIManager seats = uiManager != null ? uiManager.PlayerGridUI : null;
        // Without seats, the menu or motion, the room is left at once, skipping the slide and
        // leaving titleWoodStands unset.
        if (seats == null || Menu == null || !HostUiMotion.Enabled)
        {
            gameManager.OnBackButtonPressed();
            return;
        }

        seats.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, SeatsLeaveSeconds);
        // The interval equals the seat slide, so the back action fires as the seats leave the
        // screen, 0.3 s after the press.
        leaving = DOTween.Sequence()
            .AppendInterval(SeatsLeaveSeconds)
            .AppendCallback(() =>
            {
                titleWoodStands = true;
                gameManager.OnBackButtonPressed();
            })
            .SetLink(Menu.gameObject);
    }

    public void ChangePackPressed()
    {
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Doors_Exiting_1.ToSoundEffectKey());
        SceneManager.LoadScene(RenraVoScene.GameSelection.ToString());
    }

    public void LoadPressed()
    {
        uiManager?.OpenLoadGameMenu();
    }

    /// <summary>
    /// Flips make-a-quest for the next session; turning it on goes straight on to PLAY.
    /// </summary>
    public void CreateQuestPressed()
    {
        if (gameManager == null)
        {
            return;
        }
        if (gameManager.QuestCreationActive)
        {
            gameManager.SetQuestCreationActive(false);
            RefreshCreateQuestButton();
        }
        else
        {
            // The flag is set and the button redrawn before PLAY so the session launched next is
            // created as a quest-creation session.
            gameManager.SetQuestCreationActive(true);
            RefreshCreateQuestButton();
            launcher?.OnPlayButtonClicked();
        }
    }

    /// <summary>
    /// Walks into the tavern view.
    /// </summary>
    public void TavernPressed()
    {
        uiManager?.TavernViewPresenter?.EnterTavern();
    }
}
