using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Syretec;
using Syretec.Tts;
using Syretec.VoiceSelect;

/// <summary>
/// The narrator voice picker.
///
/// The left page holds a column of narrator voices, each with a Play and a
/// Select button. The chosen voice's row carries the saved mark. The lectern on
/// the right page follows the focused row and previews its voice, with the
/// narrator speed rail under it. The picker closes through Continue or the
/// close button, and saves the current voice on the way out.
/// </summary>
public class VoiceSelectMenu : MenuPanelController
{
    [Header("Voices (left page)")]
    [SerializeField] private Transform rowContainer;
    [SerializeField] private VoiceSelectRow rowPrefab;
    [SerializeField] private VoiceListScroller list;
    [Tooltip("The kit's saved-item mark (a SavedMark last in the rows' parent), hung on the chosen voice's row.")]
    [SerializeField] private Syretec.HostUi.HostSavedMark savedMark;
    [SerializeField] private GameObject emptyStateRoot;
    [Tooltip("The page's footnote under the list: her sand clock and \"May run slower on this computer\", shown while a voice that wears the clock is in view.")]
    [SerializeField] private GameObject footnote;

    [Header("Lectern (right page)")]
    [SerializeField] private VoiceLectern lectern;
    [SerializeField] private VoiceSpeedRail speedRail;
    [SerializeField] private Button continueButton;

    [Header("Book")]
    [Tooltip("The book's brooch: the mouse's way out (Continue).")]
    [SerializeField] private Button closeButton;
    [SerializeField] private VoicePickerBackdrop backdrop;
    [SerializeField] private VoicePrompts prompts;

    private static VoiceSelectMenu instance;
    private static bool loading;

    public static bool IsOpen => instance != null && instance.showingMenu;

    private readonly List<VoiceSelectRow> rows = new List<VoiceSelectRow>();
    private NarratorVoicePreview preview;
    private VoiceSelectRow playingRow;
    private VoiceSelectRow lecternRow;
    private GameObject followed;
    private RewiredInputHandler bumpers;
    private Coroutine clearing;
    private Action onClosed;

    public static async Task ShowAsync(Action onClosed = null)
    {
        if (instance == null)
        {
            // A second call while the prefab is still loading returns at once without showing, and
            // its onClosed is never kept or called.
            if (loading) return;
            loading = true;
            try
            {
                GameObject prefab = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
                    "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/VoiceSelectMenu.prefab");
                if (prefab == null)
                {
                    Debug.LogWarning("[VoiceSelectMenu] Failed to load prefab.");
                    return;
                }

                instance = prefab.GetComponent<VoiceSelectMenu>();
                DontDestroyOnLoad(prefab);
            }
            finally
            {
                // Reset even when loading fails or throws, so a later call can try again.
                loading = false;
            }
        }

