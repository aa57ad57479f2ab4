/*
 * Drives the title-and-lobby menu panel: it routes button clicks to an ILobbyMenuHandler, switches
 * which buttons, book pages and join chrome are visible for the title, room-making, lobby and
 * countdown states, and slides the title and buttons away for the tavern and back. Initialize must
 * run first: it wires the clicks, records the anchored home positions that the tavern slides
 * return to, and subscribes to locale changes, which OnDestroy undoes. Every change to which title
 * buttons show ends in OnActionButtonsChanged, which lays out the title bar again and rewires its
 * navigation. The three stored tweens are killed before they are replaced, so each element has
 * only one slide running.
 */
using DG.Tweening;
using Syretec;
using Syretec.TitleLobby;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Uses the base class's canvas, ShowMenu and GetDefaultEventSystemSelectedGameObject. Most
/// serialized references are null-checked before use, so a missing piece is skipped rather than
/// failing.
/// </summary>
public class LobbyMenu : MenuPanelController
{
    [Header("Lobby Menu Content")]
    [SerializeField] GameObject titleLogo;
    [Tooltip("The banner, the lights and the room's dim in the title's pose or the lobby's.")]
    [SerializeField] TitleLobbyPoses poses;
    [SerializeField] RectTransform buttonsContainer;
    [SerializeField] GameObject playButton;
    [SerializeField] GameObject settingsButton;
    [SerializeField] GameObject changePackButton;
    [Tooltip("View Tavern on the title's bar: what the tavern catcher and the pad's Back do, as a button.")]
    [SerializeField] GameObject viewTavernButton;
    [SerializeField] GameObject quitButton;
    [SerializeField] GameObject sessionCreationBackButton;
    [SerializeField] GameObject leaveRoomButton;
    [SerializeField] GameObject loadButton;
    [SerializeField] GameObject createQuestButton;

    [Header("Title and book")]
    [Tooltip("The title's wood bar with every button but Play in a row on it.")]
    [SerializeField] TitleBar titleBar;
    [Tooltip("The title bar's wood, under the room's vignette (so not on the buttons' stage): it leaves for the tavern with the buttons.")]
    [SerializeField] RectTransform titleFoot;
    [SerializeField] GameObject lobbyBook;
    [Tooltip("The lobby book's entrance with the join page (a lobby shown without the room's making before it).")]
    [SerializeField] Syretec.HostUi.MenuOpenMotion lobbyMotion;
    [Tooltip("The lobby book's entrance with the room-making page (Play pressed): the book rises, the banner stays.")]
    [SerializeField] Syretec.HostUi.MenuOpenMotion sessionMotion;
    [Tooltip("The join page coming in on the open book (the room made: the room-making page becomes the lobby).")]
    [SerializeField] Syretec.HostUi.MenuOpenMotion joinMotion;
    [Tooltip("The lobby book's page group: it fades as the book drops away when the room's making is cancelled.")]
    [SerializeField] CanvasGroup lobbyPage;
    [Tooltip("The tavern's strings of lights hanging left and right of the banner (both strings' parent).")]
    [SerializeField] RectTransform lights;

    [Header("Lobby Screen Chrome (lobby-group only)")]
    [Tooltip("The lobby book's join page: the join lines and the code.")]
    [SerializeField] GameObject qrCodeImage;
    [Tooltip("\"Join from your phone:\" / dungeon.box / \"with room code:\" (the countdown takes their place).")]
    [SerializeField] GameObject joinLines;
    [SerializeField] GameObject gameCodeContainer;
    [SerializeField] TMPro.TMP_Text gameCodeText;
    [SerializeField] TMPro.TMP_Text joinInstructionsText;
    
    [SerializeField] GameObject showTavernButton;
    [SerializeField] SessionHourglass sessionCreationProgressBar;  // hourglass
    [SerializeField] GameStartCountdownPanel gameStartCountdownPanel;

