using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Floor-flash FX layer: a one-shot colour flash over the floor tiles of the given cells.
///
/// <para>The flash blends each tile slot's floor colour from its captured baseline to the
/// effect colour along a rise -> hold -> fade envelope, by instance <see cref="MaterialPropertyBlock"/>
/// writes. Baselines are captured per tile slot when a flash starts on it, and each slot's original
/// block is restored when the flash ends.
/// </para>
/// </summary>
public class GridFloorFlashRenderer : MonoBehaviour
{
    private const float RiseSeconds = 0.06f;
    private const float HoldSeconds = 0.1f;
    private const float FadeSeconds = 0.45f;
    /// <summary>
    /// Total envelope is 0.06 + 0.1 + 0.45 = 0.61 seconds; Advance restores the baseline once
    /// Elapsed reaches it.
    /// </summary>
    public const float FlashSeconds = RiseSeconds + HoldSeconds + FadeSeconds;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int FloorDashesId = Shader.PropertyToID("_FloorDashes");
    private static readonly int FloorInkColorId = Shader.PropertyToID("_FloorInkColor");
    private static readonly int FloorTrimId = Shader.PropertyToID("_FloorTrim");
    private static readonly int FloorPaperColorId = Shader.PropertyToID("_FloorPaperColor");
    private static readonly int FloorEdgeColorId = Shader.PropertyToID("_FloorEdgeColor");

    /// <summary>
    /// Keyed by renderer so a second flash on a tile restarts the running one instead of capturing
    /// the already-tinted colours as a new baseline.
    /// </summary>
    private readonly Dictionary<Renderer, TileFlash> flashing = new Dictionary<Renderer, TileFlash>();
    /// <summary>
    /// Finished renderers are collected here and removed after the loop, because removing from the
    /// dictionary while enumerating it throws.
    /// </summary>
    private readonly List<Renderer> finished = new List<Renderer>();
    private MaterialPropertyBlock block;

    /// <summary>Creates the effect layer beneath <paramref name="parent"/>.</summary>
    public static GridFloorFlashRenderer Create(Transform parent)
    {
        var effectLayer = new GameObject("FloorFlash");
        if (parent != null)
        {
            // worldPositionStays keeps the new object's world placement when it is parented.
            effectLayer.transform.SetParent(parent, true);
        }
        return effectLayer.AddComponent<GridFloorFlashRenderer>();
    }

    /// <summary>
    /// Flashes <paramref name="color"/> over each cell of <paramref name="cells"/>. Cells that hold no
    /// tile are skipped silently.
    /// </summary>
    public void Flash(IEnumerable<(int, int)> cells, GridFloorTileBuilder tiles, Color color)
    {
        if (cells == null || tiles == null)
        {
            return;
        }
        foreach (var (cellX, cellY) in cells)
        {
            var tileRenderers = tiles.GetTileRenderers(cellX, cellY);
            if (tileRenderers == null)
            {
                continue;
            }
            foreach (var tileRenderer in tileRenderers)
            {
                if (tileRenderer == null)
                {
                    continue;
                }
                if (flashing.TryGetValue(tileRenderer, out var running))
                {
                    // Already flashing: restart the envelope toward the latest colour.
                    running.FlashColor = color;
                    // The captured baselines are kept, so the tile still fades back to its true
                    // colours rather than to the mid-flash ones.
                    running.Elapsed = 0f;
                    continue;
                }
                var materials = tileRenderer.sharedMaterials;
                var slots = new List<SlotBaseline>();
                for (var slot = 0; slot < materials.Length; slot++)
                {
                    // Only slots whose material has _BaseColor are tinted; a renderer with no such
                    // slot is never tracked.
                    if (materials[slot] != null && materials[slot].HasProperty(BaseColorId))
                    {
                        slots.Add(SlotBaseline.Capture(tileRenderer, slot, materials[slot]));
                    }
                }
                if (slots.Count == 0)
                {
                    continue;
                }
                flashing[tileRenderer] = new TileFlash { Slots = slots, FlashColor = color, Elapsed = 0f };
            }
        }
    }

    /// <summary>The fraction of the flash (0..1) towards its effect colour at an elapsed time.</summary>
    public static float BlendAt(float elapsed)
    {
        if (elapsed <= 0f)
        {
            return 0f;
        }
        if (elapsed < RiseSeconds)
        {
            return elapsed / RiseSeconds;
        }
        var held = elapsed - RiseSeconds;
        if (held < HoldSeconds)
        {
            return 1f;
        }
        var faded = (held - HoldSeconds) / FadeSeconds;
        return faded >= 1f ? 0f : 1f - faded;
    }

    private void Update()
    {
        // Scaled delta time, so a flash pauses with Time.timeScale at zero.
        Advance(Time.deltaTime);
    }

