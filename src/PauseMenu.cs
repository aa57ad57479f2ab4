using System;
using System.Collections.Generic;
using DG.Tweening;
using Syretec;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The pause menu: resume, settings, back to the lobby and leave the room on the
/// left page, the room's lines on the right page, and a prompt rail at the book's
/// foot. Opening it stops game time; closing it restores it.
/// </summary>
public class PauseMenu : MenuPanelController
{
    [Header("Items, top to bottom")]
    [Tooltip("The left page's column (a VerticalLayoutGroup) holding the items.")]
    [SerializeField] RectTransform items;
    [SerializeField] Button resumeButton;
    [SerializeField] Button settingsButton;
    [SerializeField] Button backToLobbyButton;
    [SerializeField] Button leaveRoomButton;
    [Tooltip("The book's brooch: the mouse's way back (Resume).")]
    [SerializeField] Button brooch;
    [SerializeField] PauseRoomPage roomPage;
    [Tooltip("The book's size and place, and the dim, for what the game is doing.")]
    [SerializeField] PauseBookLayout layout;
    [Tooltip("The prompt rail hanging over the book's foot: it folds up while the players' panels rise over the book's foot.")]
    [SerializeField] RectTransform prompts;
    [Tooltip("The rail's entries (its plaque): each named for its prompt (PausePrompts).")]
    [SerializeField] Transform promptEntries;
    [Tooltip("Keeps the rail on the screen's axis and clear of the book's bookmarks in long locales.")]
    [SerializeField] PausePromptFit promptFit;
    [Tooltip("The book steps back (a little smaller, a warm multiply) while the seats' panels hold the focus.")]
    [SerializeField] PauseStepBack stepBack;
    [Tooltip("The book lands on the room as it opens: a squash-only thump about its foot, its cast shadow tightening.")]
    [SerializeField] PauseLanding landing;
    [Tooltip("The left page's rows ink in left to right as the book opens.")]
    [SerializeField] PauseInkIn inkIn;
    /// <summary>
    /// Read through the interface; a behaviour that doesn't implement it yields null and every
    /// handler call is skipped.
    /// </summary>
    [SerializeField] MonoBehaviour pauseMenuHandlerMonoBehaviour;
    
    bool isTransitioning;
    Tween promptFold;
    GameObject watchedSelection;
    bool seatsFocused;

    IPauseMenuHandler pauseMenuHandler => pauseMenuHandlerMonoBehaviour as IPauseMenuHandler;

    public event Action NavigatedDownFromBottomButton;

    public void SetMenuHandlerForRuntime(MonoBehaviour handler)
    {
        pauseMenuHandlerMonoBehaviour = handler;
    }

    public void TryHandleGamepadBackWhenOpen()
    {
        if (!showingMenu)
            return;

        OnResumeButtonClicked();
    }

    public override void Awake()
    {
        base.Awake();
        resumeButton.onClick.AddListener(OnResumeButtonClicked);
        settingsButton.onClick.AddListener(OnSettingsButtonClicked);
        backToLobbyButton.onClick.AddListener(OnBackToLobbyButtonClicked);
        leaveRoomButton.onClick.AddListener(OnLeaveRoomButtonClicked);
        if (brooch != null)
            brooch.onClick.AddListener(OnResumeButtonClicked);

        // A Down move off the bottom button is reported to listeners.
        var relay = leaveRoomButton.gameObject.AddComponent<MoveDirectionRelay>();
        relay.Handler = direction =>
        {
            if (direction == MoveDirection.Down)
                NavigatedDownFromBottomButton?.Invoke();
        };
    }

    public override GameObject GetDefaultEventSystemSelectedGameObject()
    {
        return resumeButton.gameObject;
    }

