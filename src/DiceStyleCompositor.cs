using System;
using System.Linq;
using Syretec;
using UnityEngine;

/// <summary>
/// Composite a styled dice albedo on the GPU: the clean gem albedo in, the patterned texture out.
/// One blit per (die, style, numbers mask) combination instead of per-frame shader work on the
/// numbers, whose pattern would otherwise follow the animation.
/// </summary>
public static class DiceStyleCompositor
{
    // Matches the property names in the AddressableTextures/dice/Dice Style Composite material.
    public const string ShaderName = "Syretec/DiceStyleComposite";

    static readonly int NumbersMaskId = Shader.PropertyToID("_NumbersMask");
    static readonly int PatternTexId = Shader.PropertyToID("_PatternTex");
    static readonly int UvScaleId = Shader.PropertyToID("_UvScale");
    static readonly int TintId = Shader.PropertyToID("_Tint");
    static readonly int EdgePaintId = Shader.PropertyToID("_EdgePaint");
    static readonly int EdgeTapId = Shader.PropertyToID("_EdgeTap");

    /// <summary>
    /// One cache for the whole game, shared by every die; the shader name lookup and its warning
    /// live in the cache.
    /// </summary>
    static readonly DiceBakeCache<CacheKey> Composites = new(
        ShaderName,
        "Dice Style Composite",
        $"[DiceStyleCompositor] Shader '{ShaderName}' not found; dice styles will not show.");

