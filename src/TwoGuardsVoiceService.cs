using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

/// Loads the Two Guards voice clips — one per TwoGuardsLine::VoiceClip. `PreloadAsync`
/// stages every named clip up front.
///
/// Each clip is looked up as `<clipName>.ogg` then `<clipName>.wav` — whichever was
/// authored.
public class TwoGuardsVoiceService : SyretecAddressableService<AudioClip>
{
    /// <summary>
    /// Order sets priority: a clip authored in both formats resolves to the .ogg.
    /// </summary>
    static readonly string[] Extensions = { ".ogg", ".wav" };

    static TwoGuardsVoiceService _instance;
    /// <summary>
    /// Lazily created on first access and never reset, so its cache lasts for the process.
    /// </summary>
    public static TwoGuardsVoiceService Instance => _instance ?? (_instance = new TwoGuardsVoiceService());

    public TwoGuardsVoiceService() { }
    internal TwoGuardsVoiceService(IAddressableLoader<AudioClip> loader) : base(loader) { }

    public static string BuildAddress(string clipName, string extension)
    {
        // For example, clip "hello" with ".ogg" maps to "<Root>/vo/hello.ogg".
        return TwoGuardsStageAddress.For("vo/" + clipName + extension);
    }

    /// Caches every named clip. Clips that fail to load are simply absent from the cache.
    public async Task PreloadAsync(IEnumerable<string> clipNames)
    {
        // Null and empty names are ignored rather than failing the whole preload.
        if (clipNames == null) return;

        var tasks = new List<Task>();
        foreach (var clipName in clipNames)
        {
            if (string.IsNullOrEmpty(clipName)) continue;
            tasks.Add(PreloadOneAsync(clipName));
        }
        // Clips load concurrently; one failure leaves only that clip uncached.
        await Task.WhenAll(tasks);
    }

    private async Task PreloadOneAsync(string clipName)
    {
        // Stops at the first extension that loads, so .wav is only requested when .ogg is absent.
        foreach (var ext in Extensions)
        {
            var clip = await LoadAndCacheAsync(BuildAddress(clipName, ext));
            if (clip != null) return;
        }
    }

    public bool TryGetClip(string clipName, out AudioClip clip)
    {
        foreach (var ext in Extensions)
        {
            // Checks the same extension order as preloading, so it only finds clips PreloadAsync
            // already cached.
            if (TryGetCached(BuildAddress(clipName, ext), out clip) && clip != null)
                return true;
        }
        clip = null;
        return false;
    }
}