    /// <summary>
    /// Set by Initialize. The click lambdas read it when a click happens, and while it is null a
    /// click does nothing.
    /// </summary>
    private ILobbyMenuHandler handler;
    /// <summary>
    /// Home positions captured in Initialize. SlideInFromTavern returns to them, and
    /// SlideOutForTavern offsets from them. They stay at zero if Initialize never ran or the
    /// matching reference was unassigned.
    /// </summary>
    private Vector2 titleLogoInitialPosition;
    private Vector2 buttonsContainerInitialPosition;
    private Vector2 titleFootInitialPosition;
    /// <summary>
    /// Held so that a new slide, or OnDestroy, can kill a running one. The canvas-disable tween is
    /// a separate timed sequence rather than part of either slide.
    /// </summary>
    private Tween titleLogoSlideTween;
    private Tween buttonsContainerSlideTween;
    private Tween tavernCanvasDisableTween;
    /// <summary>
    /// Remembered even when createQuestButton is unassigned, so that RefreshButtonLabels picks the
    /// same label after a locale change.
    /// </summary>
    private bool createQuestActive;
    /// <summary>
    /// Chooses the instruction text in ApplyJoinInstructions. It is set only by ShowLobby.
    /// </summary>
    private bool createQuestMode;

    public GameObject PlayButton => playButton;
    public GameObject SettingsButton => settingsButton;
    public GameObject ChangePackButton => changePackButton;
    public GameObject ViewTavernButton => viewTavernButton;
    public GameObject QuitButton => quitButton;
    public GameObject LeaveRoomButton => leaveRoomButton;
    public GameObject LoadButton => loadButton;
    public GameObject CreateQuestButton => createQuestButton;
    public GameObject TitleLogo => titleLogo;
    public GameObject QrCodeImage => qrCodeImage;
    public GameObject GameCodeContainer => gameCodeContainer;
    public TMPro.TMP_Text GameCodeText => gameCodeText;
    public GameObject ShowTavernButton => showTavernButton;
    
    public SessionHourglass SessionProgressBar => sessionCreationProgressBar;
    public GameStartCountdownPanel CountdownPanel => gameStartCountdownPanel;
    public TitleBar TitleBar => titleBar;
    public TitleLobbyPoses Poses => poses;
    public Syretec.HostUi.MenuOpenMotion SessionMotion => sessionMotion;
    public Syretec.HostUi.MenuOpenMotion JoinMotion => joinMotion;
    public Syretec.HostUi.MenuOpenMotion LobbyMotion => lobbyMotion;
    public RectTransform Lights => lights;
    /// <summary>
    /// Looks up the component on every access. It is null when there is no code text or no
    /// LetterStamp on it.
    /// </summary>
    public LetterStamp CodeStamp => gameCodeText != null
        ? gameCodeText.GetComponent<LetterStamp>()
        : null;
    /// <summary>Sorting order for the countdown card: one above this menu's canvas.</summary>
    public int CountdownSortingOrder => (canvas != null ? canvas.sortingOrder : 0) + 1;
    public float CountdownNumeralOutline => 0.36f;
    public float CountdownNumeralScale => 2.1f;
    public float CountdownTickPunch => 1.18f;

