using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Febucci.UI;
using TMPro;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Syretec;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// GameUIManager handles the game's UI: the addressable menus, the prompt,
/// the timer, error text, the game code and the player and answer grids.
/// </summary>
public class GameUIManager : MonoBehaviour, IPauseMenuHandler, ISettingsMenuHandler
{
    [Header("UI References (Individual Objects)")]
    [SerializeField] public GameObject sceneCamera;
    [SerializeField] public GameObject canvas;
    [SerializeField] public EnvironmentManager2D backgroundManager;
    [SerializeField] public FadePanel fadePanel;
    private IEnvironmentManager activeEnvironmentManager;
    public IEnvironmentManager EnvironmentManager
    {
        // A null override falls back to the shared background manager, so assigning null (as
        // ReturnToSceneStage does) hands the scenery back to it.
        get => activeEnvironmentManager ?? backgroundManager;
        set => activeEnvironmentManager = value;
    }
    [SerializeField] public GameObject inGameCodeContainer;
    [SerializeField] private InGameCodeBanner inGameCodeBanner;
    [SerializeField] public PromptUIHandler promptUIHandler;
    public LobbyMenuPresenter LobbyMenuPresenter { get; private set; }
    public TavernViewPresenter TavernViewPresenter { get; private set; }
    [SerializeField] public TMP_Text timerText;
    AnimatedHourglassTimer animatedTimer;
    [SerializeField] public GameObject turnCounterContainer;
    [SerializeField] public TMP_Text errorText;
    [SerializeField] private TMP_Text dungeonMasterThinkingHardText;
    [SerializeField] public PlayerGridUIManager PlayerGridUI;
    [SerializeField] public GameObject playerGridBackground;
    [SerializeField] public QuestBoard questBoard;
    [SerializeField] public ObjectLauncherCanvasViewManager objectLauncherCanvasViewHandler;
    [SerializeField] public TavernViewMenu tavernViewMenu;

    [Header("Addressable menus (loaded at runtime)")]
    [Tooltip("Optional. If set, pause/settings are parented under this transform. If null, they are instantiated as standalone scene roots (each prefab is its own canvas).")]
    [SerializeField] private Transform addressableMenuParent;
    public LoadGameMenu loadGameMenu { get; private set; }
    public PauseMenu pauseMenu { get; private set; }
    public SettingsMenu settingsMenu { get; private set; }

    [SerializeField] public GameManager gameManager;
    MicrophoneTalkingController microphoneTalkingController;
    /// <summary>
    /// Kept so a talking controller created later, when microphone talking is switched on, still
    /// receives the source that was registered before it existed.
    /// </summary>
    IPhoneMicSource phoneMicSource; // registered before the talking controller exists; handed to it at creation
    public MicrophoneTalkingController MicrophoneTalking => microphoneTalkingController;
    /// <summary>Route phone-microphone input to the talking controller, whenever it (re)appears.</summary>
    public void SetPhoneMicSource(IPhoneMicSource source)
    {
        // Stored even when no controller exists yet; EnableMicrophoneTalkingController passes it
        // on when it creates one.
        phoneMicSource = source;
        microphoneTalkingController?.SetPhoneMicSource(source);  // a no-op when the desktop mic is off
    }
    public PlayerSlotContextPanelPresenter PlayerSlotContextPanels { get; private set; }

    [Header("Grid UI References")]
    [SerializeField] public AnswerGridUIManager AnswerGridUI;
    [SerializeField] public AnswerSlot topVoteSlot;

    [Header("Choice Voting UI")]
    [SerializeField] public ChoiceVotingUIManager choiceVotingUIManager;

    [Header("Typewriter Settings")]
    [SerializeField] private float defaultCharDelay = 0.025f;

    private Sequence errorTextVisualsTween;

    private bool inGameCodeAnchorsCaptured;
    private Vector2 inGameCodeAuthoredMin;
    private Vector2 inGameCodeAuthoredMax;

    // Shows `content` one character at a time into `label` (used for the game-code
    // reveal and the choice ranking).
    public IEnumerator TypeTextRoutine(TMP_Text label, string content, float charDelay = -1f)
    {
        if (label == null)
            yield break;

        // Zero or a negative delay, including the -1 default, falls back to defaultCharDelay. For
        // example, a 20-character code at 0.025 s per character takes about 0.5 s to reveal.
        if (charDelay <= 0f)
            charDelay = defaultCharDelay;

        // The label is cleared before the first wait, so an empty content string leaves it blank
        // and the routine ends at once.
        label.text = string.Empty;

        foreach (char c in content)
        {
            label.text += c;
            yield return new WaitForSeconds(charDelay);
        }
    }

