using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The main scene's phase clock: an hourglass around the timer numeral. Its sand uses the
/// AnimatedHourglass material and drains with the seconds the game writes to the timer text
/// (the first count of a countdown is the full glass). <see cref="Place"/> moves the clock into a
/// share of its canvas, or back to where it was authored.
/// </summary>
public class AnimatedHourglassTimer : MonoBehaviour
{
    [SerializeField] private Image hourglass;
    [Tooltip("The AnimatedHourglass material: this clock draws its own instance.")]
    [SerializeField] private Material sandMaterial;
    [Tooltip("The seconds numeral; found among the children when unset.")]
    [SerializeField] private TMP_Text numeral;

    private static readonly int RemainingId = Shader.PropertyToID("_Remaining");
    private static readonly int ClockId = Shader.PropertyToID("_AnimationTime");
    private static readonly int FlowId = Shader.PropertyToID("_Flow");

    private Material material;
    private int countdownSeconds;
    private int shownSeconds;
    private float clock;

    // The authored placement, saved before the first Place moves the clock.
    private bool authoredCaptured;
    private Vector2 authoredAnchorMin;
    private Vector2 authoredAnchorMax;
    private Vector2 authoredOffsetMin;
    private Vector2 authoredOffsetMax;

    /// <summary>The share of the glass's sand still to fall (1 full, 0 empty).</summary>
    public float Remaining => countdownSeconds > 0 ? Mathf.Clamp01((float)shownSeconds / countdownSeconds) : 0f;

    /// <summary>The numeral's uniform scale.</summary>
    public float NumeralScale
    {
        get
        {
            TMP_Text text = Numeral;
            return text != null ? text.transform.localScale.x : 1f;
        }
        set
        {
            TMP_Text text = Numeral;
            if (text != null) text.transform.localScale = Vector3.one * value;
        }
    }

    private TMP_Text Numeral
    {
        get
        {
            if (numeral == null) numeral = GetComponentInChildren<TMP_Text>(true);
            return numeral;
        }
    }

    /// <summary>
    /// Shows <paramref name="seconds"/> left. A count higher than the one shown (or the first
    /// count) starts a new countdown with a full glass.
    /// </summary>
    public void SetSeconds(int seconds)
    {
        seconds = Mathf.Max(0, seconds);
        if (countdownSeconds <= 0 || seconds > shownSeconds)
        {
            countdownSeconds = seconds;
        }
        shownSeconds = seconds;
        Draw();
    }

    /// <summary>
    /// Fills the given share of the parent canvas (x, y, width, height from the bottom-left, each
    /// 0..1); null puts the clock back where it was authored.
    /// </summary>
    public void Place(Rect? viewport)
    {
        if (!(transform is RectTransform rect)) return;
        if (!authoredCaptured)
        {
            authoredAnchorMin = rect.anchorMin;
            authoredAnchorMax = rect.anchorMax;
            authoredOffsetMin = rect.offsetMin;
            authoredOffsetMax = rect.offsetMax;
            authoredCaptured = true;
        }

        if (viewport.HasValue)
        {
            Rect share = viewport.Value;
            rect.anchorMin = share.min;
            rect.anchorMax = share.max;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
        else
        {
            rect.anchorMin = authoredAnchorMin;
            rect.anchorMax = authoredAnchorMax;
            rect.offsetMin = authoredOffsetMin;
            rect.offsetMax = authoredOffsetMax;
        }
    }

    private void Update()
    {
        // With motion off the sand still tracks the seconds, but the flow clock stands still.
        if (HostUiMotion.Enabled) clock += Time.unscaledDeltaTime;
        Draw();
    }

    private void Draw()
    {
        if (hourglass == null) return;
        // Per-instance, so edits never reach the shared material asset.
        if (material == null && sandMaterial != null)
        {
            material = new Material(sandMaterial) { name = sandMaterial.name + " (timer)" };
            hourglass.material = material;
        }
        if (material == null) return;
        bool flowing = HostUiMotion.Enabled && shownSeconds > 0;
        material.SetFloat(RemainingId, Remaining);
        material.SetFloat(ClockId, clock);
        material.SetFloat(FlowId, flowing ? 1f : 0f);
    }

    private void OnDestroy()
    {
        if (material != null) Object.Destroy(material);
    }
}