    /// <summary>
    /// Several buttons share a handler call: both Back buttons call BackPressed, and both tavern
    /// buttons call TavernPressed.
    /// </summary>
    public void Initialize(ILobbyMenuHandler handler)
    {
        this.handler = handler;

        WireButton(playButton, () => this.handler?.PlayPressed());
        WireButton(settingsButton, () => this.handler?.SettingsPressed());
        WireButton(changePackButton, () => this.handler?.ChangePackPressed());
        WireButton(viewTavernButton, () => this.handler?.TavernPressed());
        WireButton(quitButton, () => this.handler?.QuitPressed());
        WireButton(sessionCreationBackButton, () => this.handler?.BackPressed());
        WireButton(leaveRoomButton, () => this.handler?.BackPressed());
        WireButton(loadButton, () => this.handler?.LoadPressed());
        WireButton(createQuestButton, () => this.handler?.CreateQuestPressed());
        WireButton(showTavernButton, () => this.handler?.TavernPressed());

        // The cast throws if the logo's transform is not a RectTransform.
        if (titleLogo != null)
        {
            titleLogoInitialPosition = ((RectTransform)titleLogo.transform).anchoredPosition;
        }

        if (buttonsContainer != null)
        {
            buttonsContainerInitialPosition = buttonsContainer.anchoredPosition;
        }

        if (titleFoot != null)
        {
            titleFootInitialPosition = titleFoot.anchoredPosition;
        }

        // This is paired with the unsubscribe in OnDestroy. The immediate refresh gives labels for
        // the current locale without waiting for a change.
        Localization.OnLocaleChanged += RefreshButtonLabels;
        RefreshButtonLabels();
    }

    void OnDestroy()
    {
        Localization.OnLocaleChanged -= RefreshButtonLabels;
        titleLogoSlideTween.Kill();
        buttonsContainerSlideTween.Kill();
        tavernCanvasDisableTween.Kill();
    }

    /// <summary>
    /// Title state: title pose, no book, no code or hourglass, and the action buttons and tavern
    /// button shown. woodStands is passed straight through to TitleBar.Rise.
    /// </summary>
    public void ShowPreGame(bool woodStands = false)
    {
        poses?.Apply(lobbyPose: false, glideThere: true);
        if (lobbyBook != null) lobbyBook.SetActive(false);

        SetActionButtonsActive(active: true);
        SetLeaveRoomButtonActive(active: false);

        if (qrCodeImage != null) qrCodeImage.SetActive(false);
        if (gameCodeContainer != null) gameCodeContainer.SetActive(false);
        if (gameCodeText != null) gameCodeText.gameObject.SetActive(false);

        SetShowTavernButtonActive(active: true);
        sessionCreationProgressBar?.DeactivateAndDisable();

        // HideMenu runs even when the panel is already hidden, so a countdown card left over from
        // the lobby is cleared.
        if (gameStartCountdownPanel != null) gameStartCountdownPanel.HideMenu(0.15f);

        ShowMenu(0f, 0.2f);

        titleBar?.Rise(woodStands);
    }

    public void ShowLobby(bool createQuestMode = false)
    {
        // Read before anything else changes state. The hourglass is still shown only when the
        // lobby follows room making, and DeactivateAndDisable below would hide it.
        bool enteredFromSessionCreation = sessionCreationProgressBar != null && sessionCreationProgressBar.gameObject.activeInHierarchy;
        this.createQuestMode = createQuestMode;
        // Runs after createQuestMode is stored, so the text matches the mode passed in.
        ApplyJoinInstructions();
        poses?.Apply(lobbyPose: true, glideThere: true);
        if (lobbyBook != null) lobbyBook.SetActive(true);
        SetActionButtonsActive(active: false);
        titleBar?.Hide();   // the wood leaves with the buttons
        SetLeaveRoomButtonActive(active: true);

        if (qrCodeImage != null) qrCodeImage.SetActive(true);
        if (joinLines != null) joinLines.SetActive(true);
        if (gameCodeContainer != null) gameCodeContainer.SetActive(true);
        if (gameCodeText != null) gameCodeText.gameObject.SetActive(true);

        if (showTavernButton != null) showTavernButton.SetActive(false);
        sessionCreationProgressBar?.DeactivateAndDisable();

        // Fresh make or back from the tavern: the card always starts at its bare words.
        if (gameStartCountdownPanel != null) gameStartCountdownPanel.HideMenu(0.15f);

        ShowMenu(0f, 0.2f);

        // Coming from room making, the book is already open, so only the join page comes in.
        // Otherwise the whole book makes its entrance.
        var motion = enteredFromSessionCreation ? joinMotion : lobbyMotion;
        if (motion != null) motion.PlayOpen();

        CodeStamp?.Play();
    }

