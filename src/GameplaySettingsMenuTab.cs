/*
 * Builds the gameplay, narrator, adventure, party, streaming and general settings rows once in
 * Awake. On every enable it fills the language dropdown, refreshes the voice row and copies
 * GameSettings into the rows without notifying, and only then adds the change listeners, so
 * loading never writes settings back. Toggle and dropdown handlers, and every stepper except the
 * player limit, write to GameSettings and save at once. The player limit is saved when the tab is
 * disabled, which also removes the listeners and re-applies the limit to the player grid. Locale
 * changes re-render the formatted value labels, and row visibility follows the selected pack and
 * the game state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Sirenix.OdinInspector;
using Crosstales.Common.Util;
using Crosstales.RTVoice;
using Syretec;
using Syretec.Tts;
using Syretec.Twitch;

/// <summary>
/// Settings tab for gameplay rules, players, and voice narration. Builds its rows from the
/// settings menu's row prefabs, localizes them, and persists their changes.
/// </summary>
public class GameplaySettingsMenuTab : SettingsMenuTab
{
    // Localization keys of rows that other code refers to.
    public const string AudienceAnswersRowKey = "settings.audienceAnswers";
    public const string FriendlyFireRowKey = "settings.friendlyFire";

    /// <summary>
    /// Null when the tab has no settings menu or when its handler is not a GameUIManager; every use
    /// below checks for null before touching the player grid or the game manager.
    /// </summary>
    private GameUIManager uiManager
    {
        get
        {
            if (settingsMenu != null)
            {
                return settingsMenu.settingsMenuHandler as GameUIManager;
            }

            return null;
        }
    }

    private bool _isPlaying;
    /// <summary>
    /// Set at the end of BuildRows so that a repeated call returns without creating a second copy
    /// of every row.
    /// </summary>
    private bool _rowsBuilt;
    /// <summary>
    /// Kept parallel to the language dropdown's options: option i of the dropdown stands for
    /// _languageCodes[i], and SetupLanguageDropdown rebuilds both together.
    /// </summary>
    private List<LanguageCode> _languageCodes = new List<LanguageCode>();

    /// <summary>
    /// Row references are assigned once in BuildRows and reused on every enable of the tab.
    /// </summary>
    private SettingsStepperRow _turnLimitRow;
    private SettingsStepperRow _playerLimitRow;
    private SettingsStepperRow _turnTimeLimitRow;
    private SettingsStepperRow _combatSpeedRow;
    private SettingsButtonRow _voiceRow;
    private SettingsDropdownRow _languageRow;
    private SettingsStepperRow _contentRatingRow;
    private SettingsToggleRow _hideGameCodeRow;
    private SettingsToggleRow _randomEventsRow;
    private SettingsToggleRow _enableDrawingRow;
    private SettingsToggleRow _groupAnswersRow;
    private SettingsToggleRow _playerGmRow;
    private SettingsToggleRow _narratePromptsRow;
    private SettingsToggleRow _narrateAnswersRow;
    private SettingsToggleRow _enableCombatRow;
    private SettingsToggleRow _allowUnlimitedCampsRow;
    private SettingsToggleRow _friendlyFireRow;
    private SettingsToggleRow _microphoneTalkingRow;
    private SettingsButtonRow _voiceHintRow;
    private SettingsToggleRow _audienceAnswersRow;
    private SettingsTextRow _versionRow;

    protected override void Awake()
    {
        base.Awake();
        // The rows must exist before OnEnable runs, because OnEnable reads every row field.
        BuildRows();
        // This listener is added here once rather than in WireRowCallbacks, so it stays attached
        // across disable and enable cycles.
        _voiceRow.Button.onClick.AddListener(OpenVoiceSelection);
    }

    protected override void Start()
    {
        base.Start();
        // Apply the current player limit to the player grid.
        if (uiManager != null) uiManager.PlayerGridUI.ApplyPlayerLimit(GameSettings.PlayerLimit);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (Singleton<Speaker>.Instance != null)
        {
            // Re-renders the voice row whenever the speaker raises OnVoicesReady while the tab is
            // enabled.
            Singleton<Speaker>.Instance.OnVoicesReady += RefreshVoiceRow;
        }

        Localization.OnLocaleChanged += RefreshLocalizedValues;

        SetupLanguageDropdown();
        RefreshVoiceRow();
        // Runs after SetupLanguageDropdown and ends by wiring the change listeners, so the
        // dropdown is filled while OnLanguageChanged is not attached to it.
        LoadSettingsToUI();
        WireVerticalNavigation();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (Singleton<Speaker>.Instance != null)
        {
            Singleton<Speaker>.Instance.OnVoicesReady -= RefreshVoiceRow;
        }

        Localization.OnLocaleChanged -= RefreshLocalizedValues;

        // Persists changes that are not saved on input, such as the player limit.
        GameSettings.Save();

        // Stops any narration still playing; the null-conditional skips this when there is no
        // speaker instance.
        TextSpeaker.Instance?.InterruptCurrentSpeech();

        // Re-apply the player limit to the grid when the tab closes.
        RefreshPlayerGrid();

        // Pairs with the WireRowCallbacks call in LoadSettingsToUI. Without it, each re-enable
        // would add another copy of every handler, and one change would then save several times.
        UnwireRowCallbacks();
    }

    /// <summary>
    /// Re-applies the settings that affect the player grid to it, live.
    /// </summary>
    internal void RefreshPlayerGrid()
    {
        // Returns quietly when there is no GameUIManager or no player grid.
        PlayerGridUIManager playerGrid = uiManager != null ? uiManager.PlayerGridUI : null;
        if (playerGrid == null) return;

        playerGrid.ApplyPlayerLimit(GameSettings.PlayerLimit);

        // After the limit is applied, the game manager, if present, refreshes its own view of the
        // grid.
        GameManager game = uiManager.gameManager;
        if (game != null) game.RefreshPlayerGrid();
    }

    // ===== Row Construction =====

    /// <summary>
    /// Creates the tab's sections and rows from the settings menu's row prefabs and wires
    /// the stepper and button interactions. Runs once.
    /// </summary>
    private void BuildRows()
    {
        if (_rowsBuilt) return;

        CreateSection("settings.section.gameRules");
        _turnLimitRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.turnLimit");
        _turnLimitRow.OnStep(StepTurnLimit);

        _playerLimitRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.playerLimit");
        _playerLimitRow.OnStep(StepPlayerLimit);

        _turnTimeLimitRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.turnTimeLimit");
        _turnTimeLimitRow.OnStep(StepTurnTimeLimit);

        CreateSection("settings.section.narrator");
        _voiceRow = CreateRow<SettingsButtonRow>(settingsMenu.ButtonRowPrefab, "settings.voice");

        _voiceHintRow = CreateRow<SettingsButtonRow>(settingsMenu.LinkRowPrefab, "settings.voiceHint");
        _voiceHintRow.Button.onClick.AddListener(OpenVoiceSettings);

        // ---- Adventure ----
        CreateSection("settings.section.adventure");
        _randomEventsRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.randomEvents");

        _enableCombatRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.enableCombat");

        _combatSpeedRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.combatSpeed");
        _combatSpeedRow.OnStep(StepCombatSpeed);

        _allowUnlimitedCampsRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.allowUnlimitedCamps");

        _friendlyFireRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, FriendlyFireRowKey);

        _contentRatingRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.contentRating");
        _contentRatingRow.OnStep(StepContentRating);

        // ---- Party ----
        CreateSection("settings.section.party");
        _enableDrawingRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.enableDrawing");

        _groupAnswersRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.groupAnswers");

        _playerGmRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.playerGm");

        // ---- Streaming ----
        CreateSection("settings.section.streaming");
        _hideGameCodeRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.hideGameCode");
        _audienceAnswersRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, AudienceAnswersRowKey);
        // The Twitch row is created only on platforms that support Twitch. It is handed to
        // TwitchSettingsRow.Bind, so this tab keeps no field for it.
        if (PlatformCapabilities.Current.SupportsTwitch)
            TwitchSettingsRow.Bind(CreateRow<SettingsButtonRow>(settingsMenu.ButtonRowPrefab, "settings.twitch"));

        CreateSection("settings.section.general");
        _narratePromptsRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.narratePrompts");

        _narrateAnswersRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.narrateAnswers");

        _microphoneTalkingRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.microphoneTalking");

        _languageRow = CreateRow<SettingsDropdownRow>(settingsMenu.DropdownRowPrefab, "settings.language");
        _languageRow.SetActivationButtonVisible(false);

        _versionRow = CreateRow<SettingsTextRow>(settingsMenu.TextRowPrefab, "settings.version");
        // Fills the version label from Application.version through the "version" localization
        // parameter, so the template decides where the number appears.
        _versionRow.SetLocalizationParams(("version", Application.version));

        _rowsBuilt = true;
    }

    // ===== Content Rating Cycling =====

    private void RefreshContentRatingValue()
    {
        // Shows the localized name of the current rating through its localization key. It is rerun
        // after each rating step and after each locale change.
        _contentRatingRow.SetValue(
            Localization.T(ContentRatingExtensions.LocalizationKey(GameSettings.ContentRating)));
    }

    // ===== Language Dropdown =====

    /// <summary>
    /// Fills the language dropdown with the supported languages and selects the current
    /// setting, falling back to the first entry.
    /// </summary>
    private void SetupLanguageDropdown()
    {
        // The options and _languageCodes are cleared and refilled in the same order, so index i in
        // both refers to the same language.
        TMP_Dropdown dropdown = _languageRow.Dropdown;
        dropdown.ClearOptions();
        _languageCodes.Clear();

        List<string> labels = new List<string>();
        foreach (LanguageCode code in Syretec.Language.SupportedLanguages)
        {
            _languageCodes.Add(code);
            labels.Add(Syretec.Language.ToDisplayName(code));
        }

        dropdown.AddOptions(labels);

        // A saved language that is not in the supported list gives -1, so the first option is
        // shown instead; the setting itself is not changed here.
        int currentIndex = _languageCodes.IndexOf(GameSettings.Language);
        if (currentIndex < 0) currentIndex = 0;

        // SetValueWithoutNotify keeps this selection from reaching OnLanguageChanged, and
        // RefreshShownValue updates the caption to match it.
        dropdown.SetValueWithoutNotify(currentIndex);
        dropdown.RefreshShownValue();
    }

    // ===== Load Settings =====

    private void LoadSettingsToUI()
    {
        // Stepper and toggle values. Row callbacks are wired after this, so setting the
        // values here cannot trigger the change handlers.
        _turnLimitRow.SetValue(GameSettings.TurnLimit.ToString(Localization.CurrentCulture));
        _playerLimitRow.SetValue(GameSettings.PlayerLimit.ToString(Localization.CurrentCulture));
        // The turn time limit and combat speed labels come from the unit formatters rather than
        // from a plain number.
        RefreshUnitValueLabels();
        RefreshContentRatingValue();
        _hideGameCodeRow.SetIsOnWithoutNotify(GameSettings.HideGameCode);
        _randomEventsRow.SetIsOnWithoutNotify(GameSettings.EnableRandomEvents);
        _enableDrawingRow.SetIsOnWithoutNotify(GameSettings.EnableDrawing);
        _groupAnswersRow.SetIsOnWithoutNotify(GameSettings.EnableGroupAnswers);
        _playerGmRow.SetIsOnWithoutNotify(GameSettings.EnablePlayerGm);
        _narratePromptsRow.SetIsOnWithoutNotify(GameSettings.NarratePrompts);
        _narrateAnswersRow.SetIsOnWithoutNotify(GameSettings.NarrateAnswers);
        _enableCombatRow.SetIsOnWithoutNotify(GameSettings.EnableCombat);
        _allowUnlimitedCampsRow.SetIsOnWithoutNotify(GameSettings.AllowUnlimitedCamps);
        _friendlyFireRow.SetIsOnWithoutNotify(GameSettings.FriendlyFireEnabled);
        _microphoneTalkingRow.SetIsOnWithoutNotify(GameSettings.EnableMicrophoneTalking);
        _audienceAnswersRow.SetIsOnWithoutNotify(GameSettings.AudienceAnswersEnabled);

        // Grid-flow packs show their own options; the other pack options are shown only
        // for non-grid-flow packs outside a live game.
        bool isGridFlow = GameManager.IsGridFlowPack(GameManager.SelectedGamePackId);
        // For example, a non-grid-flow pack in the lobby shows the turn limit, drawing, group
        // answer, random event and combat rows, while the same pack mid-game hides them. A
        // grid-flow pack always hides them but shows the unlimited camps and friendly fire rows.
        bool inGame = IsInActiveGame();

        _allowUnlimitedCampsRow.SetVisible(isGridFlow);
        _friendlyFireRow.SetVisible(isGridFlow);
        bool isJobSelectPack = !isGridFlow && !inGame;
        _turnLimitRow.SetVisible(isJobSelectPack);
        _enableDrawingRow.SetVisible(isJobSelectPack);
        _groupAnswersRow.SetVisible(isJobSelectPack);
        // The player GM row also requires the selected pack to offer a GM seat.
        _playerGmRow.SetVisible(isJobSelectPack && PlayerGmController.PackOffersSeat(GameManager.SelectedGamePackId));
        _randomEventsRow.SetVisible(isJobSelectPack);
        _enableCombatRow.SetVisible(isJobSelectPack);
        // On platforms without system voice settings, the hint row that opens those settings is
        // hidden.
        if (!PlatformCapabilities.Current.HasSystemVoiceSettings)
            _voiceHintRow.SetVisible(false);

        WireRowCallbacks();
    }

    // ===== Row Wiring =====

    /// <summary>
    /// Wires the row controls to the handlers that persist their settings.
    /// </summary>
    private void WireRowCallbacks()
    {
        // The steppers are not listed here, because their OnStep handlers are attached once in
        // BuildRows.
        _languageRow.Dropdown.onValueChanged.AddListener(OnLanguageChanged);
        _hideGameCodeRow.Toggle.onValueChanged.AddListener(OnHideGameCodeChanged);
        _randomEventsRow.Toggle.onValueChanged.AddListener(OnEnableRandomEventsChanged);
        _enableDrawingRow.Toggle.onValueChanged.AddListener(OnEnableDrawingChanged);
        _groupAnswersRow.Toggle.onValueChanged.AddListener(OnEnableGroupAnswersChanged);
        _playerGmRow.Toggle.onValueChanged.AddListener(OnEnablePlayerGmChanged);
        _narratePromptsRow.Toggle.onValueChanged.AddListener(OnNarratePromptsChanged);
        _narrateAnswersRow.Toggle.onValueChanged.AddListener(OnNarrateAnswersChanged);
        _enableCombatRow.Toggle.onValueChanged.AddListener(OnEnableCombatChanged);
        _allowUnlimitedCampsRow.Toggle.onValueChanged.AddListener(OnAllowUnlimitedCampsChanged);
        _friendlyFireRow.Toggle.onValueChanged.AddListener(OnFriendlyFireChanged);
        _microphoneTalkingRow.Toggle.onValueChanged.AddListener(OnEnableMicrophoneTalkingChanged);
        _audienceAnswersRow.Toggle.onValueChanged.AddListener(OnAudienceAnswersChanged);
    }

    private void UnwireRowCallbacks()
    {
        // Must list the same handler pairs as WireRowCallbacks; any listener left out here stays
        // attached and is added again on the next enable.
        _languageRow.Dropdown.onValueChanged.RemoveListener(OnLanguageChanged);
        _hideGameCodeRow.Toggle.onValueChanged.RemoveListener(OnHideGameCodeChanged);
        _randomEventsRow.Toggle.onValueChanged.RemoveListener(OnEnableRandomEventsChanged);
        _enableDrawingRow.Toggle.onValueChanged.RemoveListener(OnEnableDrawingChanged);
        _groupAnswersRow.Toggle.onValueChanged.RemoveListener(OnEnableGroupAnswersChanged);
        _playerGmRow.Toggle.onValueChanged.RemoveListener(OnEnablePlayerGmChanged);
        _narratePromptsRow.Toggle.onValueChanged.RemoveListener(OnNarratePromptsChanged);
        _narrateAnswersRow.Toggle.onValueChanged.RemoveListener(OnNarrateAnswersChanged);
        _enableCombatRow.Toggle.onValueChanged.RemoveListener(OnEnableCombatChanged);
        _allowUnlimitedCampsRow.Toggle.onValueChanged.RemoveListener(OnAllowUnlimitedCampsChanged);
        _friendlyFireRow.Toggle.onValueChanged.RemoveListener(OnFriendlyFireChanged);
        _microphoneTalkingRow.Toggle.onValueChanged.RemoveListener(OnEnableMicrophoneTalkingChanged);
        _audienceAnswersRow.Toggle.onValueChanged.RemoveListener(OnAudienceAnswersChanged);
    }

    // ===== Locale Waterfall =====

    private void RefreshLocalizedValues()
    {
        // Runs on every locale change while the tab is enabled and re-renders the labels whose
        // text is built from localized templates.
        RefreshContentRatingValue();
        RefreshUnitValueLabels();
        RefreshVoiceRow();
    }

    private void RefreshUnitValueLabels()
    {
        _turnTimeLimitRow.SetValue(FormatSeconds(GameSettings.TurnTimeLimit));
        _combatSpeedRow.SetValue(FormatSpeed(GameSettings.CombatSpeed));
    }

    public static string FormatSeconds(int seconds)
    {
        // For example, 90 seconds puts the value "90", formatted in the current culture, into the
        // settings.secondsValue template.
        return Localization.T("settings.secondsValue", ("value", seconds.ToString(Localization.CurrentCulture)));
    }

    public static string FormatSpeed(float speed)
    {
        // "F1" keeps one decimal, so a speed of 1.1 becomes "1.1", or "1,1" in a culture whose
        // decimal separator is a comma.
        return Localization.T("settings.speedValue", ("value", speed.ToString("F1", Localization.CurrentCulture)));
    }

    /// <summary>
    /// True while a game is underway, that is, in a state other than none or the lobby.
    /// </summary>
    private bool IsInActiveGame()
    {
        // A null state counts as not in a game, so the pack-only rows are not hidden because of
        // it.
        GameState? state = GetCurrentGameState();
        return state.HasValue && state.Value != GameState.PreGame && state.Value != GameState.Lobby;
    }

    /// <summary>
    /// Hides the rows whose settings can only be changed before a game starts, for any
    /// state other than none or the lobby.
    /// </summary>
    protected override void ApplyGameStateRestrictions(GameState state)
    {
        // Pre-game and lobby leave visibility to LoadSettingsToUI; this method only hides rows and
        // never shows them again.
        if (state == GameState.PreGame || state == GameState.Lobby) return;

        // The player limit and turn time limit rows are hidden only here, since LoadSettingsToUI
        // never changes their visibility.
        _turnLimitRow.SetVisible(false);
        _playerLimitRow.SetVisible(false);
        _turnTimeLimitRow.SetVisible(false);
        _randomEventsRow.SetVisible(false);
        _enableCombatRow.SetVisible(false);
        _enableDrawingRow.SetVisible(false);
        _groupAnswersRow.SetVisible(false);
        _playerGmRow.SetVisible(false);
    }

    // ===== Stepper Handlers =====

    private void StepTurnLimit(int direction)
    {
        // Steps an index into TurnLimitOptions between 0 and its last index, then shows
        // GameSettings.TurnLimit rather than the index itself.
        GameSettings.TurnLimitChoice =
            SettingsStepperRow.Step(GameSettings.TurnLimitChoice, direction, 0,
                GameSettings.TurnLimitOptions.Count - 1, 1);
        GameSettings.Save();
        _turnLimitRow.SetValue(GameSettings.TurnLimit.ToString(Localization.CurrentCulture));
    }

    private void StepPlayerLimit(int direction)
    {
        // Bounds are 1 and 8 in steps of 1. There is no Save here because OnDisable saves it, but
        // the grid receives the new limit at once.
        GameSettings.PlayerLimit =
            SettingsStepperRow.Step(GameSettings.PlayerLimit, direction, 1, 8, 1);
        _playerLimitRow.SetValue(GameSettings.PlayerLimit.ToString(Localization.CurrentCulture));
        if (uiManager != null)
        {
            uiManager.PlayerGridUI.ApplyPlayerLimit(GameSettings.PlayerLimit);
        }
    }

    private void StepTurnTimeLimit(int direction)
    {
        GameSettings.TurnTimeLimit =
            SettingsStepperRow.Step(GameSettings.TurnTimeLimit, direction, 60, 300, TurnTimeLimitStep);
        GameSettings.Save();
        _turnTimeLimitRow.SetValue(FormatSeconds(GameSettings.TurnTimeLimit));
    }

    private void StepCombatSpeed(int direction)
    {
        // Speed is stepped as a whole count of CombatSpeedStep units. For example, 1.0 becomes
        // RoundToInt(1.0 / 0.1) = 10, stepping up one unit gives 11, and 11 * 0.1 = 1.1. Rounding
        // absorbs float error, such as 1.1 / 0.1 not being exactly 11. The bounds of 5 and 15
        // units mean 0.5 to 1.5.
        GameSettings.CombatSpeed = SettingsStepperRow.Step(
            Mathf.RoundToInt(GameSettings.CombatSpeed / CombatSpeedStep), direction,
            Mathf.RoundToInt(5f), Mathf.RoundToInt(15f), 1) * CombatSpeedStep;
        GameSettings.Save();
        _combatSpeedRow.SetValue(FormatSpeed(GameSettings.CombatSpeed));
    }

    private void StepContentRating(int direction)
    {
        ContentRating[] all = ContentRatingExtensions.All;
        // Finds the current rating's position in ContentRatingExtensions.All and passes it to
        // Cycle with the array length; the returned index selects the new rating.
        int current = System.Array.IndexOf(all, GameSettings.ContentRating);
        int next = SettingsStepperRow.Cycle(current, direction, all.Length);
        GameSettings.ContentRating = all[next];
        GameSettings.Save();
        RefreshContentRatingValue();
    }

    /// <summary>
    /// Seconds per turn-time step, which StepTurnTimeLimit passes as the step size.
    /// </summary>
    public const int TurnTimeLimitStep = 15;
    /// <summary>
    /// Unit size for combat speed; StepCombatSpeed counts the speed in whole multiples of it.
    /// </summary>
    public const float CombatSpeedStep = 0.1f;

    // ===== Toggle and Dropdown Callbacks =====

    private void OnLanguageChanged(int index)
    {
        // Ignores any index that has no matching entry in _languageCodes.
        if (index < 0 || index >= _languageCodes.Count) return;
        GameSettings.Language = _languageCodes[index];
        GameSettings.Save();
        Localization.SetLocale(_languageCodes[index]);
    }

    private void OnHideGameCodeChanged(bool isOn)
    {
        GameSettings.HideGameCode = isOn;
        GameSettings.Save();

        // Refresh the active phase so the game code visibility follows the setting at once.
        if (uiManager != null && uiManager.gameManager != null)
        {
            // The phase manager for the current state redraws the game code, and a state without a
            // phase manager is skipped.
            BasePhaseManager activePhase = uiManager.gameManager.GetPhaseManagerForState(
                uiManager.gameManager.currentState);
            if (activePhase != null) activePhase.UpdateGameCodeVisibility();
        }
    }

    private void OnEnableRandomEventsChanged(bool isOn)
    {
        GameSettings.EnableRandomEvents = isOn;
        GameSettings.Save();
    }

    private void OnEnableDrawingChanged(bool isOn)
    {
        GameSettings.EnableDrawing = isOn;
        GameSettings.Save();
    }

    private void OnEnableGroupAnswersChanged(bool isOn)
    {
        GameSettings.EnableGroupAnswers = isOn;
        GameSettings.Save();
    }

    private void OnEnablePlayerGmChanged(bool isOn)
    {
        GameSettings.EnablePlayerGm = isOn;
        GameSettings.Save();
    }

    private void OnNarratePromptsChanged(bool isOn)
    {
        GameSettings.NarratePrompts = isOn;
        GameSettings.Save();
    }

    private void OnNarrateAnswersChanged(bool isOn)
    {
        GameSettings.NarrateAnswers = isOn;
        GameSettings.Save();
    }

    private void OnEnableCombatChanged(bool isOn)
    {
        GameSettings.EnableCombat = isOn;
        GameSettings.Save();
    }

    private void OnAllowUnlimitedCampsChanged(bool isOn)
    {
        GameSettings.AllowUnlimitedCamps = isOn;
        GameSettings.Save();
    }

    private void OnFriendlyFireChanged(bool isOn)
    {
        GameSettings.FriendlyFireEnabled = isOn;
        GameSettings.Save();
    }

    private void OnEnableMicrophoneTalkingChanged(bool isOn)
    {
        GameSettings.EnableMicrophoneTalking = isOn;
        GameSettings.Save();
    }

    private void OnAudienceAnswersChanged(bool isOn)
    {
        GameSettings.AudienceAnswersEnabled = isOn;
        GameSettings.Save();
    }

    // ===== Voice Selection =====

    private void RefreshVoiceRow()
    {
        // Guards against calls made before BuildRows has created the row.
        if (_voiceRow == null) return;
        NarratorVoiceOption selected = NarratorVoiceSelection.Current();

        // Falls back to the localized "voice.none" text when no narrator voice is selected;
        // RefreshLabel then re-renders the label with the new parameter.
        _voiceRow.SetLocalizationParams((
            "voice",
            selected != null ? NarratorVoiceSelection.DisplayName(selected) : Localization.T("voice.none")));
        _voiceRow.RefreshLabel();
        // Visibility is re-evaluated on each refresh, which hides the row on platforms without
        // local voices.
        _voiceRow.SetVisible(PlatformCapabilities.Current.HasLocalVoices);
    }

    private void OpenVoiceSelection()
    {
        // The callback given to ShowAsync re-renders the voice row first, then returns
        // event-system selection to the row's primary selectable so that navigation resumes there.
        VoiceSelectMenu.ShowAsync(() =>
        {
            RefreshVoiceRow();
            if (_voiceRow != null && _voiceRow.PrimarySelectable != null)
            {
                // Restore focus to the voice row.
                GameUIManager.SetEventSystemSelectedGameObject(_voiceRow.PrimarySelectable.gameObject);
            }
        });
    }

    private void OpenVoiceSettings()
    {
        // Opens the ms-settings:speech URI, which Windows resolves to its speech settings page.
        System.Diagnostics.Process.Start("ms-settings:speech");
    }
}