    /// <summary>
    /// Keys by texture instance ids, not by texture contents, so a reloaded texture with the same
    /// pixels bakes again under a new key.
    /// </summary>
    public readonly struct CacheKey : IEquatable<CacheKey>
    {
        public CacheKey(int albedoId, int numbersMaskId, DiceType die, string style)
        {
            AlbedoId = albedoId;
            NumbersMaskId = numbersMaskId;
            Die = die;
            Style = style;
        }

        public int AlbedoId { get; }
        public int NumbersMaskId { get; }
        public DiceType Die { get; }
        public string Style { get; }

        /// <summary>
        /// Style compares ordinally, matching the ordinal dictionary the recipe table uses.
        /// </summary>
        public bool Equals(CacheKey other) =>
            AlbedoId == other.AlbedoId &&
            NumbersMaskId == other.NumbersMaskId &&
            Die == other.Die &&
            string.Equals(Style, other.Style, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is CacheKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(AlbedoId, NumbersMaskId, (int)Die, Style);
    }

    /// <returns>The key to bake under, or null when the visual is not affected by the option.</returns>
    public static CacheKey? KeyFor(DiceType die, Texture albedo, Texture numbersMask, string style, SkillGameSpecialEffect effect)
    {
        // A style the table does not know yields no key, so an unknown id shows the plain albedo
        // rather than failing.
        if (albedo == null || numbersMask == null || !DiceStyleRecipe.AppliesTo(effect) || DiceStyleRecipe.For(style) == null)
            return null;
        return new CacheKey(albedo.GetInstanceID(), numbersMask.GetInstanceID(), die, style);
    }

    /// <summary>
    /// The styled albedo for a die, or null when styling does not apply or the pattern (or the
    /// shader) is unavailable — callers then keep showing the unstyled albedo. Cached per
    /// die + style + numbers mask; <see cref="ClearCache"/> drops the bakes.
    /// </summary>
    public static Texture Styled(DiceType die, Texture2D albedo, Texture2D numbersMask, string style, SkillGameSpecialEffect effect)
    {
        var key = KeyFor(die, albedo, numbersMask, style, effect);
        if (key == null)
            return null;

        // The recipe is looked up again below only after a cache miss, so a hit costs one
        // dictionary probe.
        if (Composites.TryGet(key.Value, out var cached))
            return cached;

        var pattern = DiceTextureAddressableService.Instance.GetStylePattern(style);
        if (pattern == null)
            return null;

        // A null composite is not cached, so a missing shader or input is retried on the next
        // call.
        var composite = Composite(albedo, numbersMask, pattern, die, DiceStyleRecipe.For(style));
        if (composite != null)
            Composites.Keep(key.Value, composite);
        return composite;
    }

    /// <returns>
    /// A fresh render texture the caller owns (release it once the dice is cleared), or null when
    /// the shader or any input is missing.
    /// </returns>
    public static RenderTexture Composite(
        Texture albedo,
        Texture numbersMask,
        Texture pattern,
        DiceType die,
        DiceStyleRecipe recipe
    )
    {
        if (albedo == null || numbersMask == null || pattern == null || recipe == null)
            return null;

        // One shared material: SetTexture is per-call state on it, and the three blits below run
        // back to back on the main thread with nothing else drawing in between.
        var material = Composites.Material;
        if (material == null)
            return null;
        material.SetTexture(NumbersMaskId, numbersMask);
        material.SetTexture(PatternTexId, pattern);
        // The pattern tiles a whole number of times per die, from the table's dieUvScale; a die
        // missing from a loaded table tiles once.
        material.SetFloat(UvScaleId, DiceStyleRecipe.UvScale(die));
        material.SetFloat(TintId, recipe.Tint);
        material.SetVector(EdgePaintId, recipe.EdgePaint);
        // Tap width scales with the full albedo width, not the baked size: a 1080 px albedo taps 2
        // texels, a 540 px one taps 1.
        material.SetFloat(EdgeTapId, DiceStyleRecipe.EdgeTapTexels(albedo.width));

        // Bake at the size the gem would sample anyway: skipping the chain's top levels removes
        // nothing the dice ever shows (a resident albedo renders no larger than that), and the
        // rim-tap band needs only 1-2 texels of bleeding rim for a band 2-3 pixels wide.
        var size = ResidentSize(albedo);
        return Composites.BlitToNew(albedo, 0, size.x, size.y, $"{albedo.name} ({recipe.Style})");
    }

    /// <summary>Dimensions of the mip the engine keeps resident for a texture; textures other than a Texture2D count as having no mipmap limit.</summary>
    public static Vector2Int ResidentSize(Texture albedo)
    {
        // Only a Texture2D exposes a mipmap limit, so other textures bake at mip 0.
        var limit = albedo is Texture2D t2d ? t2d.activeMipmapLimit : 0;
        return ResidentSize(albedo.width, albedo.height, albedo.mipmapCount, limit);
    }

    public static Vector2Int ResidentSize(int width, int height, int mipmapCount, int mipmapLimit)
    {
        // The limit is clamped to the last existing mip, so a limit past the chain cannot shift
        // the size below that mip.
        var level = Mathf.Clamp(mipmapLimit, 0, Mathf.Max(0, mipmapCount - 1));
        // Each level halves the size, floored at 1: 1024x512 at level 2 gives 256x128.
        return new Vector2Int(Mathf.Max(1, width >> level), Mathf.Max(1, height >> level));
    }

    /// <summary>Drops cached composites. Call when the authored dice textures are released, mirroring the addressable cache clear.</summary>
    public static void ClearCache() => Composites.Clear();

    /// <summary>
    /// Runs one composite blit ahead of time for a die and discards it, so the first real blit
    /// of that die does not stall on a synchronous shader compile.
    /// </summary>
    public static void WarmUp(Texture albedo, Texture numbersMask, DiceType die)
    {
        // Any style serves, since only the shader compile matters; with an empty table there is
        // nothing to warm.
        var style = DiceStyleRecipe.Styles.FirstOrDefault();
        if (style == null)
            return;
        // The numbers mask stands in as the pattern only because the blit needs some pattern
        // texture.
        var warmup = Composite(albedo, numbersMask, numbersMask, die, DiceStyleRecipe.For(style));
        Composites.Discard(warmup);
    }
}
