/*
 * Drives the audio and video settings tab, mapping GameSettings, GameQualityService and Screen
 * state onto prebuilt rows and writing player edits back. Awake builds the rows once. Each
 * OnEnable loads current values into them without firing events, then adds the value listeners,
 * and OnDisable saves and removes those listeners, so repeated enable cycles never stack handlers.
 * Volume, VSync and frame-rate edits save to GameSettings at once. A resolution pick is only
 * staged in the dropdown: it takes effect through the Apply button, which shows only while the
 * dropdown differs from the last applied index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Syretec;
using Syretec.Quality;
using TMPro;
using UnityEngine;

public class AudioVideoSettingsMenuTab : SettingsMenuTab
{
    #region Properties

    /// <summary>
    /// Snapshot of Screen.resolutions taken in RefreshWindowValues; its indices line up with the
    /// dropdown options, and SetResolution reads it by dropdown index.
    /// </summary>
    private Resolution[] _resolutions;
    private Resolution _currentResolution;
    /// <summary>
    /// Dropdown index of the resolution in effect; RefreshApplyButtonVisibility compares it with
    /// the dropdown value.
    /// </summary>
    private int _currentResolutionIndex;

    private bool _rowsBuilt;

    private SettingsSliderRow _musicVolumeRow;
    private SettingsSliderRow _sfxVolumeRow;
    private SettingsStepperRow _graphicsQualityRow;
    private SettingsDropdownRow _resolutionRow;
    private SettingsToggleRow _fullscreenRow;
    private SettingsToggleRow _vsyncRow;
    private SettingsStepperRow _frameRateLimitRow;

    /// <summary>
    /// Tenth-of-range bucket of the SFX volume last previewed, e.g. 0.37 gives 3; it stays -1 until
    /// the first load.
    /// </summary>
    private int _lastSfxVolumeStep = -1;

    #endregion

    protected override void Awake()
    {
        base.Awake();

        // Must run before the listener below, because _resolutionRow is only assigned inside
        // BuildRows.
        BuildRows();

        // One Apply button — the resolution dropdown's generic activation button.
        _resolutionRow.ActivationButton.onClick.AddListener(ApplySelectedResolution);
        // Hidden until the dropdown moves away from the applied resolution.
        SetApplyButtonVisible(false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Loading also wires the value listeners through RefreshAudioValues, after every row
        // already holds its value.
        LoadSettingsToUI();
        WireVerticalNavigation();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Persists anything still unsaved when the tab closes; UnwireCallbacks then balances the
        // listeners added on enable.
        GameSettings.Save();
        UnwireCallbacks();
    }

    #region UI Methods

    private void BuildRows()
    {
        // Guard so a second call cannot create duplicate rows.
        if (_rowsBuilt) return;

        CreateSection("settings.section.sound");
        _musicVolumeRow = CreateRow<SettingsSliderRow>(settingsMenu.SliderRowPrefab, "settings.musicVolume");
        _sfxVolumeRow = CreateRow<SettingsSliderRow>(settingsMenu.SliderRowPrefab, "settings.sfxVolume");

        CreateSection("settings.section.display");
        _graphicsQualityRow = CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.graphicsQuality");
        _graphicsQualityRow.OnStep(StepGraphicsQuality);
        _resolutionRow = CreateRow<SettingsDropdownRow>(settingsMenu.DropdownRowPrefab, "settings.resolution");
        _fullscreenRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.fullscreen");
        _vsyncRow = CreateRow<SettingsToggleRow>(settingsMenu.ToggleRowPrefab, "settings.vsync");
        _frameRateLimitRow =
            CreateRow<SettingsStepperRow>(settingsMenu.StepperRowPrefab, "settings.frameRateLimit");
        _frameRateLimitRow.OnStep(StepFrameRateLimit);
        // The limit is a no-op while VSync is on — say why the row is inert instead of just
        // greying it out.
        _frameRateLimitRow.SetDisabledReason("settings.disabledByVsync");

        _rowsBuilt = true;
    }

    private void LoadSettingsToUI()
    {
        RefreshAudioValues();
        RefreshVsyncValue();
        RefreshGraphicsQualityValues();
        RefreshFrameRateLimitValues();

        // Without a windowed display the resolution and fullscreen rows are hidden and the screen
        // values are not read at all.
        bool hasWindow = PlatformCapabilities.Current.HasWindowedDisplay;
        _resolutionRow.SetVisible(hasWindow);
        _fullscreenRow.SetVisible(hasWindow);
        if (hasWindow)
        {
            RefreshWindowValues();
        }

        bool tv = PlatformCapabilities.Current.IsTelevision;
        _vsyncRow.SetVisible(!tv);
        // Frame-rate and quality rows appear only off television and only when GameQualityService
        // allows the player to choose.
        _frameRateLimitRow.SetVisible(!tv && GameQualityService.AllowsPlayerChoice);
        _graphicsQualityRow.SetVisible(!tv && GameQualityService.AllowsPlayerChoice);
    }

    private void RefreshAudioValues()
    {
        // Set without notify, so loading does not call the change handlers, which would save and
        // apply again.
        _musicVolumeRow.SetFractionWithoutNotify(GameSettings.MusicVolume);
        _sfxVolumeRow.SetFractionWithoutNotify(GameSettings.SoundEffectsVolume);

        // Seeds the preview bucket from the stored volume, so a first drag inside the same tenth
        // (0.55 to 0.58, both bucket 5) plays no tick.
        _lastSfxVolumeStep = Mathf.FloorToInt(GameSettings.SoundEffectsVolume * 10f);

        // Listeners are added only after the sliders hold their loaded values.
        WireCallbacks();
    }

    private void RefreshVsyncValue()
    {
        _vsyncRow.SetIsOnWithoutNotify(GameSettings.VsyncEnabled);
        // VSync owns the present rate, so the frame-rate limit has nothing to do — grey
        // it out rather than letting it look like a control that forgot to apply.
        _frameRateLimitRow.SetInteractable(!GameSettings.VsyncEnabled);
        // Re-link vertical nav around the inert row — a greyed-out button must not trap focus.
        WireVerticalNavigation();
    }

    private void RefreshGraphicsQualityValues()
    {
        _graphicsQualityRow.SetValue(GraphicsQualityLabel(GraphicsQualityIndex(GameQualityService.Requested)));
    }

    /// <summary>The stepper label for a dropdown index — a tier name, or the Auto entry
    /// named after the tier the machine was benchmarked as.</summary>
    private static string GraphicsQualityLabel(int index)
    {
        // Index 0 is the Auto entry; any other index is labelled with its tier's localized name.
        return index == 0
            ? AutoOptionLabel()
            : GraphicsQualitySelection(index).Tier.LocalizationKey().T();
    }

    private static string AutoOptionLabel()
    {
        // Without a benchmark recommendation, Auto is labelled as High.
        QualityTier tier = GameQualityService.Recommendation != null
            ? GameQualityService.Recommendation.Tier
            : QualityTier.High;
        return "settings.graphicsQualityAuto".T(("tier", tier.LocalizationKey().T()));
    }

    /// <summary> Graphics-quality dropdown index (0 = Auto, else tier+1) to selection. </summary>
    public static QualityTierSelection GraphicsQualitySelection(int dropdownIndex)
    {
        // Worked example: dropdown index 2 gives tierIndex 1, which is QualityTiers.All[1]; index
        // 0, or any index past the last tier, yields Auto.
        int tierIndex = dropdownIndex - 1;
        return tierIndex >= 0 && tierIndex < QualityTiers.All.Length
            ? QualityTierSelection.Explicit(QualityTiers.All[tierIndex])
            : QualityTierSelection.Auto;
    }

    /// <summary> Selection to graphics-quality dropdown index (0 = Auto, else tier+1). </summary>
    public static int GraphicsQualityIndex(QualityTierSelection selection)
    {
        // Inverse of GraphicsQualitySelection: the tier at QualityTiers.All[1] maps back to index
        // 2.
        return selection.IsAuto
            ? 0
            : 1 + Array.IndexOf(QualityTiers.All, selection.Tier);
    }

    private void RefreshFrameRateLimitValues()
    {
        _frameRateLimitRow.SetValue(FrameRateLabel(GameSettings.FrameRateLimit));
    }

    private static string FrameRateLabel(int limit)
    {
        // Zero or negative limits display as unlimited; positive ones as digits in the
        // localization culture.
        return limit <= 0
            ? "settings.frameRateUnlimited".T()
            : limit.ToString(Localization.CurrentCulture);
    }

    private void RefreshWindowValues()
    {
        _fullscreenRow.SetIsOnWithoutNotify(Screen.fullScreen);

        _resolutions = Screen.resolutions;
        // With no reported resolutions, the row is hidden and the dropdown options are left
        // untouched.
        if (_resolutions == null || _resolutions.Length == 0)
        {
            _resolutionRow.SetVisible(false);
            return;
        }

        List<string> options = new();
        bool currentFound = false;

        for (int i = 0; i < _resolutions.Length; i++)
        {
            Resolution res = _resolutions[i];
            options.Add(FormatResolution(res.width, res.height, res.refreshRateRatio.value));

            // Matches on width and height only, so when several refresh rates share a size, the
            // last matching entry wins.
            if (res.width == Screen.width && res.height == Screen.height)
            {
                currentFound = true;
                _currentResolutionIndex = i;
                _currentResolution = res;
            }
        }

        // If the window size is not in the list, the first entry is treated as current.
        if (!currentFound)
        {
            _currentResolutionIndex = 0;
            _currentResolution = _resolutions[0];
        }

        // In the editor, entry 0 is replaced with the live window size at 60 Hz and selected; the
        // option labels were already built from the original list.
        if (Application.isEditor)
        {
            RefreshRate editorRefreshRate = new()
            {
                numerator = 60,
                denominator = 1
            };

            _resolutions[0] = new Resolution
            {
                width = Screen.width,
                height = Screen.height,
                refreshRateRatio = editorRefreshRate
            };

            _currentResolutionIndex = 0;
            _currentResolution = _resolutions[0];
        }

        TMP_Dropdown dropdown = _resolutionRow.Dropdown;
        dropdown.ClearOptions();
        dropdown.AddOptions(options);
        // Set without notify, so loading does not run OnResolutionDropdownChanged.
        dropdown.SetValueWithoutNotify(_currentResolutionIndex);
        dropdown.RefreshShownValue();
    }

    /// <summary> "1280 × 720 · 60 Hz", digits in the current localization culture. </summary>
    public static string FormatResolution(int width, int height, double refreshRate)
    {
        CultureInfo culture = Localization.CurrentCulture;
        // "0.##" keeps up to two decimals: 59.94 stays "59.94", while 60.0 prints as "60".
        return "settings.resolutionValue".T(
            ("width", width.ToString(culture)),
            ("height", height.ToString(culture)),
            ("rate", refreshRate.ToString("0.##", culture)));
    }

    private void WireCallbacks()
    {
        // The two steppers are absent here because their OnStep handlers are registered once in
        // BuildRows.
        _musicVolumeRow.Slider.onValueChanged.AddListener(OnMusicVolumeChanged);
        _sfxVolumeRow.Slider.onValueChanged.AddListener(OnSfxVolumeChanged);
        _resolutionRow.Dropdown.onValueChanged.AddListener(OnResolutionDropdownChanged);
        _fullscreenRow.Toggle.onValueChanged.AddListener(OnFullscreenChanged);
        _vsyncRow.Toggle.onValueChanged.AddListener(OnVsyncChanged);
    }

    private void UnwireCallbacks()
    {
        _musicVolumeRow.Slider.onValueChanged.RemoveListener(OnMusicVolumeChanged);
        _sfxVolumeRow.Slider.onValueChanged.RemoveListener(OnSfxVolumeChanged);
        _resolutionRow.Dropdown.onValueChanged.RemoveListener(OnResolutionDropdownChanged);
        _fullscreenRow.Toggle.onValueChanged.RemoveListener(OnFullscreenChanged);
        _vsyncRow.Toggle.onValueChanged.RemoveListener(OnVsyncChanged);
    }

    private void OnMusicVolumeChanged(float value)
    {
        // Each change is saved immediately; music volume is applied only when the TheFixens
        // singleton exists.
        GameSettings.MusicVolume = SettingsSliderRow.Fraction(value);
        GameSettings.Save();
        if (PersistentSingleton<TheFixens>.Instance != null)
            PersistentSingleton<TheFixens>.Instance.ApplyMusicVolume();
    }

    private void OnSfxVolumeChanged(float value)
    {
        float fraction = SettingsSliderRow.Fraction(value);
        GameSettings.SoundEffectsVolume = fraction;
        GameSettings.Save();

        // Preview tick so the player can also feel where the level lands — stepped,
        // because every drag tick would stack overlapping SoundEffectManager pops.
        int step = Mathf.FloorToInt(fraction * 10f);
        // Dragging from 0.30 to 0.39 stays in bucket 3 and plays nothing; crossing 0.40 plays the
        // tick once.
        if (step != _lastSfxVolumeStep)
        {
            _lastSfxVolumeStep = step;
            if (SoundEffectManager.Instance != null)
                SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey(), 1f, 1f);
        }
    }

    private void StepGraphicsQuality(int direction)
    {
        // Back to Auto follows the machine's benchmark again.
        int next = SettingsStepperRow.Cycle(GraphicsQualityIndex(GameQualityService.Requested), direction,
            1 + QualityTiers.All.Length);
        // The cycled index runs over 1 + QualityTiers.All.Length entries: Auto followed by each
        // tier.
        QualityTierSelection pick = GraphicsQualitySelection(next);
        Debug.Log($"[AudioVideoSettingsMenuTab] Graphics quality selected: {pick}");
        GameQualityService.Apply(pick, true);
        _graphicsQualityRow.SetValue(GraphicsQualityLabel(next));
    }

    private void OnResolutionDropdownChanged(int newIndex)
    {
        // Changing the dropdown only stages the choice; nothing is resized until Apply is pressed.
        RefreshApplyButtonVisibility();
    }

    private void OnFullscreenChanged(bool newValue)
    {
        Debug.Log($"[AudioVideoSettingsMenuTab] Fullscreen toggled: {newValue}");
        // Applied to the screen directly; it is not written to GameSettings here.
        Screen.fullScreen = newValue;
    }

    private void OnVsyncChanged(bool newValue)
    {
        Debug.Log($"[AudioVideoSettingsMenuTab] VSync toggled: {newValue}");
        GameSettings.VsyncEnabled = newValue;
        GameSettings.Save();
        // VSync wins over the limit (GameQualityService.ApplyFramePacing) — drop the
        // stepper back to "inert" so it doesn't imply a control it no longer has.
        _frameRateLimitRow.SetInteractable(!newValue);
        WireVerticalNavigation();
        // Runs after the saved VSync value changes, so the new setting takes effect.
        GameQualityService.ApplyFramePacing();
    }

    private void StepFrameRateLimit(int direction)
    {
        int[] options = GameSettings.FrameRateLimitOptions;
        // Starts from the position of the saved limit in FrameRateLimitOptions and steps in the
        // given direction across options.Length entries.
        int next = SettingsStepperRow.Cycle(Array.IndexOf(options, GameSettings.FrameRateLimit), direction,
            options.Length);
        int selected = options[next];
        Debug.Log($"[AudioVideoSettingsMenuTab] Frame rate limit selected: {(selected > 0 ? selected.ToString() : "unlimited")}");
        GameSettings.FrameRateLimit = selected;
        GameSettings.Save();
        // Saved before pacing is reapplied, then the label is refreshed from the chosen value.
        GameQualityService.ApplyFramePacing();
        _frameRateLimitRow.SetValue(FrameRateLabel(selected));
    }

    private void ApplySelectedResolution()
    {
        // After a successful apply, the current index equals the dropdown value, so the button
        // hides; if the apply was skipped, it stays visible.
        SetResolution(_resolutionRow.Dropdown.value);
        RefreshApplyButtonVisibility();
    }

    private void RefreshApplyButtonVisibility()
    {
        bool changed = _currentResolutionIndex != _resolutionRow.Dropdown.value;
        SetApplyButtonVisible(changed);
    }

    /// <summary>The dropdown's Apply button doubles as the inline action.</summary>
    private void SetApplyButtonVisible(bool visible)
    {
        _resolutionRow.SetActivationButtonVisible(visible);
    }

    private void SetResolution(int resolutionIndex)
    {
        Debug.Log($"[AudioVideoSettingsMenuTab] Applying resolution from dropdown index: {resolutionIndex}");

        // In the editor, only a warning is logged and the current index is left as it was.
        if (!Application.isEditor)
        {
            // Guards the index against the length of the _resolutions snapshot.
            if (resolutionIndex < 0 || resolutionIndex >= _resolutions.Length)
            {
                Debug.LogWarning($"[AudioVideoSettingsMenuTab] Invalid resolution index: {resolutionIndex}");
                return;
            }

            Resolution res = _resolutions[resolutionIndex];

            // Picking an entry with the same size as the screen changes nothing and leaves
            // _currentResolutionIndex as it was.
            if (res.width != Screen.width || res.height != Screen.height)
            {
                if (WindowAspectResizer.Instance != null)
                {
                    // Keeps the current fullscreen mode; only the width and height change.
                    WindowAspectResizer.Instance.ApplyResolution(res.width, res.height, Screen.fullScreenMode);
                    // Read back from Screen after the resize rather than copied from the chosen
                    // entry.
                    _currentResolution = Screen.currentResolution;
                    _currentResolutionIndex = resolutionIndex;
                }
                else
                {
                    Debug.LogError($"[AudioVideoSettingsMenuTab] WindowAspectResizer instance is null.");
                }
            }
        }
        else
        {
            Debug.LogWarning("[AudioVideoSettingsMenuTab] Resolution can not be changed in the Unity Editor (only Standalone builds).");
        }
    }

    #endregion
}
