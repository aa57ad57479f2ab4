using System;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The settings book's stepper row: a <see cref="HostStepper"/> with arrows. The presenter owns the value text.
/// </summary>
public class SettingsStepperRow : SettingsRow
{
    [SerializeField]
    HostStepper stepper;

    public override Selectable PrimarySelectable => stepper;

    public HostStepper Stepper => stepper;

    /// <summary>
    /// Text set by SetValue takes precedence; before any is set, the stepper's own value is shown.
    /// </summary>
    public override string ValueText => value ?? stepper.Value;

    /// <summary>Wires a presenter's handler to the stepper's steps.</summary>
    public void OnStep(Action<int> onStep)
    {
        // Every call adds another listener; handlers are never removed here.
        stepper.OnStep.AddListener(new UnityAction<int>(direction => onStep(direction)));
    }

    string value;

    /// <summary>Keeps the value text and writes it, lettered, to the stepper.</summary>
    public void SetValue(string text)
    {
        value = text;
        // Only the stepper's copy is lettered; ValueText returns the text exactly as it was given.
        stepper.SetValue(Lettered(text));
    }

    /// <summary>One notch past <paramref name="value"/> in the step's direction on the ladder measured from <paramref name="min"/>, clamped to [min, max]; without a step or direction the value is only clamped.</summary>
    public static int Step(int value, int direction, int min, int max, int step)
    {
        if (step <= 0 || direction == 0)
        {
            return Mathf.Clamp(value, min, max);
        }

        // Example: value 7, min 0, step 5 gives ladder 1.4; up goes to notch 2 (10) and down to
        // notch 1 (5), so off-grid values snap onto the grid.
        float ladder = (value - min) / (float)step;
        // On the grid the ladder is whole, so up and down each move exactly one notch.
        int notch = direction > 0 ? Mathf.FloorToInt(ladder) + 1 : Mathf.CeilToInt(ladder) - 1;
        return Mathf.Clamp(min + notch * step, min, max);
    }

    /// <summary>The index one step in <paramref name="direction"/> past <paramref name="index"/> in a cycle of <paramref name="count"/> options, wrapping both ways (zero for an empty cycle).</summary>
    public static int Cycle(int index, int direction, int count)
    {
        if (count <= 0) { return 0; }

        // Adding count before the second modulo keeps the result non-negative: index 0, direction
        // -1, count 3 gives 2.
        return ((index + Math.Sign(direction)) % count + count) % count;
    }
}