    /// <summary>
    /// Showing the buttons leaves Load and Create Quest as they were, because SetLoadButton and
    /// SetCreateQuestButton own them. Hiding the buttons also hides those two.
    /// </summary>
    public void SetActionButtonsActive(bool active)
    {
        if (playButton != null) playButton.SetActive(active);
        if (settingsButton != null) settingsButton.SetActive(active);
        if (changePackButton != null) changePackButton.SetActive(active);
        // View Tavern stays hidden whenever DemoFor_enableTavernBrowsing returns true for this
        // build, and so does the separate tavern button in SetShowTavernButtonActive.
        if (viewTavernButton != null) viewTavernButton.SetActive(active && !LocalExperimentSettings.DemoFor_enableTavernBrowsing(BuildFlavors.IsDemo));
        // Quit appears only on platforms whose capabilities report CanQuit.
        if (quitButton != null) quitButton.SetActive(active && PlatformCapabilities.Current.CanQuit);
        if (!active)
        {
            SetLoadButton(false, false);
            if (createQuestButton != null) createQuestButton.SetActive(false);
        }
        OnActionButtonsChanged();
    }

    public void SetLeaveRoomButtonActive(bool active)
    {
        if (leaveRoomButton != null) leaveRoomButton.SetActive(active);
    }

    /// <summary>
    /// During a countdown the card takes the place of the code, the join lines and Leave Room. Each
    /// call made while counting shows the card again and ticks it to the given seconds.
    /// </summary>
    public void ApplyCountdownState(bool isCountingDown, int countdownRemainingSeconds)
    {
        if (gameCodeContainer != null) gameCodeContainer.SetActive(!isCountingDown);
        if (joinLines != null) joinLines.SetActive(!isCountingDown);
        SetLeaveRoomButtonActive(!isCountingDown);

        if (gameStartCountdownPanel == null) return;

        if (isCountingDown)
        {
            gameStartCountdownPanel.ShowMenu(0f, 0.2f);
            gameStartCountdownPanel.Tick(countdownRemainingSeconds);
        }
        else
        {
            // Hidden with the extra false argument, unlike the other HideMenu calls.
            gameStartCountdownPanel.HideMenu(0.15f, 0f, false);
        }
    }

    /// <summary>Viewport rect of the page's hold on the counting's open slot; false when the slot is not laid out.</summary>
    public bool TryGetCountdownViewport(out Rect share)
    {
        // share stays default whenever false is returned.
        share = default;
        var slot = gameStartCountdownPanel != null ? gameStartCountdownPanel.TimerSlot : null;
        if (slot == null || canvas == null) return false;

        RectTransform canvasRect = (RectTransform)canvas.transform;
        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills bottom-left first and top-right third, so corners 0 and 2 give the
        // slot's min and max.
        slot.GetWorldCorners(corners);
        Vector2 min = canvasRect.InverseTransformPoint(corners[0]);
        Vector2 max = canvasRect.InverseTransformPoint(corners[2]);
        Rect r = canvasRect.rect;
        if (r.width <= 0f || r.height <= 0f) return false;

        // Converts to fractions of the canvas rect. For example, with a canvas rect from
        // (-960,-540) sized 1920x1080 and a slot spanning (0,0) to (480,270), the result is
        // (0.5,0.5) to (0.75,0.75).
        share = Rect.MinMaxRect((min.x - r.xMin) / r.width, (min.y - r.yMin) / r.height,
                                (max.x - r.xMin) / r.width, (max.y - r.yMin) / r.height);
        // A slot with no area, such as one not laid out yet, gives false.
        return share.width > 0f && share.height > 0f;
    }

    public void SetGameCode(string gameCode)
    {
        if (gameCodeText != null) gameCodeText.text = gameCode;
    }

