using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Settings row that carries a Button, used for rows that open a menu or a link when
/// activated. The Button is also the row's primary selectable.
/// </summary>
public class SettingsButtonRow : SettingsRow
{
    [SerializeField] private Button button;

    /// <summary>
    /// Menus and the settings screen use this to restore focus to the row's button.
    /// </summary>
    public override Selectable PrimarySelectable => button;
    public Button Button => button;
    public override string ValueText => LabelValue;
}