        // Each call replaces the previous callback; only the latest caller hears the close.
        instance.onClosed = onClosed;
        instance.ShowMenu(0.0f, 0.15f);
        Debug.Log($"[VoiceSelectMenu] shown with {instance.rows.Count} voices");
    }

    /// Closes the picker the way its Continue button does; false when it is
    /// not open.
    public static bool TryHandleCancel()
    {
        if (!IsOpen) return false;
        instance.Continue();
        return true;
    }

    public static GameObject DefaultSelection => IsOpen ? instance.GetRestoreSelection() : null;

    /// The loaded picker, or null when it has never been loaded.
    internal static VoiceSelectMenu Instance => instance;

    /// The narrator rows on the page.
    internal IReadOnlyList<VoiceSelectRow> Rows => rows;

    internal VoiceSpeedRail SpeedRail => speedRail;
    internal VoiceLectern Lectern => lectern;
    internal GameObject Footnote => footnote;
    internal Button ContinueButton => continueButton;
    internal Button CloseButton => closeButton;

    internal Syretec.HostUi.HostSavedMark SavedMark => savedMark;
    internal VoicePrompts Prompts => prompts;

    /// Test/diagnostic seam: shows a row in a play state without starting a preview.
    internal void ShowPlayingForTests(VoiceSelectRow row, VoicePlayState state = VoicePlayState.Speaking)
    {
        StopPreview();
        // Idle leaves no playing row, so Update and StopPreview never touch this row again.
        playingRow = state == VoicePlayState.Idle ? null : row;
        row.SetPlayState(state);
    }

    public override void Awake()
    {
        base.Awake();
        preview = gameObject.AddComponent<NarratorVoicePreview>();

        if (closeButton != null) closeButton.onClick.AddListener(Continue);
        if (continueButton != null) continueButton.onClick.AddListener(Continue);

        if (speedRail != null)
            speedRail.Picked += index => SelectSpeed(NarratorTuning.SpeedSettings[
                Mathf.Clamp(index, 0, NarratorTuning.SpeedSettings.Length - 1)]);

        if (lectern != null)
            lectern.PlayPressed += () => PlayRow(lecternRow);

        // Once the saved mark lands, the chosen row is stamped and the lectern nods.
        if (savedMark != null) savedMark.Landed += OnMarkLanded;
    }

    private void OnMarkLanded()
    {
        var chosen = rows.Find(row => row.IsSelected);
        if (chosen != null) chosen.Stamp();
        if (lectern != null) lectern.Nod();
    }

    private void OnEnable()
    {
        Syretec.Localization.OnLocaleChanged += OnVoicesChanged;
        NarratorCalibration.Changed += OnVoicesChanged;
        // Voices may arrive after the picker is open; rebuild then.
        if (Crosstales.Common.Util.Singleton<Crosstales.RTVoice.Speaker>.Instance != null)
            Crosstales.Common.Util.Singleton<Crosstales.RTVoice.Speaker>.Instance.OnVoicesReady += OnVoicesChanged;
    }

    private void OnDisable()
    {
        Syretec.Localization.OnLocaleChanged -= OnVoicesChanged;
        NarratorCalibration.Changed -= OnVoicesChanged;
        if (Crosstales.Common.Util.Singleton<Crosstales.RTVoice.Speaker>.Instance != null)
            Crosstales.Common.Util.Singleton<Crosstales.RTVoice.Speaker>.Instance.OnVoicesReady -= OnVoicesChanged;
        ListenToBumpers(false);
    }

    public override void ShowMenu(float delayToFadeIn, float fadeInTime)
    {
        if (!showingMenu)
        {
            // A coroutine left from an earlier close would otherwise clear the freshly built rows
            // once this showing ends; stopping it keeps them.
            if (clearing != null) StopCoroutine(clearing);
            clearing = null;
            // The backdrop covers the menus behind, and is restored when the
            // picker closes.
            if (backdrop != null) backdrop.Show(MenusBehind());
            canvas.gameObject.SetActive(true);
            // Rows are built only on a fresh showing; a repeated ShowMenu while open keeps the
            // rows, focus and lectern as they are.
            Rebuild(false);
            // The prompts snap in only on a fresh showing.
            if (prompts != null) prompts.Snap();
        }

        base.ShowMenu(delayToFadeIn, fadeInTime);
        // Called on every ShowMenu; ListenToBumpers unsubscribes first, so repeated calls never
        // stack handlers.
        ListenToBumpers(true);

        GameUIManager.SetEventSystemSelectedGameObject(GetDefaultEventSystemSelectedGameObject());
    }

    public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0.0f, bool forceHidingEvenIfShowingMenuFalse = false)
    {
        // The preview stops before its engines are released, so no completion callback runs
        // against a released engine.
        StopPreview();
        preview?.ReleaseEngines();
        ListenToBumpers(false);
        // Restore only when this picker was actually showing, so a forced hide of a closed picker
        // leaves the backdrop alone.
        if (showingMenu && backdrop != null) backdrop.Restore();
        base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);

        // With no running canvas the coroutine could not run or finish, so the rows are cleared at
        // once.
        if (canvas == null || !canvas.enabled || !isActiveAndEnabled)
        {
            ClearRows();
            return;
        }

        // Selection moves away during the close transition. Keep the composed
        // rows alive until GameUIManager can legally release them.
        clearing = StartCoroutine(ClearRowsAfterClose());
    }

    private System.Collections.IEnumerator ClearRowsAfterClose()
    {
        while (!showingMenu && canvas != null && canvas.enabled) yield return null;
        clearing = null;
        if (!showingMenu) ClearRows();
    }

    public override GameObject GetDefaultEventSystemSelectedGameObject()
    {
        // Falls back to the first row when no voice is chosen, then to Continue, then the close
        // button, so focus stays on something when the list is empty.
        VoiceSelectRow target = rows.Find(row => row.IsSelected) ?? (rows.Count > 0 ? rows[0] : null);
        if (target != null && target.SelectButton != null)
            return target.SelectButton.gameObject;
        return continueButton != null ? continueButton.gameObject
            : closeButton != null ? closeButton.gameObject
            : null;
    }

    public override void Update()
    {
        if (!showingMenu) return;

        // A loading row counts as speaking once the preview is audible.
        if (playingRow != null && playingRow.PlayState == VoicePlayState.Loading
            && preview != null && preview.IsSounding)
        {
            playingRow.SetPlayState(VoicePlayState.Speaking);
        }

        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        bool usingGamepad = RewiredInputHandler.Instance != null && RewiredInputHandler.Instance.IsUINavigationActive;

        // The lectern follows the selection onto whichever row it lands on.
        if (selected != followed)
        {
            followed = selected;
            var onRow = selected != null ? selected.GetComponentInParent<VoiceSelectRow>() : null;
            if (onRow != null)
            {
                lecternRow = onRow;
                WireLecternColumn(onRow);
                // With controller navigation, the list scrolls to follow the row.
                if (usingGamepad && list != null) list.Follow(rows.IndexOf(onRow));
            }
        }

        if (lectern != null && lecternRow != null)
            lectern.Show(lecternRow.Option, lecternRow.PlayState, NarratorTuning.Speed);

        // The submit prompt is worded for what the focus is on (controller only).
        if (prompts != null)
            prompts.ShowSelect(usingGamepad ? SubmitKeyFor(selected) : null);

        ShowSavedMark(false);
        ShowFootnote();
    }

    /// Hangs the saved mark on the chosen row while that row is wholly in view,
    /// and clears it otherwise. True when the mark moved from one row to another
    /// with animation.
    private bool ShowSavedMark(bool animate)
    {
        if (savedMark == null) return false;
        var chosen = rows.Find(row => row.IsSelected);
        // The mark hangs only on a row fully inside the list's view; a partly scrolled row gets no
        // mark.
        var target = chosen != null && (list == null || list.ShowsWhole(rows.IndexOf(chosen)))
            ? (RectTransform)chosen.transform
            : null;
        var before = savedMark.Row;
        // Returning early avoids restarting the mark's animation every frame.
        if (target == before) return false;
        savedMark.Mark(target, animate);
        // True only for a real animated move between two rows; the caller then waits for Landed
        // instead of stamping at once.
        return animate && Syretec.HostUi.HostUiMotion.Enabled
            && before != null && target != null;
    }

    private void ShowFootnote()
    {
        bool any = false;
        // Stops at the first slower voice in view; with no list every row counts as in view.
        for (int i = 0; i < rows.Count && !any; i++)
        {
            if (rows[i].RunsSlower && (list == null || list.Shows(i))) any = true;
        }
        // SetActive only on a change, since this runs every frame.
        if (footnote != null && footnote.activeSelf != any) footnote.SetActive(any);
    }

    /// The localization key of the submit prompt for the selected control.
    private string SubmitKeyFor(GameObject selected)
    {
        if (selected == null) return "common.select";

        // On the speed rail there is no submit prompt.
        if (speedRail != null && speedRail.Slider != null && selected == speedRail.Slider.gameObject)
            return null;

        var row = selected.GetComponentInParent<VoiceSelectRow>();
        bool onLecternPlay = lectern != null && lectern.Play != null && selected == lectern.Play.gameObject;
        // The lectern's Play button belongs to no row, so the lectern's row decides between play
        // and stop.
        if (onLecternPlay) row = lecternRow;

        bool onPlay = onLecternPlay
            || (row != null && row.PlayButton != null && selected == row.PlayButton.gameObject);

        if (!onPlay) return "common.select";
        // A missing row or an idle one offers play; Loading and Speaking both offer stop.
        if (row == null || row.PlayState == VoicePlayState.Idle) return "voice.play";
        return "voice.stop";
    }

    /// The other menus currently showing, for the backdrop.
    private List<MenuPanelController> MenusBehind()
    {
        var behind = new List<MenuPanelController>();
        foreach (var menu in FindObjectsByType<MenuPanelController>(FindObjectsSortMode.None))
        {
            // Hidden menus are left out, so the backdrop covers only what is on screen.
            if (menu == this || !menu.showingMenu) continue;
            behind.Add(menu);
        }
        return behind;
    }

    // The tab bumpers step the narrator speed down and up.
    private void ListenToBumpers(bool listen)
    {
        // The old handler's subscriptions are removed even if the input handler instance has
        // changed since.
        if (bumpers != null)
        {
            bumpers.OnTabLeftButtonDown -= Slower;
            bumpers.OnTabRightButtonDown -= Faster;
            bumpers = null;
        }
        if (!listen || RewiredInputHandler.Instance == null) return;

        bumpers = RewiredInputHandler.Instance;
        bumpers.OnTabLeftButtonDown += Slower;
        bumpers.OnTabRightButtonDown += Faster;
    }

    private void Slower() => StepSpeed(-1);
    private void Faster() => StepSpeed(1);

    /// One step down or up the speed settings, stopping at either end.
    private void StepSpeed(int direction)
    {
        // A saved speed missing from the table gives -1; stepping up then picks index 0, and
        // stepping down clamps to 0 as well.
        int current = Array.IndexOf(NarratorTuning.SpeedSettings, GameSettings.NarratorSpeed);
        int target = Mathf.Clamp(current + direction, 0, NarratorTuning.SpeedSettings.Length - 1);
        // At either end the clamp yields the same index, so nothing is saved or stopped.
        if (target != current) SelectSpeed(NarratorTuning.SpeedSettings[target]);
    }

    /// Saves the narrator speed, applies it to the speaker and shows it on the rail.
    private void SelectSpeed(NarratorSpeedSetting setting)
    {
        // Only an actual change animates the rail.
        bool changed = setting != GameSettings.NarratorSpeed;
        GameSettings.NarratorSpeed = setting;
        GameSettings.Save();
        if (TextSpeaker.Instance != null) TextSpeaker.Instance.ApplyNarratorTuning();

        // A preview playing at the old speed is stopped, so the next play uses the new tuning.
        StopPreview();
        ShowSpeed(changed);
        Debug.Log($"[Narrator] speed selected: {setting} (×{NarratorTuning.SpeedFor(setting):F2})");
    }

    /// Shows the saved narrator speed on the rail.
    private void ShowSpeed(bool animate)
    {
        if (speedRail == null) return;
        // A speed missing from the table shows on the first stop instead of -1.
        int stop = Mathf.Max(0, Array.IndexOf(NarratorTuning.SpeedSettings, GameSettings.NarratorSpeed));
        speedRail.Show(stop, Syretec.Localization.T(NarratorTuning.LabelKey(GameSettings.NarratorSpeed)), animate);
    }

    private void OnVoicesChanged()
    {
        // Changes while closed are ignored; the next showing rebuilds anyway.
        if (showingMenu) Rebuild(keepFocus: true);
    }

    private void Rebuild(bool keepFocus)
    {
        var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Focus is kept only when asked, so a fresh showing starts from the default selection.
        var focusedRow = keepFocus && current != null ? current.GetComponentInParent<VoiceSelectRow>() : null;
        var focusedVoice = focusedRow != null ? focusedRow.Option : null;
        bool onPlay = focusedRow != null && focusedRow.PlayButton != null
            && current == focusedRow.PlayButton.gameObject;
        // The lectern keeps its voice across a rebuild.
        var lecternVoice = lecternRow != null ? lecternRow.Option : null;

        // Everything that refers to the old rows is read above, before ClearRows resets lecternRow
        // and followed.
        StopPreview();
        ClearRows();

        if (rowPrefab == null || rowContainer == null)
        {
            Debug.LogError("[VoiceSelectMenu] rowPrefab or rowContainer is not assigned");
            return;
        }

        var options = NarratorVoiceSelection.Options();
        var chosen = NarratorVoiceSelection.Current(options);
        if (emptyStateRoot != null) emptyStateRoot.SetActive(options.Count == 0);

        var canvasGroups = new List<CanvasGroup>(options.Count);
        foreach (var option in options)
        {
            var row = Instantiate(rowPrefab, rowContainer);
            row.gameObject.SetActive(true);
            // The chosen voice is found by reference, since Current is given the same options
            // list.
            row.Bind(option, selected: ReferenceEquals(option, chosen), PlayRow, SelectRow);
            rows.Add(row);
            canvasGroups.Add(row.GetComponent<CanvasGroup>());
        }

        // The saved mark stays the last child of the column, drawn above the rows.
        if (savedMark != null) savedMark.transform.SetAsLastSibling();

        // The layout is settled now so the list's view tests in Reveal and ShowSavedMark see the
        // new row positions.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)rowContainer);
        WireNavigation();
        ShowSpeed(false);

        var chosenRow = rows.Find(row => row.IsSelected);
        if (list != null) list.Bind(canvasGroups);

        // The lectern goes back to the focused voice, else its previous voice,
        // else the chosen one, else the first.
        var focusedOnRow = focusedVoice != null
            ? rows.Find(row => row.Option.Matches(focusedVoice.Provider, focusedVoice.VoiceId))
            : null;
        var lecternOnRow = lecternVoice != null
            ? rows.Find(row => row.Option.Matches(lecternVoice.Provider, lecternVoice.VoiceId))
            : null;
        lecternRow = focusedOnRow ?? lecternOnRow ?? chosenRow ?? (rows.Count > 0 ? rows[0] : null);
        // Cleared so the next Update rewires the lectern column onto the current selection.
        followed = null;
        if (lecternRow != null && list != null) list.Reveal(rows.IndexOf(lecternRow));
        ShowSavedMark(false);

        if (focusedOnRow != null)
            GameUIManager.SetEventSystemSelectedGameObject(
                (onPlay ? focusedOnRow.PlayButton : focusedOnRow.SelectButton).gameObject);
        else if (focusedRow != null)
            GameUIManager.SetEventSystemSelectedGameObject(GetDefaultEventSystemSelectedGameObject());

        Debug.Log("[VoiceSelectMenu] voices: " + string.Join(" | ",
            options.ConvertAll(o => o.Kind + ":" + o.VoiceId +
                (o.Note != NarratorVoiceNote.None ? "(" + o.Note + ")" : ""))));
        CaptureIfRequested();
    }

    /// `-voicePickerScreenshot <path>`: captures the page once its layout has
    /// settled, after a wall-clock wait.
    private void CaptureIfRequested()
    {
        string path = Syretec.CommandLineArgs.ValueAfter("-voicePickerScreenshot");
        if (path != null) StartCoroutine(CaptureAfterLayout(path));
    }

    private System.Collections.IEnumerator CaptureAfterLayout(string path)
    {
        // Real time, so a paused or scaled game clock still lets the capture happen.
        yield return new WaitForSecondsRealtime(1.5f);
        ScreenCapture.CaptureScreenshot(path);
        Debug.Log($"[VoiceSelectMenu] screenshot requested: {path}");
    }

    /// Explicit navigation down the column: Select and Play buttons move up and
    /// down among their own kind, with Continue below the last row.
    private void WireNavigation()
    {
        Selectable beyondFirst = continueButton;
        // Right from any row's Select goes to the lectern's Play, or to Continue when there is no
        // lectern.
        Selectable beyondLast = lectern != null ? lectern.Play : null;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var above = i > 0 ? rows[i - 1] : null;
            var below = i < rows.Count - 1 ? rows[i + 1] : null;

            if (row.SelectButton != null)
                row.SelectButton.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = above != null ? above.SelectButton : null,
                    selectOnDown = below != null ? below.SelectButton : beyondFirst,
                    selectOnLeft = row.PlayButton,
                    selectOnRight = beyondLast != null ? beyondLast : beyondFirst,
                };

            if (row.PlayButton != null)
                row.PlayButton.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = above != null ? above.PlayButton : null,
                    selectOnDown = below != null ? below.PlayButton : beyondFirst,
                    selectOnRight = row.SelectButton,
                };
        }

        // Play and the rail need a Left target before any row is focused.
        var dormantColumnRow = lecternRow ?? rows.Find(row => row.IsSelected);
        WireLecternColumn(dormantColumnRow);
    }

    private void WireLecternColumn(VoiceSelectRow back)
    {
        // With no row given, Left goes to the last row's Select button; with no rows it has no
        // target.
        Selectable backRow = back != null ? back.SelectButton : (rows.Count > 0 ? rows[rows.Count - 1].SelectButton : null);
        Selectable play = lectern != null ? lectern.Play : null;
        Selectable rail = speedRail != null ? speedRail.Slider : null;

        // Play goes down to the rail (or Continue); the rail goes up to Play and
        // down to Continue; Left from the column returns to the row.
        if (play != null)
            play.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = rail != null ? rail : continueButton, selectOnLeft = backRow };
        if (rail != null)
            rail.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = play, selectOnDown = continueButton };
        if (continueButton != null)
            continueButton.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = rail != null ? rail : play,
                selectOnLeft = backRow,
            };
    }

    // --- Playback ---

    private void PlayRow(VoiceSelectRow row)
    {
        if (row == null) return;

        // Pressing Play on the row already playing acts as stop.
        if (playingRow == row)
        {
            StopPreview();
            return;
        }

        StopPreview();
        playingRow = row;
        row.SetPlayState(VoicePlayState.Loading);

        // The row stays Loading until the preview is heard (see Update).
        preview.Play(row.Option, () =>
        {
            // A late callback from a preview since replaced or stopped must not reset the newer
            // row.
            if (playingRow != row) return;
            row.SetPlayState(VoicePlayState.Idle);
            playingRow = null;
        });
    }

    private void StopPreview()
    {
        var wasPlaying = playingRow;
        playingRow = null;
        // playingRow is cleared first so a completion callback fired by Stop finds no match and
        // returns.
        preview?.Stop();
        if (wasPlaying != null) wasPlaying.SetPlayState(VoicePlayState.Idle);
    }

    private void SelectRow(VoiceSelectRow row)
    {
        // Applying only when unsaved avoids rewriting an unchanged choice.
        if (!NarratorVoiceSelection.IsSaved(row.Option))
            NarratorVoiceSelection.Apply(row.Option);

        // Only the picked row stays selected.
        foreach (var r in rows) r.SetSelected(r == row, true);

        // When the mark does not animate onto the row, it lands at once.
        if (!ShowSavedMark(true)) OnMarkLanded();

        // Selecting a row only picks the voice; Continue closes the picker.
        GameUIManager.SetEventSystemSelectedGameObject(continueButton != null
            ? continueButton.gameObject
            : row.SelectButton.gameObject);
    }

    private void Continue()
    {
        if (!showingMenu) return;

        // The current voice is saved before the picker closes.
        var heard = NarratorVoiceSelection.Current();
        if (heard != null && !NarratorVoiceSelection.IsSaved(heard))
            NarratorVoiceSelection.Apply(heard);

        GameSettings.VoiceSelectionSeen = true;
        GameSettings.Save();
        HideMenu(0.15f);

        // The callback is cleared before it runs, so a reopen from inside it keeps its own new
        // callback.
        var callback = onClosed;
        onClosed = null;
        callback?.Invoke();
    }

    private void ClearRows()
    {
        // Backwards in case destroying a row's object raises events that reach this list.
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            if (rows[i] == null) continue;
            // Destroy is asynchronous: a selected row scheduled for deletion can
            // remain a live navigation target until its frame ends, so it is
            // deactivated first.
            rows[i].gameObject.SetActive(false);
            Destroy(rows[i].gameObject);
        }
        rows.Clear();
        playingRow = null;
        lecternRow = null;
        followed = null;
        if (list != null) list.Bind(null);
        // The saved mark is cleared at once, so the next showing starts fresh.
        if (savedMark != null) savedMark.Mark(null, false);
    }
}
