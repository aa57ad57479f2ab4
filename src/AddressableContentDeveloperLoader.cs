/*
 * Preloads chosen addressable sound-effect and soundtrack packs and offers manual playback of one
 * test effect or one test track. LoadSelectedContentAsync walks the SfxPacks table, filtered by
 * the inspector toggles through IsSfxPackSelected, and preloads each pack's keys. It then preloads
 * each distinct soundtrack pack in soundtrackPacksToLoad. Start runs this once when loadOnStart is
 * set, and LoadSelectedContent starts it without awaiting. Playback goes through the scene's
 * manager singletons and only logs a warning when they are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Developer/preview helper to preload addressable SFX packs and soundtrack packs.
/// Preloads each selected SFX pack by its keys (Common, Dungeon) and each selected soundtrack pack,
/// and can play a test sound effect or a test track.
/// </summary>
public class AddressableContentDeveloperLoader : MonoBehaviour
{
    /// <summary>
    /// Each entry pairs a display name with its key array; the name must also appear in
    /// IsSfxPackSelected, or the pack is never loaded.
    /// </summary>
    private static readonly (string name, string[] keys)[] SfxPacks =
    {
        ("Common", Syretec.SoundEffectCommonExtensions.AllKeys),
        ("Dungeon", Syretec.Dungeon.SoundEffectDungeonExtensions.AllKeys),
    };

    [SerializeField] private bool loadCommonSfx = true;
    [SerializeField] private bool loadDungeonSfx = true;
    /// <summary>
    /// Defaults to the Common pack only; duplicates in the inspector list do no harm because
    /// loading applies Distinct.
    /// </summary>
    [SerializeField] private List<Syretec.TrackMapping.PackId> soundtrackPacksToLoad = new()
    {
        Syretec.TrackMapping.PackId.Common,
    };

    [SerializeField] private bool loadOnStart = true;
    [SerializeField] private string testSfxKey;
    [SerializeField] private Syretec.TrackMapping.TrackId testTrack;

    /// <summary>
    /// Being async void, Start can return at the first await while loading continues over later
    /// frames.
    /// </summary>
    private async void Start()
    {
        if (loadOnStart)
        {
            await LoadSelectedContentAsync();
        }
    }

    /// <summary>
    /// Returns void, so the caller cannot await the load; code that must wait for completion should
    /// call LoadSelectedContentAsync instead.
    /// </summary>
    public async void LoadSelectedContent()
    {
        await LoadSelectedContentAsync();
    }

    public async Task LoadSelectedContentAsync()
    {
        // Packs load one after another; a failing pack is logged and the loop moves on, so one bad
        // key set does not block the rest.
        foreach (var (name, keys) in GetSelectedSfxPacks())
        {
            try
            {
                Debug.Log($"[AddressableContentDeveloperLoader] Preloading '{name}' SFX pack ({keys.Length} keys)...");
                await Syretec.SoundEffectAddressableService.Instance.PreloadKeysAsync(keys);
                Debug.Log($"[AddressableContentDeveloperLoader] '{name}' SFX pack loaded.");
            }
            catch (Exception e)
            {
                Debug.LogError($"[AddressableContentDeveloperLoader] Failed to preload '{name}' SFX pack: {e.Message}");
            }
        }

        // Soundtrack packs start only after all selected SFX packs have finished.
        foreach (var packId in soundtrackPacksToLoad.Distinct())
        {
            try
            {
                Debug.Log($"[AddressableContentDeveloperLoader] Preloading '{packId}' soundtrack pack...");
                await Syretec.SoundtrackAddressableService.Instance.PreloadTracksInPackAsync(packId);
                Debug.Log($"[AddressableContentDeveloperLoader] '{packId}' soundtrack pack loaded.");
            }
            catch (Exception e)
            {
                Debug.LogError($"[AddressableContentDeveloperLoader] Failed to preload '{packId}' soundtrack pack: {e.Message}");
            }
        }

        // Logged even when some packs failed, since each catch swallows its error.
        Debug.Log("[AddressableContentDeveloperLoader] Load complete.");
    }

    public void PlayTestSfx()
    {
        if (string.IsNullOrEmpty(testSfxKey))
        {
            Debug.LogWarning("[AddressableContentDeveloperLoader] No test SFX key selected.");

            return;
        }

        if (SoundEffectManager.Instance == null)
        {
            Debug.LogWarning("[AddressableContentDeveloperLoader] No SoundEffectManager in the scene; add one to play SFX.");

            return;
        }

        SoundEffectManager.Instance.PlaySound(testSfxKey, 1f, 1f);
    }

    public void PlayTestTrack()
    {
        if (Syretec.SoundtrackManager.Instance == null)
        {
            Debug.LogWarning("[AddressableContentDeveloperLoader] No SoundtrackManager in the scene; add one to play music.");

            return;
        }

        Syretec.SoundtrackManager.Instance.Play(testTrack, -1f, true, 1f);
    }

    private IEnumerable<(string name, string[] keys)> GetSelectedSfxPacks()
    {
        foreach (var pack in SfxPacks)
        {
            // Keeps table order, so Common is preloaded before Dungeon.
            if (IsSfxPackSelected(pack.name))
            {
                yield return pack;
            }
        }
    }

    private bool IsSfxPackSelected(string packName)
    {
        return packName switch
        {
            "Common" => loadCommonSfx,
            "Dungeon" => loadDungeonSfx,
            _ => false,
        };
    }

    private IEnumerable<string> GetSelectedSfxKeys()
    {
        return GetSelectedSfxPacks().SelectMany(pack => pack.keys);
    }

    private static IEnumerable<Syretec.TrackMapping.PackId> GetAllSoundtrackPacks()
    {
        return Enum.GetValues(typeof(Syretec.TrackMapping.PackId)).Cast<Syretec.TrackMapping.PackId>();
    }

    private static IEnumerable<Syretec.TrackMapping.TrackId> GetAllTracks()
    {
        return Enum.GetValues(typeof(Syretec.TrackMapping.TrackId)).Cast<Syretec.TrackMapping.TrackId>();
    }
}
