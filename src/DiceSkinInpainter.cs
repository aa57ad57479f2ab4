/*
 * Bakes a copy of a die skin with its numerals painted out, using six passes of one shader on
 * 512×512 half-float render textures. GetNumberless caches results by the instance IDs of the skin
 * and mask, while WarmUp runs the same bake and hands the result back to the cache to discard. The
 * mask becomes a coverage map that is widened and then softened. The fill passes read the widened
 * coverage, and the finalize pass reads the softened one.
 */
using UnityEngine;

/// <summary>
/// Inpaints away the die's numerals: expands the numeral mask, then fills the covered
/// pixels from the surrounding skin.
/// </summary>
public static class DiceSkinInpainter
{
    public const string ShaderName = "Syretec/DiceSkinInpaint";
    /// <summary>
    /// The output size is fixed and does not depend on the skin's own resolution.
    /// </summary>
    public const int Resolution = 512;
    private const float DilateRadius = 4f;
    private const float BlurRadius = 2f;
    private const int FillIterations = 20;

    /// <summary>
    /// Property IDs are looked up once here rather than by string on each set.
    /// </summary>
    private static readonly int CoverageTexId = Shader.PropertyToID("_CoverageTex");
    private static readonly int DirectionId = Shader.PropertyToID("_Direction");
    private static readonly int RadiusId = Shader.PropertyToID("_Radius");
    private static readonly Vector4 Horizontal = new Vector4(1f, 0f, 0f, 0f);
    private static readonly Vector4 Vertical = new Vector4(0f, 1f, 0f, 0f);

    /// <summary>
    /// The cache is keyed by instance IDs, so two different textures with the same name each get
    /// their own bake.
    /// </summary>
    private static readonly DiceBakeCache<(int skin, int mask)> NumberlessMaps =
        new DiceBakeCache<(int, int)>(ShaderName, "Dice Skin Inpaint",
            $"[DiceSkinInpainter] Shader '{ShaderName}' not found; dice numbers will not dissolve.");

    private enum Pass
    {
        MaskToCoverage = 0,
        DilateMax = 1,
        BlurBox = 2,
        Init = 3,
        Fill = 4,
        Finalize = 5,
    }

    /// <summary>Returns a cached no-number rendering of <paramref name="skin"/>.</summary>
    public static RenderTexture GetNumberless(Texture skin, Texture2D numbersMask)
    {
        if (skin == null || numbersMask == null) return null;

        var key = (skin.GetInstanceID(), numbersMask.GetInstanceID());
        if (NumberlessMaps.TryGet(key, out var cached)) return cached;

        Material inpaint = NumberlessMaps.Material;
        // Without the shader there is no map, and callers then bind null.
        if (inpaint == null) return null;

        var result = Bake(inpaint, skin, numbersMask);
        NumberlessMaps.Keep(key, result);
        return result;
    }

    public static void ClearCache()
    {
        NumberlessMaps.Clear();
    }

    /// <summary>
    /// Bakes and discards one numberless map so the inpaint shader is warm.
    /// </summary>
    public static void WarmUp(Texture skin, Texture2D numbersMask)
    {
        if (skin == null || numbersMask == null) return;
        Material inpaint = NumberlessMaps.Material;
        if (inpaint == null) return;

        NumberlessMaps.Discard(Bake(inpaint, skin, numbersMask));
    }

    /// <summary>
    /// Passes:
    ///   0) mask        --> coverage
    ///   1) coverage    --separable max--> dilated coverage
    ///   2) coverage    --separable box blur--> soft coverage
    ///   3) skin        --> seeded fill source
    ///   4) fill, repeated <see cref="FillIterations"/> times
    ///   5) finalize with the soft coverage into a new texture
    /// </summary>
    private static RenderTexture Bake(Material inpaint, Texture skin, Texture2D numbersMask)
    {
        // Every intermediate target uses this linear half-float format, with no mips and no MSAA.
        var descriptor = new RenderTextureDescriptor(Resolution, Resolution, RenderTextureFormat.ARGBHalf, 0)
        {
            sRGB = false,
            useMipMap = false,
            msaaSamples = 1,
        };

        // All five temporaries are released in the finally block, even if a blit throws.
        var coverage = RenderTexture.GetTemporary(descriptor);
        var scratch = RenderTexture.GetTemporary(descriptor);
        var soft = RenderTexture.GetTemporary(descriptor);
        var ping = RenderTexture.GetTemporary(descriptor);
        var pong = RenderTexture.GetTemporary(descriptor);
        try
        {
            Graphics.Blit(numbersMask, coverage, inpaint, (int)Pass.MaskToCoverage);

            // The max is separable: a horizontal pass writes scratch, and a vertical pass writes
            // back into coverage.
            inpaint.SetFloat(RadiusId, DilateRadius);
            inpaint.SetVector(DirectionId, Horizontal);
            Graphics.Blit(coverage, scratch, inpaint, (int)Pass.DilateMax);
            inpaint.SetVector(DirectionId, Vertical);
            Graphics.Blit(scratch, coverage, inpaint, (int)Pass.DilateMax);

            // The blur reads the dilated coverage and writes soft, leaving coverage dilated for
            // the fill passes.
            inpaint.SetFloat(RadiusId, BlurRadius);
            inpaint.SetVector(DirectionId, Horizontal);
            Graphics.Blit(coverage, scratch, inpaint, (int)Pass.BlurBox);
            inpaint.SetVector(DirectionId, Vertical);
            Graphics.Blit(scratch, soft, inpaint, (int)Pass.BlurBox);

            // The Init and Fill passes read the dilated coverage through _CoverageTex.
            inpaint.SetTexture(CoverageTexId, coverage);
            Graphics.Blit(skin, ping, inpaint, (int)Pass.Init);
            for (int i = 0; i < FillIterations; i++)
            {
                // After each swap ping holds the newest result, so after 20 iterations it holds
                // the final fill.
                Graphics.Blit(ping, pong, inpaint, (int)Pass.Fill);
                (ping, pong) = (pong, ping);
            }
            // The Finalize pass reads the softened coverage instead.
            inpaint.SetTexture(CoverageTexId, soft);
            // The return value is computed before the finally block releases ping.
            return NumberlessMaps.BlitToNew(ping, (int)Pass.Finalize, Resolution, Resolution, skin.name + " (numberless)");
        }
        finally
        {
            RenderTexture.ReleaseTemporary(coverage);
            RenderTexture.ReleaseTemporary(scratch);
            RenderTexture.ReleaseTemporary(soft);
            RenderTexture.ReleaseTemporary(ping);
            RenderTexture.ReleaseTemporary(pong);
        }
    }
}
