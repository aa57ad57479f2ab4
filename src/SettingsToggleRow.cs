using Syretec;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The settings book's toggle row: a <see cref="Toggle"/> whose value reads as the localized On/Off.
/// </summary>
public class SettingsToggleRow : SettingsRow
{
    [SerializeField]
    Toggle toggle;

    public override Selectable PrimarySelectable => toggle;

    public Toggle Toggle => toggle;

    /// <summary>
    /// Reads the state at call time, so a locale change shows up on the next read.
    /// </summary>
    public override string ValueText => Localization.T(toggle.isOn ? "common.on" : "common.off");

    /// <summary>
    /// Settles the value without notifying, then redraws the toggle's view by re-enabling it when it is enabled.
    /// </summary>
    public void SetIsOnWithoutNotify(bool on)
    {
        toggle.SetIsOnWithoutNotify(on);
        HostToggleView view = toggle.GetComponent<HostToggleView>();
        // An inactive or disabled view is left alone; it refreshes when it is enabled again.
        if (view == null || !view.enabled) { return; }

        view.enabled = false;
        view.enabled = true;
    }
}
