/*
 * Drives the shared timer text from GameUIManager as a vote-combat phase clock. Show places the
 * timer, turns on its card and digits, lifts the sorting order, enlarges and outlines the numeral,
 * and prints the seconds. When the number changes while already shown, it also punches the card's
 * scale. Hide undoes each step. The numeral's own scale and material are saved on the first Show
 * and restored on Hide, so repeated Show calls don't stack. Each effect stays off when its setting
 * is left at its default of null or 0.
 */
using System;
using System.Globalization;
using DG.Tweening;
using Syretec.HostUi;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;

/// <summary>
/// The scene's <see cref="IVoteCombatPhaseTimer"/>. Its <see cref="sortingOrder"/> is the
/// sorting order the clock is lifted to while shown; the remaining settings shape its
/// numeral (outline, scale) and the pulse on each tick.
/// </summary>
public sealed class ScenePhaseTimer : IVoteCombatPhaseTimer
{
    private readonly GameUIManager uiManager;
    /// <summary>
    /// Null leaves canvas sorting untouched.
    /// </summary>
    private readonly int? sortingOrder;
    private readonly float numeralOutline;
    private readonly float numeralScale;
    /// <summary>
    /// Scale the card jumps to before easing back to 1; 0 or less disables the pulse.
    /// </summary>
    private readonly float tickPunch;
    private string printed;
    private Canvas lift;
    private Material ownNumeral;
    private Material heavyNumeral;
    /// <summary>
    /// Zero means no saved scale, so Enlarge has nothing to restore.
    /// </summary>
    private float ownNumeralScale;
    // -1 = nothing printed yet.
    private int printedSeconds = -1;
    /// <summary>
    /// Whether the previous call was Show rather than Hide.
    /// </summary>
    private bool shown;
    private Tween punch;

    public ScenePhaseTimer(
        GameUIManager uiManager,
        int? sortingOrder = null,
        float numeralOutline = 0f,
        float numeralScale = 0f,
        float tickPunch = 0f)
    {
        this.uiManager = uiManager;
        this.sortingOrder = sortingOrder;
        this.numeralOutline = numeralOutline;
        this.numeralScale = numeralScale;
        this.tickPunch = tickPunch;
    }

    /// <summary>
    /// Example: Show(v, 10) then Show(v, 9) punches and prints "9"; a further Show(v, 9) reapplies
    /// placement and text without a pulse.
    /// </summary>
    public void Show(Rect viewport, int seconds)
    {
        if (!HasTimer)
        {
            return;
        }

        uiManager.PlaceTimer(viewport);
        SetShown(true);
        Raise(true);
        Enlarge(true);

        if (printed == null || seconds != printedSeconds)
        {
            // Checked before it is set below, so the first number after a Hide appears without a
            // pulse.
            if (shown)
            {
                Punch();
            }

            printedSeconds = seconds;
            // Invariant culture prints plain digits whatever the device locale.
            printed = seconds.ToString(CultureInfo.InvariantCulture);
        }

        shown = true;
        uiManager.SetTimerText(printed);
        Outline(true);
    }

    public void Hide()
    {
        if (!HasTimer)
        {
            return;
        }

        shown = false;
        // Killing with completion snaps the card back to scale 1 before the numeral is restored.
        punch.Kill(true);
        Enlarge(false);
        Outline(false);
        Raise(false);
        SetShown(false);
        uiManager.PlaceTimer(null);
    }

    private bool HasTimer => uiManager != null && uiManager.timerText != null;

    /// <summary>
    /// Looked up on every access, inactive parents included.
    /// </summary>
    private AnimatedHourglassTimer Hourglass => uiManager.timerText.GetComponentInParent<AnimatedHourglassTimer>(true);

