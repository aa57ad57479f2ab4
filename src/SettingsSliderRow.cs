using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The settings book's slider row: a <see cref="Slider"/> on a grid of <see cref="Steps"/> notches, with the
/// percentage shown beside it.
/// </summary>
public class SettingsSliderRow : SettingsRow
{
    /// <summary>
    /// The slider's value runs from 0 to 20 in notches, so each notch is 5 percent.
    /// </summary>
    public const int Steps = 20;

    [SerializeField]
    Slider slider;

    [Tooltip("The percentage beside the rail (the kit's HostSliderView writes it).")]
    [SerializeField]
    TMP_Text percent;

    public override Selectable PrimarySelectable => slider;

    public Slider Slider => slider;

    public override string ValueText => percent == null ? null : percent.text;

    /// <summary>
    /// Settles the level on the step grid without notifying, then redraws the slider's view by re-enabling it
    /// when it is enabled.
    /// </summary>
    public void SetFractionWithoutNotify(float fraction)
    {
        // Example: a fraction of 0.37 becomes 7.4, which rounds to notch 7; values outside 0 to 1
        // are clamped first.
        slider.SetValueWithoutNotify(StepOf(fraction));
        HostSliderView view = slider.GetComponent<HostSliderView>();
        if (view == null || !view.enabled) { return; }

        // Turning the view off and on again makes it redraw, because the value changed without
        // notifying.
        view.enabled = false;
        view.enabled = true;
    }

    /// <summary>Turns the stored level into its notch on the Steps-notch grid.</summary>
    public static int StepOf(float fraction) => Mathf.RoundToInt(Mathf.Clamp01(fraction) * Steps);

    /// <summary>A slider's current value back as the level.</summary>
    public static float Fraction(float sliderValue) => Mathf.Clamp01(sliderValue / (float)Steps);
}
