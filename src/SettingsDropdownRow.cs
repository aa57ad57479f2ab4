using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The settings book's dropdown row: a <see cref="TMP_Dropdown"/> with an optional activation button beside it.
/// When the button is shown, the value's plaque slides left to make room.
/// </summary>
public class SettingsDropdownRow : SettingsRow
{
    [SerializeField]
    TMP_Dropdown dropdown;

    [SerializeField]
    Button activationButton;

    [Tooltip("The value's plaque: it moves left to make room for the activation button.")]
    [SerializeField]
    RectTransform valuePlaque;

    [SerializeField]
    float buttonGap = 12;

    public override Selectable PrimarySelectable => dropdown;

    public TMP_Dropdown Dropdown => dropdown;

    /// <summary>The activation button beside the dropdown.</summary>
    public Button ActivationButton => activationButton;

    /// <summary>The dropdown's caption text.</summary>
    public override string ValueText => dropdown.captionText == null ? null : dropdown.captionText.text;

    /// <summary>Shows or hides the neighbouring button and shifts the dropdown's plaque left to make room.</summary>
    public void SetActivationButtonVisible(bool visible)
    {
        // Without the button there is nothing to show, wire or make room for, so the plaque and
        // navigation stay as they are.
        if (activationButton == null) { return; }

        activationButton.gameObject.SetActive(visible);
        // Wired before the plaque check, so navigation follows the button even on a row with no
        // plaque.
        WireInternalNavigation(visible);
        if (valuePlaque == null) { return; }

        // Example: a 48-wide button with the default 12 gap moves the plaque 60 left; hiding it
        // sets the shift back to 0.
        float shift = visible ? ((RectTransform)activationButton.transform).rect.width + buttonGap : 0;
        valuePlaque.anchoredPosition = new Vector2(-shift, valuePlaque.anchoredPosition.y);
    }

    /// <summary>
    /// Wires explicit navigation between the dropdown and the neighbouring button: while the button is shown,
    /// the dropdown's right leads to it and the button's left leads back, sharing the dropdown's up and down;
    /// otherwise the dropdown's right leads nowhere.
    /// </summary>
    void WireInternalNavigation(bool buttonActive)
    {
        if (dropdown == null) { return; }

        // Navigation is a struct, so the copy must be assigned back for the change to take effect.
        Navigation faceNavigation = dropdown.navigation;
        faceNavigation.mode = Navigation.Mode.Explicit;
        if (buttonActive && activationButton != null)
        {
            faceNavigation.selectOnRight = activationButton;
            dropdown.navigation = faceNavigation;

            Navigation buttonNavigation = activationButton.navigation;
            buttonNavigation.mode = Navigation.Mode.Explicit;
            buttonNavigation.selectOnLeft = dropdown;
            // The button copies the dropdown's up and down as they stand now; if those are rewired
            // later, this must run again.
            buttonNavigation.selectOnUp = faceNavigation.selectOnUp;
            buttonNavigation.selectOnDown = faceNavigation.selectOnDown;
            activationButton.navigation = buttonNavigation;
        }
        else
        {
            // Only the right link is cleared; the button's own navigation is left as it was, and
            // it is inactive anyway.
            faceNavigation.selectOnRight = null;
            dropdown.navigation = faceNavigation;
        }
    }
}