    // Scales the hourglass numeral while shown; its own scale is restored on hide.
    private void Enlarge(bool large)
    {
        if (numeralScale <= 0f)
        {
            return;
        }

        AnimatedHourglassTimer timer = Hourglass;
        if (timer == null)
        {
            return;
        }

        // Saves the numeral's own scale only on the first enlarge; later Show calls skip both
        // branches.
        if (large && ownNumeralScale <= 0f)
        {
            ownNumeralScale = timer.NumeralScale;
            timer.NumeralScale = numeralScale;
        }
        else if (!large && ownNumeralScale > 0f)
        {
            timer.NumeralScale = ownNumeralScale;
            ownNumeralScale = 0f;
        }
    }

    private void Punch()
    {
        if (tickPunch <= 0f || !HostUiMotion.Enabled)
        {
            return;
        }

        // The card, the parent of the text, is what pulses.
        Transform host = uiManager.timerText.transform.parent;
        if (host == null)
        {
            return;
        }

        punch.Kill(true);
        host.localScale = Vector3.one * tickPunch;
        // SetUpdate(true) runs the tween on unscaled time, so it plays while time is paused.
        // SetLink ties the tween's life to the card's GameObject.
        punch = host.DOScale(1f, 0.18f).SetEase(Ease.OutBack, 2.2f).SetUpdate(true).SetLink(host.gameObject);
    }

    // The timer pair (card + digits) is turned on and off together, so showing one
    // always takes the other along.
    private void SetShown(bool shown)
    {
        GameObject digits = uiManager.timerText.gameObject;
        Transform card = digits.transform.parent;
        // Checked against activeSelf so repeated calls skip redundant SetActive.
        if (card != null && card.gameObject.activeSelf != shown)
        {
            card.gameObject.SetActive(shown);
        }

        if (digits.activeSelf != shown)
        {
            digits.SetActive(shown);
        }
    }

    /// <summary>
    /// On show, swaps the text's shared material for a hidden, unsaved copy with a wider outline;
    /// on hide, restores the original. The original goes back only if the text still uses the copy,
    /// so a material assigned elsewhere in the meantime is kept.
    /// </summary>
    private void Outline(bool heavy)
    {
        if (numeralOutline <= 0f)
        {
            return;
        }

        TMP_Text digits = uiManager.timerText;
        if (heavy && heavyNumeral == null && digits.fontSharedMaterial != null)
        {
            ownNumeral = digits.fontSharedMaterial;
            heavyNumeral = new Material(ownNumeral)
            {
                name = $"{ownNumeral.name} (borrowed, heavy outline)",
                hideFlags = HideFlags.HideAndDontSave
            };
            heavyNumeral.SetFloat(ShaderUtilities.ID_OutlineWidth, numeralOutline);
            digits.fontSharedMaterial = heavyNumeral;
            // Refreshes mesh padding for the changed outline width.
            digits.UpdateMeshPadding();
        }
        else if (!heavy && heavyNumeral != null)
        {
            if (digits.fontSharedMaterial == heavyNumeral)
            {
                digits.fontSharedMaterial = ownNumeral;
            }

            digits.UpdateMeshPadding();
            // Destroy is not allowed outside play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(heavyNumeral);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(heavyNumeral);
            }

            heavyNumeral = null;
            ownNumeral = null;
        }
    }

    /// <summary>
    /// Gets or adds a Canvas on the card only when raising; overrideSorting makes its sortingOrder
    /// apply. Lowering resets the order to 0 and stops overriding but leaves the Canvas in place.
    /// </summary>
    private void Raise(bool raised)
    {
        if (!sortingOrder.HasValue)
        {
            return;
        }

        Transform host = uiManager.timerText.transform.parent;
        if (host == null)
        {
            return;
        }

        if (lift == null)
        {
            // A Hide before any Show adds no Canvas.
            if (!raised)
            {
                return;
            }

            lift = host.GetComponent<Canvas>();
            if (lift == null)
            {
                lift = host.gameObject.AddComponent<Canvas>();
            }
        }

        if (raised)
        {
            lift.overrideSorting = true;
            lift.sortingOrder = sortingOrder.Value;
        }
        else
        {
            lift.sortingOrder = 0;
            lift.overrideSorting = false;
        }
    }
}
