/*
 * Shows a localized label on a pause menu button: Initialize stores the key and fills the label,
 * and RefreshLabel can be called again later to respell it from the same key.
 */
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuButton : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text buttonLabel;

    private string localizationKey;

    public Button Button => button;

    public void Initialize(string localizationKey)
    {
        this.localizationKey = localizationKey;
        RefreshLabel();
    }

    public void RefreshLabel()
    {
        // Before Initialize there is no key, so the label is left as it is.
        if (string.IsNullOrEmpty(localizationKey)) return;
        // Without an assigned label, the first text found under the button is used.
        var target = buttonLabel != null ? buttonLabel : button?.GetComponentInChildren<TMP_Text>();
        if (target == null) return;
        target.text = Localization.T(localizationKey);
        target.ForceMeshUpdate(forceTextReparsing: false);
        // Re-pack the layout after the text swap so it fits the new text.
        LayoutRebuilder.ForceRebuildLayoutImmediate(target.rectTransform);
    }
}