    /// <summary>
    /// Watches the selection so the book yields to the seats focus: a selection
    /// under a player slot's context panel steps the book back, a move away
    /// returns it, and the prompt rail refits around the focused slot.
    /// </summary>
    public override void Update()
    {
        if (!showingMenu)
            return;
        var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Work only when the selection changes, not every frame.
        if (current == watchedSelection)
            return;
        watchedSelection = current;
        // Only a selection under a slot's context panel counts as seat focus, not the slot itself.
        var slot = current != null && current.GetComponentInParent<PlayerSlotContextPanel>() != null
            ? current.GetComponentInParent<PlayerSlot>()
            : null;
        SetSeatsFocused(slot != null);
        if (promptFit != null && prompts.gameObject.activeInHierarchy)
            promptFit.Fit(slot != null ? (RectTransform)slot.transform : null, true);
    }

    public GameObject GetBottomButtonGameObject()
    {
        return leaveRoomButton.gameObject;
    }

    /// <summary>Whether a seat's panel holds the focus.</summary>
    public bool SeatsFocused => seatsFocused;

    public override void ShowMenu(float delayToFadeIn, float fadeInTime)
    {
        bool wasShowing = showingMenu;
        // Layout, landing, ink-in, sound and the handler's notice run only on the hidden-to-shown
        // step, so a repeated ShowMenu doesn't replay them.
        if (!wasShowing)
            Arrange(pauseMenuHandler?.DescribePause() ?? default);
        base.ShowMenu(delayToFadeIn, fadeInTime);
        if (!wasShowing)
        {
            // The book lands as it appears and the rows ink in.
            if (landing != null) landing.Play();
            if (inkIn != null) inkIn.Play();
        }
        // Set on every show, even a repeat; the tweens here use unscaled time for this reason.
        Time.timeScale = 0;
        if (!wasShowing)
        {
            // Entering the book plays its open sound.
            SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey());
            pauseMenuHandler?.PauseMenuVisibilityChanged(true);
        }
    }

    public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0, bool forceHidingEvenIfShowingMenuFalse = false)
    {
        bool wasShowing = showingMenu;
        base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);
        // Game time resumes on every hide, even when the menu was already away.
        Time.timeScale = 1f;
        SetSeatsFocused(false);
        watchedSelection = null;
        // Closing plays UI_Slide_Quick_1 — skipped when the book was already
        // away or closes without a fade.
        if (wasShowing)
        {
            if (fadeOutTime > 0)
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Slide_Quick_1.ToSoundEffectKey());
            pauseMenuHandler?.PauseMenuVisibilityChanged(false);
        }
    }

    /// <summary>
    /// Lays the book out for the current pause: Back to Lobby shows only outside
    /// the lobby, and the right page draws the room's lines.
    /// </summary>
    void Arrange(PauseContext context)
    {
        // Visibility is set before the rungs are built, so navigation never points at a hidden
        // button.
        backToLobbyButton.gameObject.SetActive(!context.InLobby);

        // The column's directional reach: a move off either end picks nothing,
        // so a confirm never acts on the item the cursor left.
        var rungs = new List<Selectable> { resumeButton, settingsButton };
        if (!context.InLobby) rungs.Add(backToLobbyButton);
        rungs.Add(leaveRoomButton);
        for (int i = 0; i < rungs.Count; i++)
        {
            rungs[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? rungs[i - 1] : null,
                selectOnDown = i < rungs.Count - 1 ? rungs[i + 1] : null,
            };
        }

        // The canvas must be active before the layout rebuild and prompt fit measure it.
        canvas.gameObject.SetActive(true);
        if (layout != null) layout.Apply(context);
        if (roomPage != null) roomPage.Show(context, true);
        // The column re-measures once the items' visibility is decided.
        LayoutRebuilder.ForceRebuildLayoutImmediate(items);
        if (promptFit != null) promptFit.Fit();
    }

    /// <summary>
    /// Refreshes the room's lines on the right page while the menu is open.
    /// </summary>
    public void RefreshRoomPage()
    {
        if (!showingMenu || roomPage == null) return;
        roomPage.Show(pauseMenuHandler?.DescribePause() ?? default, false);
    }

    /// <summary>
    /// The prompt rail folds up while a player's panels rise over the book's
    /// foot, and unfolds back. Scale-Y only, a short ease; instant when motion
    /// is off or the rail is hidden.
    /// </summary>
    public void FoldPrompts(bool folded)
    {
        if (prompts == null) return;
        // A newer fold takes over from one still running.
        promptFold?.Kill();
        float toY = folded ? 0f : 1f;
        // An inactive rail would not play a tween, so it takes the final scale at once.
        if (!Syretec.HostUi.HostUiMotion.Enabled || !prompts.gameObject.activeInHierarchy)
        {
            prompts.localScale = new Vector3(1f, toY, 1f);
            return;
        }
        promptFold = prompts.DOScaleY(toY, folded ? 0.12f : 0.22f)
            .SetEase(folded ? Ease.InCubic : Ease.OutBack)
            .SetUpdate(true).SetLink(gameObject);
    }

    /// <summary>
    /// The seats focus: the rail's entries show or hide for the focus, pending
    /// opening effects complete, and the book steps back (PauseStepBack).
    /// </summary>
    void SetSeatsFocused(bool seats)
    {
        // Returns only when both the flag and the step-back already match, so a step-back left out
        // of step is still corrected.
        if (seats == seatsFocused && (stepBack == null || stepBack.IsBack == seats)) return;
        seatsFocused = seats;
        if (promptEntries != null)
        {
            foreach (Transform child in promptEntries)
            {
                bool shows = PausePrompts.Shows(child.name, seats);
                if (child.gameObject.activeSelf != shows) child.gameObject.SetActive(shows);
            }
        }
        // A pending landing and ink-in complete first, then the step settles.
        if (landing != null) landing.Complete();
        if (inkIn != null) inkIn.Complete();
        if (stepBack != null) stepBack.Set(seats);
    }

    public void OnResumeButtonClicked()
    {
        // Clearing the selection stops a later confirm from pressing a menu button.
        HideMenu(0.1f);
        GameUIManager.SetEventSystemSelectedGameObject(null);
    }

    public void OnSettingsButtonClicked()
    {
        pauseMenuHandler?.SettingsButtonPressed();
    }
    
    public async void OnBackToLobbyButtonClicked()
    {
        // The flag is never cleared here; the scene reset or reload is what ends the transition.
        if (isTransitioning) return;
        isTransitioning = true;
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Doors_Exiting_1.ToSoundEffectKey());

        TextSpeaker.Instance?.InterruptCurrentSpeech();

        var gameManager = FindObjectOfType<GameManager>();
        if (gameManager != null)
        {
            await gameManager.ResetToLobby();
        }
        else
        {
            Debug.LogWarning("[PauseMenu] GameManager not found, falling back to scene reload.");
            UnityEngine.SceneManagement.SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
        }
        // Runs only after the reset's await finishes; HideMenu isn't called on this path.
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Leaves the room: clears launched objects, returns to the main theme and
    /// reloads the main scene.
    /// </summary>
    public void OnLeaveRoomButtonClicked()
    {
        if (isTransitioning) return;
        isTransitioning = true;
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Doors_Exiting_1.ToSoundEffectKey());

        TextSpeaker.Instance?.InterruptCurrentSpeech();

        // Launched objects and music are reset before the load so nothing carries into the main
        // scene.
        ObjectLauncherManager.ClearAllLaunchedObjects(0f);
        SoundtrackManager.Instance?.SetAmbient(null, true);
        SoundtrackManager.Instance?.Play(TrackMapping.TrackId.MainTheme);

        UnityEngine.SceneManagement.SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
        // LoadScene takes effect at the end of the frame, so this line still runs first.
        Time.timeScale = 1f;
    }
}
