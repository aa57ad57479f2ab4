/*
 * Loads a sprite animation in two steps. First it fetches the sequence's JSON manifest through a
 * separate TextAsset service, then it loads each distinct frame PNG once through the inherited
 * Addressable cache. Each parsed result is cached by sequence path, along with the frame addresses
 * it loaded, so ReleaseSequence can release the frames, the manifest and the cached entry
 * together. A missing, empty or unreadable manifest produces SpriteSequence.Empty, which is cached
 * like any other result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

/// Loads and caches scene-specific sprite sequences for the Two Guards screen.
///
///   TwoGuards/<sequencePath>/sequence.json   frame list, fps and per-frame holds
///   TwoGuards/<sequencePath>/<frame>.png     one PNG per frame
///
/// Frames are plain PNGs loaded from Addressables.
public class TwoGuardsSpriteSequenceService : SyretecAddressableService<Sprite>
{
    private class SequenceManifest
    {
        public float fps = 24f;
        public FrameEntry[] frames;
    }

    private class FrameEntry
    {
        public string name;
        /// <summary>
        /// Read by ToRect as xMin, yMin, xMax, yMax. A null array or any length other than four
        /// falls back to FullRect.
        /// </summary>
        public float[] rect;
        /// <summary>
        /// Defaults to 1 when the JSON omits it. If this frame's PNG is missing, the hold is added
        /// to the previous surviving frame.
        /// </summary>
        public int hold = 1;
    }

    private readonly TwoGuardsManifestService manifests;

    static TwoGuardsSpriteSequenceService _instance;
    /// <summary>
    /// Created lazily with the default loaders on first access.
    /// </summary>
    public static TwoGuardsSpriteSequenceService Instance => _instance ?? (_instance = new TwoGuardsSpriteSequenceService());

    // Parsed timing per sequence asset, keyed by path.
    private readonly Dictionary<string, SpriteSequence> sequencesByPath =
        new Dictionary<string, SpriteSequence>();

    // Every frame address a loaded sequence pinned, so ReleaseSequence can drop them.
    private readonly Dictionary<string, List<string>> frameAddressesByPath =
        new Dictionary<string, List<string>>();

    public TwoGuardsSpriteSequenceService()
    {
        manifests = new TwoGuardsManifestService();
    }

    /// <summary>
    /// Takes both loaders, so frame sprites and manifests can each come from a supplied loader.
    /// </summary>
    internal TwoGuardsSpriteSequenceService(IAddressableLoader<Sprite> spriteLoader,
                                            IAddressableLoader<TextAsset> manifestLoader)
        : base(spriteLoader)
    {
        manifests = new TwoGuardsManifestService(manifestLoader);
    }

    public static string BuildManifestAddress(string sequencePath)
    {
        return TwoGuardsStageAddress.For(sequencePath + "/sequence.json");
    }

    public static string BuildFrameAddress(string sequencePath, string frameName)
    {
        return TwoGuardsStageAddress.For(sequencePath + "/" + frameName + ".png");
    }

    public Task<Sprite> LoadSpriteAsync(string relativePath)
    {
        return LoadAndCacheAsync(TwoGuardsStageAddress.For(relativePath));
    }

    public async Task<SpriteSequence> LoadSequenceAsync(string sequencePath)
    {
        // A cached result, including Empty, returns without any loading.
        if (sequencesByPath.TryGetValue(sequencePath, out var existing))
            return existing;

        var manifest = await manifests.LoadAsync(BuildManifestAddress(sequencePath));
        var parsed = Parse(manifest, sequencePath);
        if (parsed?.frames == null || parsed.frames.Length == 0)
            return sequencesByPath[sequencePath] = SpriteSequence.Empty;

        // Load each unique PNG once; repeated frames (holds) reuse the sprite.
        var spritesByName = new Dictionary<string, Sprite>();
        var addresses = new List<string>();
        foreach (var frame in parsed.frames)
        {
            // Example: frames a, b, a load a.png and b.png once each, recording addresses [a, b].
            if (frame == null || frame.name == null || spritesByName.ContainsKey(frame.name)) continue;
            var address = BuildFrameAddress(sequencePath, frame.name);
            // Frames are awaited one at a time, in manifest order.
            spritesByName[frame.name] = await LoadAndCacheAsync(address);
            addresses.Add(address);
        }
        // Addresses are recorded even when their load returned null, so ReleaseSequence also
        // releases those.
        frameAddressesByPath[sequencePath] = addresses;

        // A missing PNG is skipped rather than emitted as a null frame. Its hold folds into
        // the previous surviving frame so the animation's timing survives the skip.
        var frames = new List<SpriteSequenceFrame>(parsed.frames.Length);
        foreach (var frame in parsed.frames)
        {
            if (frame == null || frame.name == null) continue;
            if (!spritesByName.TryGetValue(frame.name, out var sprite) || sprite == null)
            {
                // Example: a (hold 2), missing m (hold 3), b (hold 1) gives a with hold 5, then b.
                // A missing frame at the start has no predecessor, so its hold is dropped.
                if (frames.Count > 0)
                {
                    var last = frames[frames.Count - 1];
                    frames[frames.Count - 1] = new SpriteSequenceFrame(last.Sprite, last.Rect, last.Hold + frame.hold);
                }
                continue;
            }
            frames.Add(new SpriteSequenceFrame(sprite, ToRect(frame.rect), frame.hold));
        }

        // When every frame was missing, the result is cached as Empty, but its addresses stay
        // recorded for release.
        return sequencesByPath[sequencePath] = frames.Count > 0
            ? new SpriteSequence(parsed.fps, frames.ToArray())
            : SpriteSequence.Empty;
    }

    /// Parsed sequence if `LoadSequenceAsync` has already completed for `sequencePath`.
    public bool TryGetSequence(string sequencePath, out SpriteSequence sequence)
    {
        return sequencesByPath.TryGetValue(sequencePath, out sequence);
    }

    public void ReleaseSequence(string sequencePath)
    {
        if (frameAddressesByPath.TryGetValue(sequencePath, out var addresses))
        {
            foreach (var address in addresses) ReleaseOne(address);
            frameAddressesByPath.Remove(sequencePath);
        }
        // The manifest is released even when no frame addresses were recorded, for example after
        // an Empty result.
        manifests.Release(BuildManifestAddress(sequencePath));
        sequencesByPath.Remove(sequencePath);
    }

    private static SequenceManifest Parse(TextAsset asset, string sequencePath)
    {
        // LoadSequenceAsync treats this null as an empty sequence.
        if (asset == null || string.IsNullOrEmpty(asset.text)) return null;

        try
        {
            return JsonConvert.DeserializeObject<SequenceManifest>(asset.text);
        }
        catch (JsonException e)
        {
            // Malformed JSON is logged and treated like a missing manifest. Exceptions outside
            // JsonException still propagate.
            Debug.LogError($"[TwoGuardsSpriteSequenceService] '{sequencePath}' has an unreadable sequence.json: {e.Message}");
            return null;
        }
    }

    private static Rect ToRect(float[] values)
    {
        if (values == null || values.Length != 4) return SpriteSequenceFrame.FullRect;
        // Example: [10, 20, 74, 84] becomes a 64 by 64 rect whose minimum corner is at (10, 20).
        return Rect.MinMaxRect(values[0], values[1], values[2], values[3]);
    }
}