    public void Start() {
        // Input flows through RewiredInputHandler alone; Rewired composes the
        // keyboard, mouse, joystick and phone action maps on its own.
        if (RewiredInputHandler.Instance != null) {
            RewiredInputHandler.Instance.OnUICancelButtonDown += OnPlayerJoystickCancel;
            RewiredInputHandler.Instance.OnTabRightButtonDown += OnPlayerJoystickTabRight;
            RewiredInputHandler.Instance.OnTabLeftButtonDown += OnPlayerJoystickTabLeft;
            RewiredInputHandler.Instance.OnStartButtonDown += OnPlayerJoystickStart;
            RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected += RestoreDefaultSelectionForNavigation;
        } else {
            Debug.LogError("RewiredInputHandler.Instance not found!");
        }
    }

    void OnDestroy() {
        GameSettings.EnableMicrophoneTalkingChanged -= OnEnableMicrophoneTalkingChanged;
        if (RewiredInputHandler.Instance != null) {
            RewiredInputHandler.Instance.OnUICancelButtonDown -= OnPlayerJoystickCancel;
            RewiredInputHandler.Instance.OnTabRightButtonDown -= OnPlayerJoystickTabRight;
            RewiredInputHandler.Instance.OnTabLeftButtonDown -= OnPlayerJoystickTabLeft;
            RewiredInputHandler.Instance.OnStartButtonDown -= OnPlayerJoystickStart;
            RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected -= RestoreDefaultSelectionForNavigation;
        }

        // These keys must match the ones the Ensure methods load with, or the menu instances would
        // outlive this manager.
        AddressablePrefabService.Instance.DestroySingleton("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/PauseMenu.prefab");
        AddressablePrefabService.Instance.DestroySingleton("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/SettingsMenu.prefab");
        AddressablePrefabService.Instance.DestroySingleton("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LoadGameMenu.prefab");
        LobbyMenuPresenter?.Destroy();
        pauseMenu = null;
        settingsMenu = null;
        loadGameMenu = null;
    }

    private async Task EnsurePauseMenuAsync()
    {
        // Returns early once loaded, so the handler and the NavigatedDownFromBottomButton
        // subscription are attached only once per instance.
        if (pauseMenu != null)
            return;

        GameObject go = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/PauseMenu.prefab",
            addressableMenuParent);
        if (go == null)
            return;

        pauseMenu = go.GetComponent<PauseMenu>();
        if (pauseMenu == null)
            return;

