/*
 * A per-seat lobby panel that shows kick, ban or add-CPU rows and a list of microphone choices for
 * a phone player's slot. Show stores the slot and player id, activates the panel, then runs three
 * steps: rebuild the microphone buttons, size the panel, and wire explicit navigation. Navigation
 * must run last because it reads which rows ArrangeRows left active and which microphone buttons
 * were spawned. Button presses only raise events carrying the player id, and all of them are gated
 * by inputEnabled. Microphone choices are written to the MicrophoneTalkingController by slot
 * index, and Hide clears the buttons and the seat state.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// UI panel for player actions (Kick, Add CPU) and microphone assignment.
/// </summary>
public class PlayerSlotContextPanel : MonoBehaviour
{
    #region Serialized Fields

    /// <summary>
    /// Gets DesignWidth and the design height, and its localScale.y turns that design height into
    /// ShownHeight.
    /// </summary>
    [Header("Layout")]
    [SerializeField] private RectTransform visualsRect;
    /// <summary>
    /// Only its height is changed; its width is kept as authored.
    /// </summary>
    [SerializeField] private RectTransform panelAreaRect;

    [Header("UI")]
    [SerializeField] private Button kickButton;
    [SerializeField] private TextMeshProUGUI kickButtonText;

    [SerializeField] private Button banButton;
    [SerializeField] private TextMeshProUGUI banButtonText;

    [SerializeField] private Button addCpuButton;
    [SerializeField] private TextMeshProUGUI addCpuButtonText;

    [SerializeField] private Button closeButton;

    [Header("Microphone assignment")]
    [SerializeField] private RectTransform microphoneSectionRect;
    [SerializeField] private TextMeshProUGUI microphoneAssignmentTitleText;
    [SerializeField] private TextMeshProUGUI microphoneDisabledText;
    [SerializeField] private Transform buttonContainer;
    [SerializeField] private Button buttonPrefab;
    [Header("Microphone styling")]
    [SerializeField] private Color selectedColor = new Color(0.2f, 0.6f, 0.2f, 1f);
    [SerializeField] private Color normalColor = new Color(0.3f, 0.3f, 0.3f, 1f);

    #endregion

    #region Runtime

    /// <summary>
    /// Stays null until SetMicrophoneController is called, and while null the microphone section
    /// never shows and selections are ignored.
    /// </summary>
    private MicrophoneTalkingController microphoneController;

    #endregion

    #region State

    /// <summary>
    /// -1 means no slot, and the microphone refresh and selection paths return early while it is
    /// negative.
    /// </summary>
    private int currentSlotIndex = -1;
    /// <summary>
    /// Null or empty marks an empty seat, and a non-empty id that CpuPlayers.IsCpu rejects marks a
    /// phone seat.
    /// </summary>
    private string currentPlayerId;
    /// <summary>
    /// Show sets this true and Hide sets it false. The host can also lower it with SetInputEnabled
    /// while the panel stays visible.
    /// </summary>
    private bool inputEnabled;

    /// <summary>
    /// Each entry keeps its label and device name so selection colours can be reapplied without
    /// asking the controller for the list again, and a null deviceName marks the "None" entry.
    /// </summary>
    private readonly List<(Button button, string label, string deviceName)> spawnedMicrophoneButtons =
        new List<(Button button, string label, string deviceName)>();
    private readonly List<Button> navigableButtonsTopToBottom = new List<Button>();

    #endregion

    #region Design-Space Constants

    // Design-space size of the panel itself.
    private const float DesignWidth = 255f;
    /// <summary>
    /// These fixed heights are used only on phone seats or when the top button is missing.
    /// </summary>
    private const float DesignHeightWithMicrophonesDisabled = 290f;
    private const float DesignHeightWithMicrophonesEnabled = 400f;
    /// <summary>
    /// Space added below the top button when the height is derived from that button's position.
    /// </summary>
    private const float DesignRoomUnderLastLine = 55f;

    #endregion

    #region Events

    /// <summary>
    /// Both events carry the player id, so the subscriber does the actual kick or ban.
    /// </summary>
    public event System.Action<string> KickRequested;
    public event System.Action<string> BanRequested;
    public event System.Action AddCpuRequested;
    public event System.Action CloseRequested;
    /// <summary>
    /// Carries the direction that left the button list: Left, Right, or Up from the first button.
    /// </summary>
    public event System.Action<MoveDirection> NavigatedOut;

    #endregion

    /// <summary>
    /// All three must hold, so turning off the setting, lacking a controller, or a platform without
    /// microphone support each hide the assignment buttons.
    /// </summary>
    bool MicrophoneAssignmentAvailable =>
        GameSettings.EnableMicrophoneTalking
        && microphoneController != null
        && PlatformCapabilities.Current.SupportsMicrophone;

    bool IsEmptySeat => string.IsNullOrEmpty(currentPlayerId);
    bool IsPhoneSeat => !IsEmptySeat && !CpuPlayers.IsCpu(currentPlayerId);
    public bool IsShowing => gameObject.activeSelf;
    public string CurrentPlayerId => currentPlayerId;
    public float ShownHeight { get; private set; }
    public IReadOnlyList<Button> NavigableButtonsTopToBottom => navigableButtonsTopToBottom;

    /// <summary>
    /// While the panel is showing, this repeats Show's three steps so the rows and navigation
    /// reflect the new controller. While it is hidden, the controller is only stored for the next
    /// Show.
    /// </summary>
    public void SetMicrophoneController(MicrophoneTalkingController micController)
    {
        microphoneController = micController;

        if (IsShowing)
        {
            RefreshMicrophoneSection();
            ApplyLayout();
            WireNavigation();
        }
    }

    /// <summary>
    /// Show activates the GameObject, so labels are refreshed each time the panel appears, and they
    /// also refresh on every locale change while it is active.
    /// </summary>
    void OnEnable()
    {
        Localization.OnLocaleChanged += RefreshButtonLabels;
        RefreshButtonLabels();
    }

    void OnDisable() => Localization.OnLocaleChanged -= RefreshButtonLabels;

    void RefreshButtonLabels()
    {
        SetLabel(kickButtonText, kickButton, "playerContextMenu.kick");
        SetLabel(banButtonText, banButton, "playerContextMenu.ban");
        SetLabel(addCpuButtonText, addCpuButton, "playerContextMenu.addCpu");
        if (microphoneAssignmentTitleText != null)
            microphoneAssignmentTitleText.text = Localization.T("playerContextMenu.microphoneAssignment");
        if (microphoneDisabledText != null)
            microphoneDisabledText.text = Localization.T("playerContextMenu.microphoneDisabled");
    }

    /// <summary>
    /// Falls back to the first TMP_Text under the button, including inactive children, when no
    /// explicit label is assigned. If neither exists, nothing is written.
    /// </summary>
    void SetLabel(TMP_Text explicitText, Button button, string key)
    {
        var label = explicitText;
        if (label == null && button != null)
            label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
            label.text = Localization.T(key);
    }

    #region Public API

    /// <summary>
    /// Shows the context panel for the given slot and player.
    /// </summary>
    public void Show(int slotIndex, string playerId)
    {
        currentSlotIndex = slotIndex;
        currentPlayerId = playerId;
        inputEnabled = true;

        // Activation comes first so OnEnable refreshes the labels and IsShowing is already true
        // during the steps that follow.
        gameObject.SetActive(true);

        RefreshMicrophoneSection();
        ApplyLayout();
        WireNavigation();
    }

    /// <summary>
    /// Lets the host gate input while the panel stays visible.
    /// </summary>
    public void SetInputEnabled(bool enabled) => inputEnabled = enabled;

    public void Hide()
    {
        // Input is closed before deactivating, so a late handler call during teardown does
        // nothing.
        inputEnabled = false;
        gameObject.SetActive(false);
        ClearMicrophoneButtons();
        currentSlotIndex = -1;
        currentPlayerId = null;
    }

    #endregion

    #region Event Handlers

    public void ButtonPressed_Kick()
    {
        // On an empty seat the id is null or empty, so the request is dropped.
        var playerId = currentPlayerId;
        if (!inputEnabled || string.IsNullOrEmpty(playerId)) return;

        Debug.Log($"[PlayerSlotContextPanel] Kick requested for player {playerId} (slot {currentSlotIndex}).");
        KickRequested?.Invoke(playerId);
    }

    public void ButtonPressed_Ban()
    {
        var playerId = currentPlayerId;
        if (!inputEnabled || string.IsNullOrEmpty(playerId)) return;

        Debug.Log($"[PlayerSlotContextPanel] Ban requested for player {playerId} (slot {currentSlotIndex}).");
        BanRequested?.Invoke(playerId);
    }

    public void ButtonPressed_AddCpu()
    {
        // Only the input gate is checked here, and ArrangeRows shows this button only on an empty
        // seat.
        if (!inputEnabled) return;

        Debug.Log($"[PlayerSlotContextPanel] Add CPU requested (slot {currentSlotIndex}).");
        AddCpuRequested?.Invoke();
    }

    public void ButtonPressed_Close()
    {
        if (!inputEnabled) return;
        CloseRequested?.Invoke();
    }

    #endregion

    /// <summary>
    /// Shows the rows that fit the seat: kick on a filled seat, ban and the
    /// microphone section on a phone seat, add CPU on an empty seat.
    /// Returns the panel's design-space height.
    /// </summary>
    float ArrangeRows()
    {
        // Examples: an empty seat shows only add CPU, a CPU seat shows only kick, and a phone seat
        // shows kick, ban and the microphone section.
        if (kickButton != null)
            kickButton.gameObject.SetActive(!IsEmptySeat);

        if (banButton != null)
            banButton.gameObject.SetActive(IsPhoneSeat);

        if (addCpuButton != null)
            addCpuButton.gameObject.SetActive(IsEmptySeat);

        if (microphoneSectionRect != null)
            microphoneSectionRect.gameObject.SetActive(IsPhoneSeat);

        var topButton = IsEmptySeat ? addCpuButton : kickButton;
        // Phone seats, or a seat whose top button is unassigned, use the fixed heights. Every
        // other seat is sized from the top button.
        bool closeButtonFitsDesignTemplate =
            IsPhoneSeat || topButton == null;
        if (closeButtonFitsDesignTemplate)
        {
            return MicrophoneAssignmentAvailable
                ? DesignHeightWithMicrophonesEnabled
                : DesignHeightWithMicrophonesDisabled;
        }

        RectTransform topRect = (RectTransform)topButton.transform;
        // For example, a top button 60 tall at anchored y -80 gives 30 + 80 + 55 = 165 design
        // units.
        return topRect.sizeDelta.y * 0.5f - topRect.anchoredPosition.y + DesignRoomUnderLastLine;
    }

    #region Layout

    void ApplyLayout()
    {
        // ArrangeRows also toggles the rows' active state, and WireNavigation later reads that
        // state.
        float panelDesignHeight = ArrangeRows();

        RectTransform panelRect = (RectTransform)transform;
        RectTransform parentRect = panelRect.parent as RectTransform;

        if (visualsRect != null)
            visualsRect.sizeDelta = new Vector2(DesignWidth, panelDesignHeight);

        if (panelAreaRect != null)
        {
            Vector2 size = panelAreaRect.sizeDelta;
            size.y = panelDesignHeight;
            panelAreaRect.sizeDelta = size;
        }

        float visualsScaleY = visualsRect != null ? visualsRect.localScale.y : 1f;
        ShownHeight = panelDesignHeight * visualsScaleY;
        // The panel keeps its width and takes the scaled height, so a design height of 400 at
        // scale 0.8 gives 320.
        panelRect.sizeDelta = new Vector2(panelRect.sizeDelta.x, ShownHeight);

        // Forces the parent's layout to pick up the new height at once instead of waiting for the
        // next layout pass.
        if (parentRect != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
    }

    #endregion

    #region Button Navigation & Events

    /// <summary>
    /// Points the navigable buttons' explicit navigation at their visible
    /// neighbours and routes `onMove` events per button.
    /// </summary>
    void WireNavigation()
    {
        navigableButtonsTopToBottom.Clear();

        // The order here is the top-to-bottom order. Fixed rows are filtered by activeSelf, but
        // microphone buttons are added without that check.
        Button[] orderedCandidates = { kickButton, banButton, addCpuButton };
        foreach (var candidate in orderedCandidates)
        {
            if (candidate != null && candidate.gameObject.activeSelf)
                navigableButtonsTopToBottom.Add(candidate);
        }
        foreach (var entry in spawnedMicrophoneButtons)
        {
            if (entry.button != null)
                navigableButtonsTopToBottom.Add(entry.button);
        }

        for (int i = 0; i < navigableButtonsTopToBottom.Count; i++)
        {
            Button button = navigableButtonsTopToBottom[i];
            // The first button has no Up target and the last has no Down target. Leaving the panel
            // is reported through the relay instead.
            button.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? navigableButtonsTopToBottom[i - 1] : null,
                selectOnDown = i < navigableButtonsTopToBottom.Count - 1 ? navigableButtonsTopToBottom[i + 1] : null,
            };

            // This is declared inside the loop, so each handler closure captures its own value.
            bool isTopButton = i == 0;

            // Reusing an existing relay and replacing its Handler keeps repeated wiring from
            // stacking components.
            var relay = button.GetComponent<MoveDirectionRelay>();
            if (relay == null)
                relay = button.gameObject.AddComponent<MoveDirectionRelay>();
            relay.Handler = (direction) => OnButtonMoved(direction, isTopButton);
        }

        if (closeButton != null)
        {
            // Mode None keeps the close button out of directional navigation.
            closeButton.navigation = new Navigation { mode = Navigation.Mode.None };
        }
    }

    /// <summary>
    /// Fires NavigatedOut when navigation would leave the list: up off the
    /// first button, or left or right off any button.
    /// </summary>
    void OnButtonMoved(MoveDirection direction, bool isTopButton)
    {
        if (!inputEnabled) return;

        // Down from the last button is not reported. For example, Up on the second button stays
        // inside the panel, while Up on the first button fires NavigatedOut.
        bool wouldLeavePanel = direction == MoveDirection.Left
            || direction == MoveDirection.Right
            || (direction == MoveDirection.Up && isTopButton);

        if (wouldLeavePanel)
        {
            NavigatedOut?.Invoke(direction);
        }
    }

    #endregion

    #region Microphone Section

    void RefreshMicrophoneSection()
    {
        // On a CPU or empty seat this is false, so the disabled text is activated and any old
        // microphone buttons are removed.
        bool showMicrophoneSection = MicrophoneAssignmentAvailable && IsPhoneSeat;

        if (microphoneDisabledText != null)
            microphoneDisabledText.gameObject.SetActive(!showMicrophoneSection);

        if (!showMicrophoneSection)
        {
            ClearMicrophoneButtons();
            return;
        }

        RebuildMicrophoneButtons();
    }

    void RebuildMicrophoneButtons()
    {
        // Clearing first keeps repeated refreshes from duplicating buttons.
        ClearMicrophoneButtons();

        if (microphoneController == null || buttonPrefab == null || buttonContainer == null)
            return;

        var workingMics = microphoneController.GetWorkingMicrophoneNames();
        var currentAssignment = microphoneController.GetMicrophoneForSlot(currentSlotIndex);

        // "None" button
        string noneLabel = Localization.T("playerContextMenu.none");
        // "None" is always the first entry and is selected when the slot has no assignment.
        var noneButton = Instantiate(buttonPrefab, buttonContainer);
        bool noneSelected = string.IsNullOrEmpty(currentAssignment);
        ConfigureMicrophoneButton(noneButton, noneLabel, null, noneSelected);
        spawnedMicrophoneButtons.Add((noneButton, noneLabel, null));

        // Phone button - show if assigned to this slot OR available (not assigned to another slot)
        if (microphoneController.IsPhoneAvailableForSlot(currentSlotIndex) || currentAssignment == "Phone")
        {
            // "Phone" is offered when the controller reports it free for this slot, or when it is
            // already this slot's assignment. The same string is the device name stored for it.
            string phoneLabel = Localization.T("playerContextMenu.phone");
            var phoneButton = Instantiate(buttonPrefab, buttonContainer);
            bool phoneSelected = currentAssignment == "Phone";
            ConfigureMicrophoneButton(phoneButton, phoneLabel, "Phone", phoneSelected);
            spawnedMicrophoneButtons.Add((phoneButton, phoneLabel, "Phone"));
        }

        // Microphone buttons (in working microphones list)
        foreach (var mic in workingMics)
        {
            // One button is created per working microphone, after None and Phone, with the label
            // shortened to 30 characters.
            var button = Instantiate(buttonPrefab, buttonContainer);
            string label = TruncateMicName(mic, 30);
            bool isSelected = mic == currentAssignment;
            ConfigureMicrophoneButton(button, label, mic, isSelected);
            spawnedMicrophoneButtons.Add((button, label, mic));
        }
    }

    void ConfigureMicrophoneButton(Button button, string label, string deviceName, bool isSelected)
    {
        ApplyMicrophoneButtonVisuals(button, label, isSelected);

        string capturedDeviceName = deviceName;
        // Each button is a fresh instance that is destroyed on clear, so listeners do not pile up.
        button.onClick.AddListener(() => OnMicrophoneSelected(capturedDeviceName));
    }

    void RefreshMicrophoneButtonSelectionVisuals()
    {
        if (microphoneController == null || currentSlotIndex < 0)
            return;

        string currentAssignment = microphoneController.GetMicrophoneForSlot(currentSlotIndex);
        for (int i = 0; i < spawnedMicrophoneButtons.Count; i++)
        {
            var entry = spawnedMicrophoneButtons[i];
            if (entry.button == null)
                continue;

            // A null device name stands for the "None" entry, so it is selected when the stored
            // assignment is null or empty.
            bool isSelected = entry.deviceName == null
                ? string.IsNullOrEmpty(currentAssignment)
                : entry.deviceName == currentAssignment;
            ApplyMicrophoneButtonVisuals(entry.button, entry.label, isSelected);
        }
    }

    void ApplyMicrophoneButtonVisuals(Button button, string label, bool isSelected)
    {
        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
            text.text = label;

        var image = button.GetComponent<Image>();
        if (image != null)
            image.color = isSelected ? selectedColor : normalColor;
    }

    void OnMicrophoneSelected(string deviceName)
    {
        if (!inputEnabled || microphoneController == null || currentSlotIndex < 0)
            return;

        microphoneController.SetMicrophoneForSlot(currentSlotIndex, deviceName);
        // The colours are re-read from the controller, not taken from the clicked value, so they
        // show what the controller actually stored.
        RefreshMicrophoneButtonSelectionVisuals();
    }

    /// <summary>
    /// Detaches each spawned button before destroying it so EventSystem navigation
    /// cannot keep pointing at the old buttons while Unity finishes destruction.
    /// </summary>
    void ClearMicrophoneButtons()
    {
        foreach (var entry in spawnedMicrophoneButtons)
        {
            var button = entry.button;
            if (button != null)
            {
                button.transform.SetParent(null, false);
                Destroy(button.gameObject);
            }
        }
        // The list is emptied even for entries whose buttons were already destroyed.
        spawnedMicrophoneButtons.Clear();
    }

    string TruncateMicName(string name, int maxLength)
    {
        if (string.IsNullOrEmpty(name))
            return Localization.T("playerContextMenu.unknownMicrophone");

        // A name of 34 characters with a limit of 30 becomes its first 27 characters plus "...",
        // which is 30 in total. A null or empty name gets the localized unknown-microphone label.
        if (name.Length <= maxLength)
            return name;

        // Truncate and add ellipsis
        return name.Substring(0, maxLength - 3) + "...";
    }

    #endregion
}
