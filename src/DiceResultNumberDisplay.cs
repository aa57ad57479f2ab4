/*
 * Pure helpers that turn a die's result and an animation progress into shader values. They map the
 * landed face to the shown value, check that the value fits the 20-cell glyph atlas, and compute
 * the fade, blend and pop scale for each progress. DiceResultNumberState tracks the value,
 * progress and requested visibility that DicePresentation passes to ComputeParams.
 */
using Syretec;
using UnityEngine;

/// <summary>Pure NORMAL/LUCKY/TERRIBLE die values and skin-to-number presentation timing.</summary>
public static class DiceResultNumberDisplay
{
    public const string ResultParamsProperty = "_ResultParams";
    public const string GlyphAtlasProperty = "_GlyphAtlas";
    public const string NumbersFadeProperty = "_NumbersFade";
    public const string GlyphAtlasResourcePath = "DiceResultGlyphs";
    /// <summary>
    /// Five columns by four rows give the 20 cells for values 1 to MaxValue.
    /// </summary>
    public const int AtlasColumns = 5;
    public const int AtlasRows = 4;
    public const int MaxValue = 20;
    public const float DefaultScale = 0.75f;
    public const float RevealDuration = 0.45f;
    public const float HideDuration = 0.15f;
    private const float NumbersFadeEnd = 0.55f;
    private const float NumberBlendStart = 0.3f;
    private const float PopScale = 1.35f;

    public static int DisplayValue(int landedFace, DiceType diceType, SkillGameSpecialEffect specialEffect)
    {
        return DiceLauncher.GetReportedValueForSpecialEffect(landedFace, diceType, specialEffect);
    }

    public static bool IsDisplayable(int value)
    {
        return value >= 1 && value <= MaxValue;
    }

    public static Vector4 Hidden(float scale = DefaultScale)
    {
        return new Vector4(0f, 0f, 0f, scale);
    }

    public static Vector4 ComputeParams(int value, float progress, float scale = DefaultScale)
    {
        if (!IsDisplayable(value)) return Hidden(scale);
        float clamped = Mathf.Clamp01(progress);
        // Example for progress 0.44: fade is SmoothStep of 0.8, about 0.896, and blend is 0.2.
        // That gives a fadeIn of about 0.104 and an EaseOutBack result of about 0.706, so the
        // scale is about 0.75 × 1.103, roughly 0.83.
        float fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, NumbersFadeEnd, clamped));
        float blend = Mathf.InverseLerp(NumberBlendStart, 1f, clamped);
        float fadeIn = Mathf.SmoothStep(0f, 1f, blend);
        // Mathf.Lerp clamps its t, so an ease result above 1 still yields the plain scale.
        float shownScale = scale * Mathf.Lerp(PopScale, 1f, EaseOutBack(blend));
        return new Vector4(value, fadeIn, fade, shownScale);
    }

    public static (int column, int row) AtlasCell(int value)
    {
        // Cells are laid out row by row: value 7 gives index 6, column 1, row 1, and value 20
        // gives column 4, row 3. Out-of-range values clamp to 1 or 20.
        int idx = Mathf.Clamp(value, 1, MaxValue) - 1;
        return (idx % AtlasColumns, idx / AtlasColumns);
    }

    private static float EaseOutBack(float t)
    {
        float z = Mathf.Clamp01(t) - 1f;
        return 1f + z * z * ((2.70158f * z) + 1.70158f);
    }
}

/// <summary>Show/hide animation state of the rolled result number.</summary>
public sealed class DiceResultNumberState
{
    public int Value { get; private set; }
    public float Progress { get; private set; }
    public bool WantsVisible { get; private set; }

    public bool Show(int value)
    {
        if (!DiceResultNumberDisplay.IsDisplayable(value)) return false;
        // A repeat of the wanted value returns false, so callers skip restarting the reveal.
        if (WantsVisible && Value == value) return false;
        Value = value;
        Progress = 0f;
        WantsVisible = true;
        return true;
    }

    public void Hide(bool instant)
    {
        WantsVisible = false;
        // Otherwise Value stays set until a tween drives progress to 0.
        if (instant || Progress <= 0f) SetProgress(0f);
    }

    public void SetProgress(float progress)
    {
        Progress = Mathf.Clamp01(progress);
        // Value resets to 0 only once the number is both unwanted and fully faded.
        if (!WantsVisible && Progress <= 0f) Value = 0;
    }
}