    /// <summary>
    /// Play hides at once, while the rest of the row is hidden only in the title bar's StepAway
    /// callback. Without a title bar they are hidden immediately.
    /// </summary>
    public void BeginSessionCreation()
    {
        if (playButton != null) playButton.SetActive(false);
        if (titleBar != null)
        {
            titleBar.StepAway(() => SetActionButtonsActive(active: false));
        }
        else
        {
            SetActionButtonsActive(active: false);
        }
        if (showTavernButton != null) showTavernButton.SetActive(false);

        OpenRoomMakingPage();
    }

    /// <summary>
    /// Forwards to the hourglass and does nothing without one.
    /// </summary>
    public void UpdateSessionProgress(float progress, string statusText)
    {
        sessionCreationProgressBar?.UpdateProgress(progress, statusText);
    }

    /// <summary>
    /// Reverses BeginSessionCreation. It hides the hourglass before CloseRoomMakingPage, whose
    /// close callback checks whether the hourglass is active.
    /// </summary>
    public void EndSessionCreation()
    {
        sessionCreationProgressBar?.DeactivateAndDisable();
        CloseRoomMakingPage();
        poses?.Apply(lobbyPose: false, glideThere: true);
        SetActionButtonsActive(active: true);
        titleBar?.Rise();
        SetShowTavernButtonActive(true);
    }

    void OpenRoomMakingPage()
    {
        // Switches to the lobby pose while the room is being made, with no QR code, no Leave Room
        // and no countdown card.
        poses?.Apply(lobbyPose: true, glideThere: true);
        if (qrCodeImage != null) qrCodeImage.SetActive(false);
        SetLeaveRoomButtonActive(false);
        if (gameStartCountdownPanel != null) gameStartCountdownPanel.HideMenu(0.15f);
        // The book is activated before PlayOpen so the motion can start from its hidden pose.
        if (lobbyBook != null) lobbyBook.SetActive(true);       // the page built invisible by the motion below
        sessionCreationProgressBar?.ResetAndEnable();
        if (sessionMotion != null) sessionMotion.PlayOpen();
    }

    void CloseRoomMakingPage()
    {
        // Does nothing when the book is already closed.
        if (lobbyBook == null || !lobbyBook.activeSelf) return;
        // Without a motion or a page group to fade, the book is simply switched off.
        if (sessionMotion == null || lobbyPage == null)
        {
            lobbyBook.SetActive(false);
            return;
        }

        sessionMotion.PlayClose(lobbyPage, done: () =>
        {
            // If room making was started again before the close finished, the hourglass is active
            // again and the book is left open for it.
            if (sessionCreationProgressBar == null || !sessionCreationProgressBar.gameObject.activeSelf)
                lobbyBook.SetActive(false);
        });
    }

    void SetShowTavernButtonActive(bool active)
    {
        if (showTavernButton != null) showTavernButton.SetActive(active && !LocalExperimentSettings.DemoFor_enableTavernBrowsing(BuildFlavors.IsDemo));
    }

    /// <summary>
    /// Visibility and interactability are independent, so Load can show greyed out. Interactability
    /// is applied only when a Button component is present.
    /// </summary>
    public void SetLoadButton(bool visible, bool interactable)
    {
        if (loadButton == null) return;

        loadButton.SetActive(visible);

        var button = loadButton.GetComponent<Button>();
        if (button != null)
        {
            button.interactable = interactable;
        }
        OnActionButtonsChanged();
    }

    private void ApplyJoinInstructions()
    {
        if (joinInstructionsText == null) return;
        joinInstructionsText.text = Localization.T(createQuestMode ? "lobby.createQuestInstructions" : "lobby.joinInstructions");
    }

