/*
 * Loads the music catalog JSON from StreamingAssets once, on first access, and keeps performers,
 * songs and sound effects as shared static lists plus lookup dictionaries. Every public accessor
 * calls EnsureLoaded first. EnsureLoaded reads and deserializes the file and passes the result, or
 * null when the file is missing or fails to load, to Install. Install rebuilds every collection
 * from scratch, drops entries whose names do not resolve to an enum member, and fills in their
 * resolved non-serialized fields. Reload and LoadFromJson both go through the same Install step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec {
    // Shared authoring data for Crossplatform/music/music.json:
    // performers own performAnimation / performVfx; songs own only track names.
    public static class MusicCatalog {
        /// <summary>
        /// Relative to Application.streamingAssetsPath; EnsureLoaded joins the two with
        /// Path.Combine.
        /// </summary>
        private const string CatalogSubPath = "Crossplatform/music/music.json";

        /// <summary>
        /// Mirrors the top-level JSON object. An array that is absent from the JSON stays null
        /// here, and Install treats it as empty.
        /// </summary>
        [Serializable]
        private class CatalogFile {
            public List<MusicPerformerEntry> performers;
            public List<MusicSongEntry> songs;
            public List<MusicSoundEffectEntry> soundEffects;
        }

        /// <summary>
        /// These lists are replaced with new instances on every Install, so a list obtained before
        /// a Reload keeps its old contents.
        /// </summary>
        private static List<MusicPerformerEntry> performers;
        private static List<MusicSongEntry> songs;
        private static List<MusicSoundEffectEntry> soundEffects;
        /// <summary>
        /// Indexed by the parsed enum value. Install never stores CharacterId.None, so
        /// IsPerformer(None) is always false. If two performers share a character, the later one
        /// wins here, while both remain in the performers list.
        /// </summary>
        private static Dictionary<CharacterId, MusicPerformerEntry> performerByCharacter;
        /// <summary>
        /// Keys are the trimmed ids compared ordinally, so lookups are case-sensitive. A duplicate
        /// id overwrites the earlier dictionary entry.
        /// </summary>
        private static Dictionary<string, MusicSongEntry> songById;
        private static Dictionary<string, MusicSoundEffectEntry> sfxById;
        /// <summary>
        /// Set only after Install has run, including when the file is missing or failed to load. A
        /// failed load is therefore not retried until Reload clears this flag.
        /// </summary>
        private static bool initialized;

        // Case-sensitive, exact name over an explicit allow-list — `Enum.TryParse`'s own
        // case-insensitivity and numeric acceptance are not acceptable here.
        private static bool TryParseName<TEnum>(string name, out TEnum value) where TEnum : struct, Enum {
            // Gives the out value a defined result on every failing path.
            value = default;
            if (string.IsNullOrWhiteSpace(name)) {
                return false;
            }
            // Surrounding whitespace is tolerated: " X " is tested as "X". Case still matters, so
            // "x" fails unless a member is literally named "x".
            string trimmed = name.Trim();
            // Both checks must pass. The name-list test rejects inputs such as "3" that
            // Enum.TryParse alone would accept, and TryParse then produces the typed value.
            return Array.IndexOf(Enum.GetNames(typeof(TEnum)), trimmed) >= 0
                && Enum.TryParse(trimmed, ignoreCase: false, out value);
        }

        /// <summary>
        /// Each getter triggers the lazy load, so the first property read may perform file I/O.
        /// </summary>
        public static IReadOnlyList<MusicPerformerEntry> Performers { get { EnsureLoaded(); return performers; } }
        public static IReadOnlyList<MusicSongEntry> Songs { get { EnsureLoaded(); return songs; } }
        public static IReadOnlyList<MusicSoundEffectEntry> SoundEffects { get { EnsureLoaded(); return soundEffects; } }

        // "Can this player play music at all".
        public static bool IsPerformer(CharacterId characterId) {
            EnsureLoaded();
            return performerByCharacter.ContainsKey(characterId);
        }

        public static bool TryGetPerformer(CharacterId characterId, out MusicPerformerEntry entry) {
            EnsureLoaded();
            return performerByCharacter.TryGetValue(characterId, out entry);
        }

        public static bool TryGetSong(string songId, out MusicSongEntry entry) {
            // The out value is cleared before the blank check, so a blank id returns false with
            // null and does not trigger a load.
            entry = null;
            if (string.IsNullOrWhiteSpace(songId)) {
                return false;
            }
            EnsureLoaded();
            // The incoming id is trimmed to match how Install trimmed the stored keys, so " a "
            // finds "a" but "A" does not.
            return songById.TryGetValue(songId.Trim(), out entry);
        }

        public static bool TryGetSoundEffect(string sfxId, out MusicSoundEffectEntry entry) {
            entry = null;
            if (string.IsNullOrWhiteSpace(sfxId)) {
                return false;
            }
            EnsureLoaded();
            // Uses the same trimmed, ordinal lookup as TryGetSong, against the sound-effect index.
            return sfxById.TryGetValue(sfxId.Trim(), out entry);
        }

        // Re-reads the catalog right away — useful while authoring new music definitions
        // in the editor.
        public static void Reload() {
            // Clearing the flag makes EnsureLoaded read the file again. Install then replaces
            // every collection, including the lookup dictionaries.
            initialized = false;
            EnsureLoaded();
        }

        // Seam for EditMode coverage: bypasses the StreamingAssets read, keeping the same
        // validation and normalization the on-disk path uses.
        internal static void LoadFromJson(string json) {
            // Exceptions from deserialization are not caught here, unlike in EnsureLoaded. A JSON
            // literal of null yields an empty catalog.
            Install(JsonConvert.DeserializeObject<CatalogFile>(json));
            initialized = true;
        }

        private static void EnsureLoaded() {
            if (initialized) {
                return;
            }
            // Stays null when the file is missing or reading throws, so Install still runs and
            // leaves empty collections instead of leaving the fields null.
            CatalogFile file = null;
            try {
                string path = Path.Combine(Application.streamingAssetsPath, CatalogSubPath);
                if (File.Exists(path)) {
                    file = JsonConvert.DeserializeObject<CatalogFile>(File.ReadAllText(path));
                } else {
                    Debug.LogError($"[MusicCatalog] Catalog not found at: {path}");
                }
            } catch (Exception e) {
                Debug.LogError($"[MusicCatalog] Failed to load catalog: {e}");
            }
            Install(file);
            initialized = true;
        }

        /// <summary>
        /// Allocates fresh collections before looking at the input, so nothing from a previous load
        /// survives, even when the file is null.
        /// </summary>
        private static void Install(CatalogFile file) {
            performers = new List<MusicPerformerEntry>();
            songs = new List<MusicSongEntry>();
            soundEffects = new List<MusicSoundEffectEntry>();
            performerByCharacter = new Dictionary<CharacterId, MusicPerformerEntry>();
            songById = new Dictionary<string, MusicSongEntry>(StringComparer.Ordinal);
            sfxById = new Dictionary<string, MusicSoundEffectEntry>(StringComparer.Ordinal);
            if (file == null) {
                return;
            }

            foreach (MusicPerformerEntry entry in file.performers ?? new List<MusicPerformerEntry>()) {
                // A blank characterId is skipped without a log, unlike an unrecognised name.
                if (entry == null || string.IsNullOrWhiteSpace(entry.characterId)) {
                    continue;
                }
                // None parses as a valid name but is rejected here, so it can never become a
                // performer.
                if (!TryParseName<CharacterId>(entry.characterId, out CharacterId characterId) || characterId == CharacterId.None) {
                    Debug.LogError($"[MusicCatalog] Unknown performer characterId '{entry.characterId}' — entry dropped");
                    continue;
                }
                // Stores the parsed value on the entry object itself.
                entry.Character = characterId;
                performers.Add(entry);
                // The indexer overwrites on a duplicate character instead of throwing.
                performerByCharacter[characterId] = entry;
            }

            foreach (MusicSongEntry entry in file.songs ?? new List<MusicSongEntry>()) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.id)) {
                    continue;
                }
                // A null or blank track fails TryParseName, so the song is logged and dropped.
                if (!TryParseName<TrackMapping.TrackId>(entry.track, out TrackMapping.TrackId trackId)) {
                    Debug.LogError($"[MusicCatalog] Song '{entry.id}' names unknown track '{entry.track}' — entry dropped");
                    continue;
                }
                entry.Track = trackId;
                songs.Add(entry);
                // The dictionary key is the trimmed id, while entry.id itself keeps any
                // surrounding whitespace.
                songById[entry.id.Trim()] = entry;
            }

            foreach (MusicSoundEffectEntry entry in file.soundEffects ?? new List<MusicSoundEffectEntry>()) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.id)) {
                    continue;
                }
                // Each key is resolved on its own. With keys ["Valid", "bogus"], only "bogus" is
                // logged and dropped and the entry keeps one key. With ["bogus"] alone, the entry
                // is dropped entirely at the count check below.
                List<string> resolvedKeys = new List<string>();
                foreach (string member in entry.keys ?? new List<string>()) {
                    if (string.IsNullOrWhiteSpace(member)) {
                        continue;
                    }
                    // The shared SoundEffectCommon vocabulary is the only accepted key language.
                    if (TryParseName<SoundEffectCommon>(member, out SoundEffectCommon common)) {
                        // The enum member is converted to its sound-effect key string through
                        // ToSoundEffectKey.
                        resolvedKeys.Add(common.ToSoundEffectKey());
                    } else {
                        Debug.LogError($"[MusicCatalog] Sound effect '{entry.id}' names unknown SoundEffectCommon '{member}' — key dropped");
                    }
                }
                if (resolvedKeys.Count == 0) {
                    Debug.LogError($"[MusicCatalog] Sound effect '{entry.id}' has no resolvable keys — entry dropped");
                    continue;
                }
                // A stored sound effect therefore always has at least one key, which the random
                // key pick at play time depends on.
                entry.Keys = resolvedKeys.ToArray();
                soundEffects.Add(entry);
                sfxById[entry.id.Trim()] = entry;
            }
        }
    }
}