        pauseMenu.SetMenuHandlerForRuntime(this);
        pauseMenu.NavigatedDownFromBottomButton += OnPauseMenuNavigatedDownFromBottomButton;
    }

    private void OnPauseMenuNavigatedDownFromBottomButton()
    {
        PlayerSlotContextPanels?.OpenFromPauseMenu();
    }

    private async Task EnsureSettingsMenuAsync()
    {
        if (settingsMenu != null)
            return;

        GameObject go = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/SettingsMenu.prefab",
            addressableMenuParent);
        if (go == null)
            return;

        settingsMenu = go.GetComponent<SettingsMenu>();
        // A prefab without SettingsMenu leaves settingsMenu null, and callers then return without
        // showing anything.
        settingsMenu?.SetMenuHandlerForRuntime(this);
    }

    private async Task EnsureLoadGameMenuAsync()
    {
        if (loadGameMenu != null)
            return;

        GameObject go = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LoadGameMenu.prefab",
            addressableMenuParent);
        if (go == null)
            return;

        loadGameMenu = go.GetComponent<LoadGameMenu>();
        if (loadGameMenu == null)
            Debug.LogError("[GameUIManager] LoadGameMenu prefab is missing the LoadGameMenu component");
    }

    public void Initialize() {
        // Everything after this assumes gameManager and its SessionLauncher are set, and
        // SetInitialUI needs LobbyMenuPresenter, so Initialize must run before any other UI call.
        LobbyMenuPresenter = new LobbyMenuPresenter(gameManager.SessionLauncher, gameManager, this);
        TavernViewPresenter = new TavernViewPresenter(tavernViewMenu, LobbyMenuPresenter, PlayerGridUI);

        PlayerGridUI.Initialize();

        // The answer grid reads its ballot from GameManager's current answers.
        AnswerGridUI.Initialize();
        // A delegate rather than a value, so the grid always reads whichever answer list
        // GameManager holds at the moment it asks.
        AnswerGridUI.Ballot = () => gameManager != null ? gameManager.currentAnswers : null;
        SetDrawingCommunicatorForAnswerSlots(gameManager != null ? gameManager.DrawingCommunicator : null);

        // Panels are created before microphone talking, so the controller that talking creates is
        // pushed into existing panels.
        InitializePlayerSlotContextPanels();
        InitializeMicrophoneTalking();

        SetInitialUI();
    }

    public void SetDrawingCommunicatorForAnswerSlots(IDrawingCommunicator communicator)
    {
        AnswerGridUI?.SetDrawingCommunicator(communicator);

        if (topVoteSlot != null)
            topVoteSlot.SetDrawingCommunicator(communicator);
    }

    public void SetSceneCameraActive(bool active) {
        sceneCamera.gameObject.SetActive(active);
    }

    // Home the shared background on the main menu and release any scene-owned scenery.
    public void ReturnToSceneStage(EnvironmentTransitionSpec spec, Action onBackgroundReady = null)
    {
        SetSceneCameraActive(true);
        EnvironmentManager = null;
        backgroundManager.TransitionToEnvironment(spec, onBackgroundReady);
    }

    public void SetCanvasActive(bool active) {
        canvas.gameObject.SetActive(active);
    }

    // Lay the game-code banner out for the current screen. The RectTransform bounds are
    // a property of the layout, not the banner content, so the authored bounds are captured once.
    public void PlaceInGameCode(InGameCodePlacement placement)
    {
        if (inGameCodeContainer == null)
            return;

        RectTransform rect = (RectTransform)inGameCodeContainer.transform;
        // Authored anchors are captured on the first call only. Each later placement is then
        // derived from the authored layout rather than from the previous placement.
        if (!inGameCodeAnchorsCaptured)
        {
            inGameCodeAuthoredMin = rect.anchorMin;
            inGameCodeAuthoredMax = rect.anchorMax;
            inGameCodeAnchorsCaptured = true;
        }

        var (min, max) = InGameCodeBannerAnchors.For(placement, inGameCodeAuthoredMin, inGameCodeAuthoredMax);
        rect.anchorMin = min;
        rect.anchorMax = max;
    }

    // Place the hourglass for the given viewport.
    public void PlaceTimer(Rect? viewport)
    {
        Hourglass()?.Place(viewport);
    }

    public InGameCodeBanner InGameCodeBanner => inGameCodeBanner;

    private string shownGameCode;

    public void SetGameCode(string gameCode)
    {
        shownGameCode = gameCode;
        LobbyMenuPresenter?.SetGameCode(gameCode);
        inGameCodeBanner.Show(gameCode);
    }

    /// <summary>
    /// Sets the prompt's text and the *pending* layout for it. The typewriter effect
    /// is used only once the hero's name is set (or without a GameManager).
    /// </summary>
    public void SetPromptTextAndLayout(string prompt, bool useTypewriterEffect = true, float? tryMatchingAudioDuration = null, Syretec.ReadingPrompt.PromptHeightPolicy policy = Syretec.ReadingPrompt.PromptHeightPolicy.Story, string speakerName = null)
    {
        bool typewriter = useTypewriterEffect && (gameManager == null || gameManager.heroNameSet);
        promptUIHandler.SetTextAndLayout(prompt, typewriter, tryMatchingAudioDuration, policy, speakerName);
    }

    // Shows the container / prompt with the given text and layout.
    public void ShowPrompt(string prompt, bool useTypewriterEffect = true, float? tryMatchingAudioDuration = null, Syretec.ReadingPrompt.PromptHeightPolicy policy = Syretec.ReadingPrompt.PromptHeightPolicy.Story, string speakerName = null, string revealLoopSoundKey = null, string speakerId = null)
    {
        promptUIHandler.Show(prompt, useTypewriterEffect, tryMatchingAudioDuration, policy, speakerName, revealLoopSoundKey, speakerId);
    }
    public void ShowPrompt()
    {
        promptUIHandler.Show();
    }
    public void HidePrompt()
    {
        promptUIHandler.Hide();
    }
    public string GetPromptText()
    {
        return promptUIHandler.GetText();
    }
    public void ClearPromptText()
    {
        promptUIHandler.ClearText();
    }

    // Set the *pending* layout of the active container; its text content is a
    // separate call (SetPromptTextAndLayout).
    public void SetPromptLayout(Syretec.ReadingPrompt.PromptHeightPolicy policy)
    {
        promptUIHandler.SetLayout(policy);
    }

    // Set the timer's displayed text, and drive the hourglass to match.
    public void SetTimerText(string timerValue)
    {
        timerText.text = timerValue;
        // Text that is not a whole number, such as an empty string, updates the label but leaves
        // the hourglass where it was.
        if (int.TryParse(timerValue, out var seconds))
            Hourglass()?.SetSeconds(seconds);
    }

    AnimatedHourglassTimer Hourglass()
    {
        // Looked up lazily and includes inactive parents, because SetInitialUI deactivates the
        // timer's parent.
        if (animatedTimer == null && timerText != null)
            animatedTimer = timerText.GetComponentInParent<AnimatedHourglassTimer>(true);
        return animatedTimer;
    }

    // Setup at application start: show the pre-game menu and blank out the in-play UI.
    public void SetInitialUI() {
        LobbyMenuPresenter.ShowPreGame();

        PlayerGridUI.SetGridActive(true);
        PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0f, 0f);

        pauseMenu?.HideMenu(0f, 0f);
        promptUIHandler?.Hide();
        // The parent is hidden as well as the text itself, so the hourglass around the timer
        // disappears too.
        timerText.gameObject.transform.parent.gameObject.SetActive(false);
        timerText.gameObject.SetActive(false);
        if (turnCounterContainer != null)
            turnCounterContainer.gameObject.SetActive(false);
        ObjectLauncherManager.Instance?.TargetZoneMap?.Hide();   // no-op if launcher is unavailable
        objectLauncherCanvasViewHandler?.ShowAtPosition(ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.Above);
        if (errorText != null)
        {
            errorText.gameObject.SetActive(false);
            errorText.text = string.Empty;
        }
        AnswerGridUI.SetGridActive(false);
        topVoteSlot.gameObject.SetActive(false);
        questBoard.SetContainerActive(false);
        settingsMenu?.HideMenu(0f, 0f);
        inGameCodeContainer.SetActive(false);
        // An empty roster clears every slot for the pre-game state.
        PlayerGridUI.UpdatePlayerSlots(new List<Player>(), GameState.PreGame);
    }

    public void ShowErrorMessage(string message, float showForDuration = 0f)
    {
        if (errorText == null)
        {
            return;
        }

        // A previous message's fade may have left alpha at 0, so it is restored before showing.
        errorText.alpha = 1f;
        errorText.text = message ?? string.Empty;
        errorText.gameObject.SetActive(true);

        // do a punch scale
        errorText.rectTransform.localScale = Vector3.one;
        // Killing the old sequence stops its fade and hide callback, which would otherwise blank
        // out this newer message.
        errorTextVisualsTween.Kill();
        errorTextVisualsTween = DOTween.Sequence();
        errorTextVisualsTween.Append(errorText.rectTransform.DOPunchScale(new Vector3(0.1f, 0.1f, 0f), 0.2f, 10, 1f));
        // A duration of 0.01 s or less keeps the message until HideErrorMessage is called. With 4
        // s, the total is a 0.2 s punch, then 4 s shown, then a 1 s fade, about 5.2 s in all.
        if (showForDuration > 0.01f)
        {
            errorTextVisualsTween.AppendInterval(showForDuration).Append(errorText.DOFade(0f, 1f)).AppendCallback(() => { HideErrorMessage(); });
        }
    }

    public void HideErrorMessage()
    {
        if (errorText == null)
        {
            return;
        }

        errorText.text = string.Empty;
        errorText.gameObject.SetActive(false);
    }

    // Update the turn bookmark: filled ribbons = turns taken; the rest show the limit
    public void SetTurnCount(int current, int limit)
    {
        var ribbon = turnCounterContainer != null
            ? turnCounterContainer.GetComponent<Syretec.ReadingPrompt.TurnBookmarkView>()
            : null;
        if (ribbon != null) ribbon.SetTurn(current, limit);
        // No bookmark prefab wired: the count is silent rather than an error.
    }

    public void ResetTopVoteSlot()
    {
        if (topVoteSlot == null) return;

        // Only the character model is released; the slot's active state is left unchanged.
        topVoteSlot.characterRepresentationSlot.UnloadAndDestroyCurrentCharacter();
    }

    public void SetTopVoteSlot(Answer answer, bool showPlayerNames, bool showVotes, IReadOnlyList<AnswerCardAuthor> authors = null)
    {
        // Show it first, then set the answer and stand the slot.
        topVoteSlot.gameObject.SetActive(true);
        topVoteSlot.SetAnswer(answer, showPlayerNames, showVotes, false, true, false, true, false, authors);
        StandTopVoteSlot();
    }

    // Stands the top vote slot for the reveal in the canvas space. When fitting the
    // polaroid changes it, the layout is computed once more before standing.
    private void StandTopVoteSlot()
    {
        RectTransform space = (RectTransform)canvas.transform;
        RevealCardLayout layout = TopVoteLayout(space);

        // Fitting the polaroid can resize the face, which changes the rest bounds the layout is
        // derived from, so the layout is recomputed.
        if (topVoteSlot.FitPolaroidTo(layout))
            layout = TopVoteLayout(space);

        topVoteSlot.StandForReveal(layout, space);
    }

    // The wood top is the prompt's page bottom; the limit from the top is the
    // player pool's top over the slot's horizontal span, if any.
    private RevealCardLayout TopVoteLayout(RectTransform space)
    {
        // Where the slot plants its face, rotation included, in the space's coordinates.
        Transform slot = topVoteSlot.transform;
        var rest = topVoteSlot.FaceAtRest;
        // The face's left and right edges are taken through the slot's own transform, so rotation
        // and scale are included in canvas space.
        float left = space.InverseTransformPoint(slot.TransformPoint(new Vector3(rest.xMin, 0f, 0f))).x;
        float right = space.InverseTransformPoint(slot.TransformPoint(new Vector3(rest.xMax, 0f, 0f))).x;
        float? poolTop = PlayerGridUI.TopOver(space, left, right);
        float woodTop = promptUIHandler.PageBottom;
        // Converts the pool's top into a distance from the canvas top. With yMax 540 and poolTop
        // 200, the limit is 340. With no pool over the span, there is no limit.
        float? limitFromTop = poolTop == null ? (float?)null : space.rect.yMax - poolTop.Value;
        return RevealCardLayout.For(woodTop, limitFromTop, space.rect.height);
    }

    /// <summary>The launcher's cage point under the top vote slot's die rest.
    /// Null without the launcher or the slot, or when no cage point is found.</summary>
    public Vector3? TopVoteDieRest()
    {
        var launcher = ObjectLauncherManager.Instance;
        if (launcher == null || topVoteSlot == null) return null;

        RectTransform space = (RectTransform)canvas.transform;
        Vector2 slotInSpace = space.InverseTransformPoint(topVoteSlot.DieRest);
        // The launcher takes a point normalized to the canvas rect, 0 to 1 on each axis.
        if (!launcher.TryGetCagePointAt(Rect.PointToNormalized(space.rect, slotInSpace), out Vector3 point)) return null;
        return point;
    }

    public void SetTopVoteSlotActive(bool active)
    {
        topVoteSlot.gameObject.SetActive(active);
    }

    public async void SettingsButtonPressed() {
        await EnsureSettingsMenuAsync();
        if (settingsMenu == null)
            return;

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Click_1.ToSoundEffectKey());

        // Read before ToggleMenu, so true means settings are about to open.
        bool showingSettingsForNext = !settingsMenu.showingMenu;
        if (showingSettingsForNext)
            PlayerSlotContextPanels?.OnSettingsMenuOpened();

        settingsMenu.ToggleMenu(0f, 0.2f, 0.2f);
        // The player grid and its background are hidden while settings are open and shown again
        // once they close.
        PlayerGridUI.SetGridActive(!showingSettingsForNext);
        playerGridBackground.gameObject.SetActive(!showingSettingsForNext);

        // Settings just closed: apply edits made while open, refresh the room page,
        // then restore focus to the topmost menu's default selection.
        if (!showingSettingsForNext) {
            // Lobby settings edited while the menu was open are applied only on close.
            gameManager?.ApplyLobbyTunableSettings();
            pauseMenu?.RefreshRoomPage();
            // Focus goes back to whichever menu is now topmost, not necessarily the one settings
            // was opened from.
            SetEventSystemSelectedGameObject(GetTopmostMenuDefaultSelection());
        }
    }

    public event Action<bool> PauseVisibilityChanged;

    private readonly PauseCover pauseCover = new PauseCover();

    public void PauseMenuVisibilityChanged(bool visible)
    {
        if (visible) {
            // Cover and Uncover use the same lobby menu, and the grid is raised above the pause
            // menu only while it is visible.
            pauseCover.Cover(LobbyMenuPresenter?.Menu, inGameCodeContainer);
            PlayerGridUI?.SetShownAbovePauseMenu(true);
            gameManager?.RefreshPlayerGrid();
            // Opening the menu peeks every open slot.
            PlayerSlotContextPanels?.PeekAllSlots();
        }
        else
        {
            // Panels are told before the grid drops back below the menu and before the lobby is
            // uncovered, the reverse of the opening order.
            PlayerSlotContextPanels?.OnPauseMenuHidden();
            PlayerGridUI?.SetShownAbovePauseMenu(false);
            gameManager?.RefreshPlayerGrid();
            pauseCover.Uncover(LobbyMenuPresenter?.Menu);
        }
        PauseVisibilityChanged?.Invoke(visible);
    }

    public PauseContext DescribePause()
    {
        // Without a GameManager there is nothing to describe, so the default context is returned.
        if (gameManager == null)
            return default;

        return PauseContext.For(
            gameManager.currentState,
            shownGameCode,
            GameSettings.HideGameCode,
            turnCounterContainer != null && turnCounterContainer.activeInHierarchy,
            gameManager.turnsTaken,
            gameManager.turnLimit);
    }

    public void BackFromTavernButtonPressed()
    {
        TavernViewPresenter.ExitTavern();
    }

    public async void TogglePauseMenu() {
        await EnsurePauseMenuAsync();
        if (pauseMenu == null)
            return;

        // Captured before toggling so the selection matches the new state. Closing clears the
        // selection entirely.
        bool showingAfterToggle = !pauseMenu.showingMenu;
        pauseMenu.ToggleMenu(0f, 0.2f, 0.2f);

        if (showingAfterToggle) {
            SetEventSystemSelectedGameObject(pauseMenu.GetDefaultEventSystemSelectedGameObject());
        } else {
            SetEventSystemSelectedGameObject(null);
        }
    }

    // "File, Load Game" for the pack you're playing.
    public async void OpenLoadGameMenu() {
        // The load menu is offered only inside a DLC pack; otherwise a warning is logged and
        // nothing opens.
        if (gameManager == null || !gameManager.IsDlcPack) {
            Debug.LogWarning("[GameUIManager] OpenLoadGameMenu: not in a DLC pack");
            return;
        }
        await EnsureLoadGameMenuAsync();
        if (loadGameMenu == null)
            return;

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Click_1.ToSoundEffectKey());
        loadGameMenu.Configure(GameManager.SelectedGamePackId, HandleSaveSlotPicked);
        loadGameMenu.ShowMenu(0f, 0.2f);
    }

    void HandleSaveSlotPicked(string slotId) {
        if (gameManager == null)
            return;

        // The menu hides only on success. On failure it stays open and an error shows for 4 s.
        bool loaded = gameManager.LoadLionsLabyrinthSave(slotId);
        if (loaded)
        {
            loadGameMenu?.HideMenu(0.2f);   // the restored game shows through
            return;
        }

        // Load failed for some reason --
        // without this, the menu would vanish and the click would look ignored.
        ShowErrorMessage(Localization.T("loadGame.loadFailed"), 4f);
    }

    public static void SetEventSystemSelectedGameObject(GameObject gameObject) {
        // Without an active EventSystem the call does nothing.
        if (EventSystem.current == null)
        {
            return;
        }

        EventSystem.current.SetSelectedGameObject(gameObject);
    }

    /// <summary>
    /// The checks run from the topmost layer down: voice select, settings, load game, pause,
    /// tavern, any host menu, then the lobby. The first open menu wins.
    /// </summary>
    GameObject GetTopmostMenuDefaultSelection()
    {
        if (VoiceSelectMenu.IsOpen)
            return VoiceSelectMenu.DefaultSelection;

        if (settingsMenu != null && settingsMenu.showingMenu)
            return settingsMenu.GetRestoreSelection();

        if (loadGameMenu != null && loadGameMenu.showingMenu)
            return loadGameMenu.GetRestoreSelection();

        if (pauseMenu != null && pauseMenu.showingMenu)
            return pauseMenu.GetRestoreSelection();
        if (TavernViewPresenter != null && TavernViewPresenter.IsShowing)
        {
            return TavernViewPresenter.GetDefaultEventSystemSelection();
        }
        MenuPanelController host = MenuPanelController.TopmostHostMenu;
        if (host != null)
            return host.GetRestoreSelection();

        return LobbyMenuPresenter?.Menu?.GetRestoreSelection();
    }

    void RestoreDefaultSelectionForNavigation()
    {
        GameObject selection = GetTopmostMenuDefaultSelection();
        // An inactive selection is skipped, so navigation input does nothing rather than focusing
        // a hidden control.
        if (selection != null && selection.activeInHierarchy)
            SetEventSystemSelectedGameObject(selection);
    }

    // B / Escape / the phone's central button: the voice select menu handles it
    // first; then Settings; then the peeking slot panels; then the pause menu;
    // then the tavern. The lobby leaves the room, pre-game cancels the room
    // creation or enters the tavern, and elsewhere the policy decides whether
    // the pause menu opens.
    void OnPlayerJoystickCancel()
    {
        // The voice select menu consumes Cancel before anything else. When it handles the press,
        // no other layer reacts.
        if (VoiceSelectMenu.TryHandleCancel()) return;

        if (settingsMenu != null && settingsMenu.showingMenu)
        {
            // Settings takes priority over the pause menu, which may be open beneath it.
            settingsMenu.TryCloseOnGamepadBackOrStartWhenOpen();
        }
        else if (PlayerSlotContextPanels != null && PlayerSlotContextPanels.TryHandleCancel())
        {
            // Peeking cards close one at a time, outermost first.
        }
        else if (pauseMenu != null && pauseMenu.showingMenu)
        {
            pauseMenu.TryHandleGamepadBackWhenOpen();
        }
        else if (TavernViewPresenter.IsShowing)
        {
            TavernViewPresenter.HandleGamepadBack();
        }
        else if (gameManager.currentState == GameState.Lobby)
        {
            LobbyMenuPresenter.LeaveRoom();
        }
        else if (gameManager.currentState == GameState.PreGame)
        {
            // In pre-game, Cancel first aborts a room that is being created. Only when nothing is
            // being created does it enter the tavern.
            if (gameManager.SessionLauncher.IsCreating)
                gameManager.SessionLauncher.CancelCreation();
            else
                TavernViewPresenter.EnterTavern();
        }
        else if (PauseMenuInputPolicy.CancelOpensPauseMenu(
            gameManager.currentState, PlatformCapabilities.Current.BackButtonPauses))
        {
            TogglePauseMenu();
        }
    }

    void OnPlayerJoystickTabRight()
    {
        // Tab cycling is ignored while the voice select menu is open, so settings tabs beneath it
        // do not change.
        if (VoiceSelectMenu.IsOpen) return;
        settingsMenu?.TryCycleTabRightWhenOpen();
    }

    void OnPlayerJoystickTabLeft()
    {
        if (VoiceSelectMenu.IsOpen) return;
        settingsMenu?.TryCycleTabLeftWhenOpen();
    }

    // Start: close Settings, open Settings (PreGame), pause elsewhere. The voice
    // select menu gets it first.
    void OnPlayerJoystickStart()
    {
        // Start reaches the voice select menu through the same handler as Cancel, so it closes
        // that menu first.
        if (VoiceSelectMenu.TryHandleCancel()) return;

        if (settingsMenu != null && settingsMenu.showingMenu)
        {
            settingsMenu.TryCloseOnGamepadBackOrStartWhenOpen();
        }
        else if (gameManager.currentState == GameState.PreGame)
        {
            SettingsButtonPressed();
        }
        else
        {
            TogglePauseMenu();
        }
    }

    public void SetDungeonMasterThinkingHardTextVisibility(bool visible)
    {
        if (dungeonMasterThinkingHardText != null)
        {
            dungeonMasterThinkingHardText.gameObject.SetActive(visible);
            // When hiding, the text is left as it was; it is localized only when shown.
            if (!visible)
                return;

            string text = Localization.T("skillCheck.dmThinkingHard");
            var animator = dungeonMasterThinkingHardText.GetComponent<TextAnimator_TMP>();
            // With a Text Animator present, the text goes through textFull so the animator drives
            // the reveal; writing the TMP text directly would bypass it.
            if (animator != null)
                animator.textFull = text;
            else
                dungeonMasterThinkingHardText.text = text;
        }
    }

    /// <summary>
    /// Display multiple choice options (Three Card Monte branch).
    /// </summary>
    public void DisplayChoices(List<ChoiceOption> choices)
    {
        choiceVotingUIManager?.DisplayChoices(choices);
    }

    /// <summary>
    /// Update vote count for a specific choice.
    /// </summary>
    public void UpdateChoiceVotes(int choiceIndex, int voteCount)
    {
        choiceVotingUIManager?.UpdateChoiceVotes(choiceIndex, voteCount);
    }

    /// <summary>
    /// Highlight the winning choice.
    /// </summary>
    public void HighlightWinningChoice(int winningIndex)
    {
        choiceVotingUIManager?.HighlightWinningChoice(winningIndex);
    }

    /// <summary>
    /// Clears the displayed choices.
    /// </summary>
    public void ClearChoices()
    {
        choiceVotingUIManager?.ClearChoices(true);
    }

    /// <summary>
    /// Creates the player slot context panels once the grid is initialized,
    /// and folds the pause menu's prompts while a slot is peeking.
    /// </summary>
    void InitializePlayerSlotContextPanels()
    {
        // The pause-menu and CPU lookups are delegates because the pause menu loads only on demand
        // and may not exist yet.
        PlayerSlotContextPanels = new PlayerSlotContextPanelPresenter(
            PlayerGridUI,
            gameManager.PlayerRosterManager,
            CanOpenPlayerSlotContextPanels,
            () => pauseMenu != null ? pauseMenu.GetBottomButtonGameObject() : null,
            () => gameManager.Cpus);
        // Prompts fold while a slot is peeking; when no pause menu is loaded, the fold is skipped.
        PlayerSlotContextPanels.PeekChanged += (peeking) => pauseMenu?.FoldPrompts(peeking);
        // Null at this point unless talking is already on; InitializeMicrophoneTalking later
        // pushes the controller it creates.
        PlayerSlotContextPanels.SetMicrophoneController(microphoneTalkingController);
    }

    bool CanOpenPlayerSlotContextPanels()
    {
        bool pauseMenuShowing = pauseMenu != null && pauseMenu.showingMenu;
        bool settingsMenuShowing = settingsMenu != null && settingsMenu.showingMenu;
        return PlayerSlotContextPanelPolicy.CanOpen(
            gameManager != null ? gameManager.currentState : GameState.PreGame,
            pauseMenuShowing,
            settingsMenuShowing);
    }

    void InitializeMicrophoneTalking()
    {
        // Unsubscribed in OnDestroy. The current setting is applied right after subscribing,
        // because the event fires only on changes.
        GameSettings.EnableMicrophoneTalkingChanged += OnEnableMicrophoneTalkingChanged;
        if (GameSettings.EnableMicrophoneTalking)
            EnableMicrophoneTalkingController();
    }

    void OnEnableMicrophoneTalkingChanged(bool isEnabled)
    {
        if (isEnabled)
        {
            EnableMicrophoneTalkingController();
            return;
        }

        DisableMicrophoneTalkingController();
    }

    void EnableMicrophoneTalkingController()
    {
        // Created once and reused, so enabling twice keeps a single component and its slot list.
        if (microphoneTalkingController == null)
        {
            microphoneTalkingController = gameObject.AddComponent<MicrophoneTalkingController>();
            // The slot list is copied when the controller is created, so slots added to the grid
            // later are not included.
            microphoneTalkingController.Initialize(PlayerGridUI.Slots.ToList());
            if (phoneMicSource != null)
                microphoneTalkingController.SetPhoneMicSource(phoneMicSource);
        }

        PlayerSlotContextPanels?.SetMicrophoneController(microphoneTalkingController);
    }

    void DisableMicrophoneTalkingController()
    {
        if (microphoneTalkingController != null)
        {
            // Only the component is destroyed, not this GameObject. The reference is cleared so a
            // later enable creates a fresh one.
            Destroy(microphoneTalkingController);
            microphoneTalkingController = null;
        }

        // Panels are told the controller is gone so they stop using the destroyed component.
        PlayerSlotContextPanels?.SetMicrophoneController(null);
    }

    // Used for initial phase after lobby has set up, before submit answers phase
    public static float SESSION_PROGRESS_BAR_PERCENTAGE_LLM_DOWNLOAD = 0.25f;
    public static float SESSION_PROGRESS_BAR_PERCENTAGE_LLM_INITIALIZE = 0.50f;
    public static float SESSION_PROGRESS_BAR_PERCENTAGE_ROOM_CREATION = 0.25f;
}