    /// <summary>
    /// active chooses the label: close-editor while the editor is open, create-quest otherwise.
    /// visible controls only whether the button shows.
    /// </summary>
    public void SetCreateQuestButton(bool visible, bool active)
    {
        createQuestActive = active;
        if (createQuestButton == null) return;

        createQuestButton.SetActive(visible);
        SetButtonText(createQuestButton, active ? "lobby.closeQuestEditor" : "lobby.createQuest");
        OnActionButtonsChanged();
    }

    /// <summary>
    /// Play is passed apart from the row. The row order here (Load, Create Quest, Settings, Change
    /// Pack, View Tavern, Quit) is the order given to TitleBar.Wire. Unassigned buttons are passed
    /// as null.
    /// </summary>
    void OnActionButtonsChanged()
    {
        if (titleBar != null) titleBar.Arrange();
        TitleBar.Wire(AsSelectable(playButton),
            new[] { AsSelectable(loadButton), AsSelectable(createQuestButton), AsSelectable(settingsButton),
                    AsSelectable(changePackButton), AsSelectable(viewTavernButton), AsSelectable(quitButton) });
    }

    /// <summary>
    /// Null for an unassigned button or one without a Selectable.
    /// </summary>
    static Selectable AsSelectable(GameObject button)
        => button != null ? button.GetComponent<Selectable>() : null;

    /// <summary>
    /// Play is preferred. During room making, Play is hidden and the session Back button is chosen.
    /// In any other state nothing is selected.
    /// </summary>
    public override GameObject GetDefaultEventSystemSelectedGameObject()
    {
        if (playButton != null && playButton.activeInHierarchy) return playButton;
        if (sessionCreationBackButton != null && sessionCreationBackButton.activeInHierarchy) return sessionCreationBackButton;
        return null;
    }

    /// <summary>Disables the host canvas and slides the lobby's title and buttons off-screen for the tavern to take the stage.</summary>
    public void SlideOutForTavern()
    {
        // Kills any pending canvas disable so only the new timing applies.
        tavernCanvasDisableTween.Kill();
        float longestDuration = 0f;

        titleLogoSlideTween.Kill();
        if (titleLogo != null)
        {
            // The title rises 500 units over 1 second and is then deactivated. The canvas waits
            // for the longest slide that actually runs: 1 second with a logo, 0.3 seconds with
            // only the buttons.
            longestDuration = Mathf.Max(longestDuration, 1f);
            var titleRect = (RectTransform)titleLogo.transform;
            titleLogoSlideTween = DOTween.Sequence()
                .Append(titleRect.DOAnchorPos(titleLogoInitialPosition + new Vector2(0f, 500f), 1f).SetEase(Ease.OutBack))
                .AppendCallback(() => titleRect.gameObject.SetActive(false));
        }

        buttonsContainerSlideTween.Kill();
        if (buttonsContainer != null)
        {
            longestDuration = Mathf.Max(longestDuration, 0.3f);
            // Buttons and foot drop 1100 units together over 0.3 seconds and are then switched
            // off.
            var slideOffset = new Vector2(0f, -1100f);
            // The title foot leaves with the buttons: one bar is the title's stage.
            var slideOff = DOTween.Sequence()
                .Append(buttonsContainer.DOAnchorPos(buttonsContainerInitialPosition + slideOffset, 0.3f).SetEase(Ease.InSine));
            if (titleFoot != null)
            {
                slideOff.Join(titleFoot.DOAnchorPos(titleFootInitialPosition + slideOffset, 0.3f).SetEase(Ease.InSine));
            }
            buttonsContainerSlideTween = slideOff.AppendCallback(() => SetButtonsStageActive(active: false));
        }

        if (longestDuration > 0f)
        {
            tavernCanvasDisableTween = DOTween.Sequence()
                .AppendInterval(longestDuration)
                .AppendCallback(() => SetCanvasEnabledForTavern(false));
        }
        else
        {
            // With nothing to slide, the canvas goes off at once.
            SetCanvasEnabledForTavern(false);
        }
    }