    /// <summary>Advances the running flashes, restoring each finished tile to its captured baseline.</summary>
    private void Advance(float deltaTime)
    {
        if (flashing.Count == 0)
        {
            return;
        }
        // Created lazily and reused for every slot, since GetPropertyBlock overwrites its contents
        // on each read.
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }
        foreach (var entry in flashing)
        {
            var renderer = entry.Key;
            if (renderer == null)
            {
                // A destroyed renderer compares equal to null in Unity; it is dropped without a
                // restore since there is nothing left to write to.
                finished.Add(entry.Key);
                continue;
            }
            var flash = entry.Value;
            flash.Elapsed += deltaTime;
            // Restoring on the finishing frame, rather than writing a blend of zero, puts back the
            // original block exactly, overrides included.
            if (flash.Elapsed >= FlashSeconds)
            {
                foreach (var slot in flash.Slots)
                {
                    slot.Restore(renderer);
                }
                finished.Add(renderer);
                continue;
            }

            // Example: at 0.03 s blend is 0.5; from 0.06 to 0.16 s it is 1; at 0.385 s it is 0.5.
            var blend = BlendAt(flash.Elapsed);
            foreach (var slot in flash.Slots)
            {
                // Reading the slot's current block first keeps any other per-instance properties
                // it carries.
                renderer.GetPropertyBlock(block, slot.MaterialIndex);
                block.SetColor(BaseColorId, Color.Lerp(slot.Base, flash.FlashColor, blend));
                // Blend each extra floor colour the slot captured.
                if (slot.Ink.HasValue)
                {
                    block.SetColor(FloorInkColorId, Color.Lerp(slot.Ink.Value, flash.FlashColor, blend));
                }
                if (slot.Paper.HasValue)
                {
                    block.SetColor(FloorPaperColorId, Color.Lerp(slot.Paper.Value, flash.FlashColor, blend));
                }
                if (slot.Edge.HasValue)
                {
                    block.SetColor(FloorEdgeColorId, Color.Lerp(slot.Edge.Value, flash.FlashColor, blend));
                }
                renderer.SetPropertyBlock(block, slot.MaterialIndex);
            }
        }
        foreach (var renderer in finished)
        {
            flashing.Remove(renderer);
        }
        finished.Clear();
    }

    private void OnDestroy()
    {
        // Tiles still flashing when this layer goes away would otherwise keep their tinted
        // colours.
        foreach (var entry in flashing)
        {
            if (entry.Key == null)
            {
                continue;
            }
            foreach (var slot in entry.Value.Slots)
            {
                slot.Restore(entry.Key);
            }
        }
        flashing.Clear();
    }

    private class TileFlash
    {
        public List<SlotBaseline> Slots;
        public Color FlashColor;
        public float Elapsed;
    }

    /// <summary>
    /// One slot's colours at capture: the floor base colour and, when the material is a trimmed or
    /// dashed floor, its ink colour; a trimmed floor also its paper and edge colours.
    /// <para>
    /// Capture reads the slot's existing colours: a per-instance override wins, else the material
    /// default. Each baseline keeps the slot's original block, so a restore round-trips it.
    /// </para>
    /// </summary>
    private readonly struct SlotBaseline
    {
        public readonly int MaterialIndex;
        public readonly Color Base;
        public readonly Color? Ink;
        public readonly Color? Paper;
        public readonly Color? Edge;
        private readonly MaterialPropertyBlock original;

        private SlotBaseline(int materialIndex, Color baseColor, Color? ink, Color? paper, Color? edge, MaterialPropertyBlock original)
        {
            MaterialIndex = materialIndex;
            Base = baseColor;
            Ink = ink;
            Paper = paper;
            Edge = edge;
            this.original = original;
        }

        public static SlotBaseline Capture(Renderer renderer, int materialIndex, Material material)
        {
            var original = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original, materialIndex);

            // An override colour first, else the material default.
            Color Existing(int id)
            {
                // Reading the existing override first means a tile already tinted per instance
                // flashes from, and returns to, its own colour rather than the material's.
                return original.HasColor(id) ? original.GetColor(id) : material.GetColor(id);
            }

            // The floats act as toggles: above 0.5 counts as on.
            var trimmed = material.HasProperty(FloorTrimId) && material.GetFloat(FloorTrimId) > 0.5f;
            var dashed = material.HasProperty(FloorDashesId) && material.GetFloat(FloorDashesId) > 0.5f;
            // A dashed floor carries only the ink colour; a trimmed one also its paper and edge.
            return new SlotBaseline(
                materialIndex,
                Existing(BaseColorId),
                (trimmed || dashed) ? Existing(FloorInkColorId) : (Color?)null,
                trimmed ? Existing(FloorPaperColorId) : (Color?)null,
                trimmed ? Existing(FloorEdgeColorId) : (Color?)null,
                original);
        }

        public void Restore(Renderer renderer)
        {
            // A slot that never held a block restores to null, not to the block the baselines were read from.
            renderer.SetPropertyBlock(original.isEmpty ? null : original, MaterialIndex);
        }
    }
}
