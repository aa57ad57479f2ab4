/*
 * Presents accepted music plays on screen and holds the music data shapes, together with the
 * Tongue data and its lazily loaded catalog. MusicPerformancePresenter rotates through localized
 * line keys using two round-robin pickers, each started at an injected random index. It looks for
 * the player's visual on the live grid, then the stage grid, and falls back to the player's slot
 * when neither yields a visual. The entry classes hold JSON fields alongside non-serialized values
 * that MusicCatalog fills in at load. MusicQueueState turns the jukebox's two optional entries
 * into nested dictionaries. TongueCatalog, like MusicCatalog, reads its file once and keeps static
 * state until Reload or LoadForTest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Syretec {
    // Round-robin line picker: starts at the given index, then walks every key in order,
    // wrapping — never empty/null, even for a single-element set. Pure (no Unity, no I/O):
    // the first index is chosen by the caller.
    public sealed class MusicLinePicker {
        /// <summary>
        /// The caller's array is kept by reference, not copied.
        /// </summary>
        private readonly string[] keys;
        /// <summary>
        /// Always within 0 to keys.Length - 1.
        /// </summary>
        private int nextIndex;

        public MusicLinePicker(string[] keys, int startIndex = 0) {
            // A null or empty array throws, so NextKey never has to handle an empty set.
            if (keys == null || keys.Length == 0) {
                throw new ArgumentException("at least one key", nameof(keys));
            }
            this.keys = keys;
            // The double modulo folds any start, including negatives, into range. With 5 keys,
            // startIndex -1 gives (-1 + 5) % 5 = 4 and startIndex 7 gives (2 + 5) % 5 = 2.
            nextIndex = (startIndex % keys.Length + keys.Length) % keys.Length;
        }

        /// <summary>
        /// Returns the current key, then advances with wraparound. With 3 keys starting at 2, the
        /// sequence is keys[2], keys[0], keys[1], keys[2], and so on.
        /// </summary>
        public string NextKey() {
            string key = keys[nextIndex];
            nextIndex = (nextIndex + 1) % keys.Length;
            return key;
        }

        /// <summary>
        /// These are localization keys; the presenter passes each picked key through its localize
        /// delegate before showing it.
        /// </summary>
        public static readonly string[] PerformLineKeys = {
            "music.performLine1", "music.performLine2", "music.performLine3",
            "music.performLine4", "music.performLine5",
        };
        public static readonly string[] SfxLineKeys = {
            "music.sfxLine1", "music.sfxLine2", "music.sfxLine3",
        };
    }
    /// <summary>
    /// Called after an accepted play. Each call advances the matching line picker, whether or not a
    /// visual or slot is found.
    /// </summary>
    public sealed class MusicPerformancePresenter : IMusicPerformancePresenter {
        /// <summary>
        /// Queued on the same track after the perform clip so the rig returns to a looping idle.
        /// </summary>
        private const string IdleClip = "idle";
        /// <summary>
        /// Hashed with Animator.StringToHash to look up the Spine track index.
        /// </summary>
        private const string MainTrackName = "Main";

        private readonly Func<GridManager> liveGrid;
        private readonly Func<GridManager> stageGrid;
        private readonly Func<string, PlayerSlot> slotOf;
        private readonly Action<string, string> showSlotBubble;
        private readonly Func<string, string> localize;
        private readonly Action<string> playSfx;
        private MusicLinePicker performLines;
        private MusicLinePicker sfxLines;

        // Localization, sfx playback and the random start index are injected, so EditMode
        // coverage can drive this directly.
        public MusicPerformancePresenter(
            Func<GridManager> liveGrid,
            Func<string, PlayerSlot> slotOf,
            Action<string, string> showSlotBubble,
            Func<string, string> localize,
            Action<string> playSfx,
            Func<int, int> randomIndex = null,
            Func<GridManager> stageGrid = null) {
            this.liveGrid = liveGrid;
            this.stageGrid = stageGrid;
            this.slotOf = slotOf;
            this.showSlotBubble = showSlotBubble;
            // Without a localizer, the raw keys themselves are shown.
            this.localize = localize ?? (key => key);
            this.playSfx = playSfx;
            // Called once per picker, here in the constructor. Only the starting line is random;
            // after that the lines advance in order.
            Func<int, int> pick = randomIndex ?? (count => UnityEngine.Random.Range(0, count));
            performLines = new MusicLinePicker(MusicLinePicker.PerformLineKeys, pick(MusicLinePicker.PerformLineKeys.Length));
            sfxLines = new MusicLinePicker(MusicLinePicker.SfxLineKeys, pick(MusicLinePicker.SfxLineKeys.Length));
        }

        public void PresentSongPlay(string playerId, MusicPerformerEntry performer) {
            // The strum plays on every accepted song play, before any visual lookup. Sound-effect
            // plays get no strum here.
            playSfx?.Invoke(SoundEffectCommon.Combat_Weapons_Guitar_Strum_Regular_1.ToSoundEffectKey());
            Present(playerId, performer, localize(performLines.NextKey()));
        }

        public void PresentSoundEffectPlay(string playerId, MusicPerformerEntry performer) {
            Present(playerId, performer, localize(sfxLines.NextKey()));
        }

        private void Present(string playerId, MusicPerformerEntry performer, string line) {
            if (string.IsNullOrEmpty(playerId)) {
                return;
            }
            // The live grid is preferred; the stage grid is tried only when the live grid is null.
            GridManager grid = liveGrid?.Invoke();
            if (grid == null) {
                grid = stageGrid?.Invoke();
            }
            GridCharacterVisual visual = null;
            if (grid != null && grid.CharacterVisuals != null) {
                grid.CharacterVisuals.TryGetPlayerVisual(playerId, out visual);
            }
            // Only a non-null visual takes the grid path. A missing grid or an absent player
            // visual falls through to the slot path.
            if (visual != null) {
                PresentOnGrid(grid, playerId, visual, performer, line);
                return;
            }
            PresentOnSlot(playerId, performer, line);
        }

        // Pure seam for EditMode coverage.
        internal static bool PlaysPerformClip(bool isDowned, bool isMoving, CharacterId rigCharacter) {
            // Only a standing, still, non-Ghost rig plays the clip. For example, a downed or
            // moving player gets no clip.
            return !isDowned && !isMoving && rigCharacter != CharacterId.Ghost;
        }

        private void PresentOnGrid(
            GridManager grid,
            string playerId,
            GridCharacterVisual visual,
            MusicPerformerEntry performer,
            string line) {
            if (PlaysPerformClip(visual.IsInDownedPose, visual.IsMoving, visual.CharacterId)) {
                // The as cast yields null for any other representation type, and PlayPerformClip
                // then does nothing.
                PlayPerformClip(visual.Representation as SpineUICharacterRepresentation, performer?.performAnimation);
                if (!string.IsNullOrEmpty(performer?.performVfx)) {
                    // The effect plays only when the pose check passed, and only if the performer
                    // entry names one.
                    GridEffectFeedback.PlayOn(grid, playerId, performer.performVfx);
                }
            }
            // The line is shown even when the pose suppresses the clip and effect.
            if (!string.IsNullOrEmpty(line)) {
                Dungeon.GridOverheadLineService.Present(visual, line, 4f);
            }
        }

        private void PresentOnSlot(string playerId, MusicPerformerEntry performer, string line) {
            // When slotOf is missing or returns null, neither the clip nor the bubble is shown.
            PlayerSlot slot = slotOf?.Invoke(playerId);
            if (slot == null) {
                return;
            }
            // The slot path applies no downed, moving or Ghost check before playing the clip.
            PlayPerformClip(slot.characterRepresentationSlot?.Spine(), performer?.performAnimation);
            if (!string.IsNullOrEmpty(line)) {
                showSlotBubble?.Invoke(playerId, line);
            }
        }

        private static void PlayPerformClip(SpineUICharacterRepresentation representation, string clip) {
            // A missing controller or an empty clip name makes the whole call a no-op.
            SpineUIAnimationController controller = representation != null ? representation.spineUIAnimationController : null;
            if (controller == null || string.IsNullOrEmpty(clip)) {
                return;
            }

            // Falls back to track 0 when there is no spineDataSO or the lookup returns a negative
            // value.
            int track = 0;
            if (controller.spineDataSO != null) {
                int trackHash = controller.spineDataSO.GetAnimationTrackByHashValue(UnityEngine.Animator.StringToHash(MainTrackName));
                if (trackHash >= 0) {
                    track = trackHash;
                }
            }

            // The perform clip is set without looping, and idle is then appended on the same track
            // with looping on.
            controller.SetSpineAnimation(clip, track, false);
            controller.AddSpineAnimation(IdleClip, track, true, 0f, 0f);
        }
    }
    /// <summary>
    /// Filled from the JSON fields above. Character is set by MusicCatalog.Install only for entries
    /// that resolve to a character other than None.
    /// </summary>
    [Serializable]
    public class MusicPerformerEntry {
        public string characterId;
        public string performAnimation;
        public string performVfx;

        [NonSerialized]
        public CharacterId Character;
    }
    /// <summary>
    /// An immutable pair of song and player. The jukebox compares these fields to ignore re-queuing
    /// the same song by the same player.
    /// </summary>
    public readonly struct MusicQueueEntry {
        public readonly string SongId;
        public readonly string PlayerId;

        public MusicQueueEntry(string songId, string playerId) {
            SongId = songId;
            PlayerId = playerId;
        }
    }
    // Wire shape for the jukebox state announcement —
    // {"nowPlaying": {"songId","playerId"}|null, "next": ...}.
    public sealed class MusicQueueState {
        public MusicQueueEntry? NowPlaying;
        public MusicQueueEntry? Next;

        /// <summary>
        /// Builds fresh dictionaries on each call. With a song playing and nothing queued, next
        /// maps to null while nowPlaying holds both ids.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToWire() {
            return new System.Collections.Generic.Dictionary<string, object> {
                ["nowPlaying"] = NowPlaying.HasValue ? EntryToWire(NowPlaying.Value) : null,
                ["next"] = Next.HasValue ? EntryToWire(Next.Value) : null,
            };
        }

        private static System.Collections.Generic.Dictionary<string, object> EntryToWire(MusicQueueEntry entry) {
            return new System.Collections.Generic.Dictionary<string, object> {
                ["songId"] = entry.SongId,
                ["playerId"] = entry.PlayerId,
            };
        }
    }
    /// <summary>
    /// Deserialized from the songs array. Only entries whose track name resolves are kept by the
    /// catalog.
    /// </summary>
    [Serializable]
    public class MusicSongEntry {
        public string id;
        public string track;
        public bool starter;

        // Resolved from `track`'s string name against TrackMapping.TrackId at load time —
        // never read from JSON directly.
        [NonSerialized]
        public TrackMapping.TrackId Track;
    }
    [Serializable]
    public class MusicSoundEffectEntry {
        public string id;
        public System.Collections.Generic.List<string> keys;
        public bool starter;

        // The sound effect's resolved keys (shared SoundEffectCommon vocabulary only); one is
        // picked at random at play time — never read from JSON directly.
        [NonSerialized]
        public string[] Keys;
    }
    /// <summary>
    /// Newtonsoft runs these field initializers, so a property absent from the JSON keeps its
    /// default, such as an empty list or questUses of 1.
    /// </summary>
    [Serializable]
    public class Tongue {
        public string id;

        public System.Collections.Generic.List<string> availableTo = new System.Collections.Generic.List<string>();

        public string color;

        /// <summary>
        /// For example, -1 gives unlimited uses with QuestUsesPerRun of 1, 0 gives a limited cap of
        /// 1, and 3 gives a cap of 3.
        /// </summary>
        public int questUses = 1;

        public string questEffect;

        public System.Collections.Generic.List<string> sfxKeys = new System.Collections.Generic.List<string>();

        // A negative authored `questUses` means the Tongue's Quest effect has no per-run use cap at all.
        public bool HasUnlimitedQuestUses => questUses < 0;

        // Bounded Tongues keep a positive cap even if malformed zero-or-below data slips through.
        public int QuestUsesPerRun => Math.Max(1, questUses);
    }
    // Loads tongues.json from StreamingAssets on first lookup; a missing or broken file
    // leaves an empty catalog.
    public static class TongueCatalog {
        /// <summary>
        /// Keyed by id, compared ordinally. Null until the first load and replaced wholesale on
        /// each load.
        /// </summary>
        private static Dictionary<string, Tongue> idToTongue;
        private static bool initialized;

        [Serializable]
        private class TonguesJson {
            public string type;
            public List<Tongue> items;
        }

        /// <summary>
        /// Every path, including a missing file or a thrown exception, ends with initialized set
        /// and an empty-or-filled dictionary. A failure is not retried until Reload.
        /// </summary>
        private static void EnsureLoaded() {
            if (initialized) {
                return;
            }
            try {
                string path = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Crossplatform/tongues/tongues.json");
                if (!File.Exists(path)) {
                    UnityEngine.Debug.LogError($"[TongueCatalog] tongues.json not found at: {path}");
                    idToTongue = new Dictionary<string, Tongue>(StringComparer.Ordinal);
                    initialized = true;
                    return;
                }
                string json = File.ReadAllText(path);
                // Unknown JSON properties are ignored rather than raising an error.
                JsonSerializerSettings settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                // A null deserialization result or a missing items array both become an empty
                // list.
                List<Tongue> items = JsonConvert.DeserializeObject<TonguesJson>(json, settings)?.items ?? new List<Tongue>();
                idToTongue = new Dictionary<string, Tongue>(StringComparer.Ordinal);
                foreach (Tongue tongue in items) {
                    if (!string.IsNullOrEmpty(tongue?.id)) {
                        // Entries with an empty id are skipped, and a duplicate id keeps the later
                        // entry.
                        idToTongue[tongue.id] = tongue;
                    }
                }
                UnityEngine.Debug.Log($"[TongueCatalog] Loaded {idToTongue.Count} tongue definitions.");
                initialized = true;
            } catch (Exception e) {
                UnityEngine.Debug.LogError("[TongueCatalog] Failed to load tongues.json: " + e);
                idToTongue = new Dictionary<string, Tongue>(StringComparer.Ordinal);
                initialized = true;
            }
        }

        /// <summary>
        /// The load runs before the blank check, so even a blank lookup triggers it.
        /// </summary>
        public static Tongue Get(string tongueId) {
            EnsureLoaded();
            if (string.IsNullOrEmpty(tongueId)) {
                return null;
            }
            return idToTongue.TryGetValue(tongueId, out Tongue tongue) ? tongue : null;
        }

        public static List<string> GetPoolForCharacter(CharacterId characterId) {
            EnsureLoaded();
            // Matches the enum's name exactly, case-sensitively, against each tongue's availableTo
            // list. A new list of ids is built on every call.
            string charName = characterId.ToString();
            return idToTongue.Values
                .Where(t => t.availableTo != null && t.availableTo.Contains(charName))
                .Select(t => t.id)
                .ToList();
        }

        /// <summary>
        /// Replaces the contents without touching the file and marks the catalog loaded, so later
        /// lookups use only these tongues until Reload.
        /// </summary>
        public static void LoadForTest(IEnumerable<Tongue> tongues) {
            idToTongue = new Dictionary<string, Tongue>(StringComparer.Ordinal);
            if (tongues != null) {
                foreach (Tongue tongue in tongues) {
                    if (!string.IsNullOrEmpty(tongue?.id)) {
                        idToTongue[tongue.id] = tongue;
                    }
                }
            }
            initialized = true;
        }

        public static void Reload() {
            initialized = false;
            // Nulling the dictionary before the load means no old contents remain visible if the
            // reload fails.
            idToTongue = null;
            EnsureLoaded();
        }
    }
}
