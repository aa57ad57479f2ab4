using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Torch light handoff for the paper shader. Every fire torch is a plain scene
/// <see cref="Light"/>; this class ranks the pool by <c>intensity * range</c>, keeps at most
/// <see cref="Max"/>, and uploads world position plus linear color/intensity as shader globals.
/// Uploads exactly <see cref="Max"/> fixed slots every time (leftovers zeroed). With the
/// <see cref="Enabled"/> switch off the count goes to zero.
/// </summary>
public static class PaperFireLights
{
    public const int Max = 16;

    static readonly int PositionsId = Shader.PropertyToID("_PaperFirePositions");
    static readonly int ColorsId = Shader.PropertyToID("_PaperFireColors");
    static readonly int CountId = Shader.PropertyToID("_PaperFireCount");

    /// <summary>
    /// The arrays always have exactly Max entries. The global array size is fixed at its first
    /// upload, so uploads must keep this length.
    /// </summary>
    static readonly Vector4[] positions = new Vector4[Max];
    static readonly Vector4[] colors = new Vector4[Max];
    public static int Count { get; private set; }

    static readonly List<Light> lastApplied = new List<Light>();
    static bool enabled = true;

    /// <summary>When off, the last pool is re-uploaded with a zero light count.</summary>
    public static bool Enabled
    {
        get => enabled;
        set
        {
            // A repeated assignment does not re-upload anything.
            if (enabled == value) return;
            enabled = value;
            Apply(lastApplied);
        }
    }

    public static void Apply(IReadOnlyList<Light> lights)
    {
        // Passing lastApplied itself would make it clear its own contents, so a re-upload of the
        // same list skips the copy. Other lists are copied, so callers may reuse theirs.
        if (!ReferenceEquals(lights, lastApplied))
        {
            lastApplied.Clear();
            if (lights != null) lastApplied.AddRange(lights);
        }
        // When disabled, the arrays keep their previous contents and only the count drops to zero.
        Count = enabled ? Pack(lastApplied, positions, colors) : 0;
        Shader.SetGlobalVectorArray(PositionsId, positions);
        Shader.SetGlobalVectorArray(ColorsId, colors);
        Shader.SetGlobalInteger(CountId, Count);
    }

    public static void Clear() => Apply(null);

    /// <summary>
    /// Re-upload the last pool. Colors are (re)computed at upload time, so this must run after
    /// anything that may have changed the color settings.
    /// </summary>
    public static void Refresh() => Apply(lastApplied);

    /// <summary>
    /// Rank non-directional lights on active objects by <c>intensity * range</c> DESC, keep the
    /// top <see cref="Max"/>, write one packed (position + 1/range², linear color) pair per kept
    /// light, zero the rest. Returns the kept count.
    /// </summary>
    public static int Pack(IReadOnlyList<Light> lights, Vector4[] packedPositions, Vector4[] packedColors)
    {
        // Null, directional and inactive lights are dropped before ranking, so they never take a
        // slot.
        var pool = new List<Light>();
        if (lights != null)
            foreach (var light in lights)
                if (light != null && light.type != LightType.Directional && light.gameObject.activeInHierarchy)
                    pool.Add(light);
        // Ranking is by intensity times range. A light of intensity 2 and range 5 scores 10 and
        // beats intensity 3 and range 3, which scores 9.
        pool = pool.OrderByDescending(Brightness).ToList();

        int result = Mathf.Min(pool.Count, Max);
        for (int i = 0; i < result; i++)
        {
            var light = pool[i];
            var position = light.transform.position;
            // The range is clamped so the inverse square stays finite. A zero range gives 1e8
            // instead of infinity.
            float range = Mathf.Max(light.range, 1e-4f);
            packedPositions[i] = new Vector4(position.x, position.y, position.z, 1f / (range * range));
            Color finalColor = FinalColor(light);
            packedColors[i] = new Vector4(finalColor.r, finalColor.g, finalColor.b, 0f);
        }
        // Zeroing the rest keeps stale lights from an earlier larger pool out of the arrays.
        for (int i = result; i < Max; i++)
        {
            packedPositions[i] = Vector4.zero;
            packedColors[i] = Vector4.zero;
        }
        return result;
    }

    /// <summary>
    /// The light's color (tinted by its color temperature when used) times its intensity, in
    /// linear space: with linear light intensity the scalar is applied after the conversion,
    /// otherwise before it.
    /// </summary>
    public static Color FinalColor(Light light)
    {
        var color = light.color;
        if (light.useColorTemperature)
            color *= Mathf.CorrelatedColorTemperatureToRGB(light.colorTemperature);
        return GraphicsSettings.lightsUseLinearIntensity
            ? color.linear * light.intensity                 // scalar on linear color
            : (color * light.intensity).linear;              // premultiply in sRGB, then linear
    }

    static float Brightness(Light light) => light.intensity * light.range;
}