    /// <summary>Re-enables the canvas and slides the lobby title and buttons back on-screen after the tavern closes.</summary>
    public void SlideInFromTavern()
    {
        // Stops a disable still waiting from a recent slide-out, which would otherwise switch the
        // canvas off after the menu has returned.
        tavernCanvasDisableTween.Kill();
        SetCanvasEnabledForTavern(true);

        titleLogoSlideTween.Kill();
        if (titleLogo != null)
        {
            var titleRect = (RectTransform)titleLogo.transform;
            // Reactivated before the tween, because the slide-out's final callback deactivated it.
            titleRect.gameObject.SetActive(true);
            titleLogoSlideTween = DOTween.Sequence()
                .Append(titleRect.DOAnchorPos(titleLogoInitialPosition, 0.6f).SetEase(Ease.OutBack));
        }

        buttonsContainerSlideTween.Kill();
        if (buttonsContainer != null)
        {
            // The stage comes back on before sliding so the tween is visible from the off-screen
            // spot.
            SetButtonsStageActive(active: true);
            var slideIn = DOTween.Sequence()
                .Append(buttonsContainer.DOAnchorPos(buttonsContainerInitialPosition, 0.5f).SetEase(Ease.OutBack));
            if (titleFoot != null)
            {
                slideIn.Join(titleFoot.DOAnchorPos(titleFootInitialPosition, 0.5f).SetEase(Ease.OutBack));
            }
            buttonsContainerSlideTween = slideIn;
        }
    }

    /// <summary>
    /// Dereferences buttonsContainer without a check. Both callers run only after checking it is
    /// assigned.
    /// </summary>
    private void SetButtonsStageActive(bool active)
    {
        buttonsContainer.gameObject.SetActive(active);
        if (titleFoot != null) titleFoot.gameObject.SetActive(active);
    }


    /// <summary>
    /// Disabling turns off only the Canvas component. Enabling also reactivates the canvas
    /// GameObject, in case it was deactivated elsewhere.
    /// </summary>
    private void SetCanvasEnabledForTavern(bool enabled)
    {
        if (canvas == null) return;

        if (enabled)
        {
            canvas.gameObject.SetActive(true);
            canvas.enabled = true;
        }
        else
        {
            canvas.enabled = false;
        }
    }

    /// <summary>
    /// Buttons without a Button component are skipped. RemoveAllListeners clears every earlier
    /// listener, including ones added in the Inspector, so a repeat Initialize does not stack
    /// calls.
    /// </summary>
    private void WireButton(GameObject buttonGameObject, UnityEngine.Events.UnityAction onClick)
    {
        if (buttonGameObject == null) return;

        var button = buttonGameObject.GetComponent<Button>();
        if (button == null) return;

        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(onClick);
    }

    /// <summary>
    /// Runs on each locale change. It also reapplies the Create Quest label and the join
    /// instructions from the stored state.
    /// </summary>
    private void RefreshButtonLabels()
    {
        SetButtonText(playButton, "common.play");
        SetButtonText(settingsButton, "common.settings");
        SetButtonText(changePackButton, "lobby.changePack");
        SetButtonText(viewTavernButton, "lobby.viewTavern");
        SetButtonText(quitButton, "common.quit");
        SetButtonText(sessionCreationBackButton, "common.back");
        SetButtonText(leaveRoomButton, "lobby.leaveRoom");
        SetButtonText(loadButton, "common.load");
        SetButtonText(createQuestButton, createQuestActive ? "lobby.closeQuestEditor" : "lobby.createQuest");
        ApplyJoinInstructions();
    }

    /// <summary>
    /// Sets the first TMP_Text found under the button, including inactive children. A button
    /// without one is skipped.
    /// </summary>
    private static void SetButtonText(GameObject button, string localizationKey)
    {
        var textElement = button != null ? button.GetComponentInChildren<TMPro.TMP_Text>(includeInactive: true) : null;
        if (textElement != null)
        {
            textElement.text = Localization.T(localizationKey);
        }
    }
}
