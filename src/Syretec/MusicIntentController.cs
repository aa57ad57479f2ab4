/*
 * Receives a player's music intent, identified by a kind string and a data dictionary, checks it,
 * and drives the jukebox, sound-effect playback and an optional presenter. Handle first maps the
 * player to a character and rejects non-performers. It then dispatches by kind to handlers that
 * resolve the song or sound-effect id through MusicCatalog. Song plays and sound-effect plays each
 * keep their own per-player last-play time. The time is stamped only once a request passes both
 * the id check and the cooldown check, so rejected requests never extend a cooldown. Queue and
 * unqueue requests have no cooldown and no presentation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec {
    // Executes a decoded performance intent against the jukebox and sfx fan-out. Validation is
    // deliberately narrow: the player's character must be a music catalog performer, the id
    // must resolve, and the sender must not be rate-limited. Non-performers drop silently
    // (logged); they never receive an error.
    public sealed class MusicIntentController {
        /// <summary>
        /// Measured in the units of the injected now delegate. A second accepted playSong needs at
        /// least this gap since the player's last accepted one.
        /// </summary>
        public const float MinSecondsBetweenSongPlays = 8f;
        public const float MinSecondsBetweenSfxPlays = 8f;

        /// <summary>
        /// Keyed by player id, compared ordinally. Entries are written on accepted plays and never
        /// removed.
        /// </summary>
        private readonly Dictionary<string, float> lastSongPlayAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> lastSfxPlayAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Func<string, CharacterId> characterOf;
        private readonly Func<float> now;
        private readonly MusicJukebox jukebox;
        private readonly Action<string> playSfx;
        private readonly IMusicPerformancePresenter presenter;
        /// <summary>
        /// Given a count, returns an index. The default uses Unity's integer Random.Range, which
        /// excludes the upper bound, giving 0 through count - 1.
        /// </summary>
        private readonly Func<int, int> randomIndex;

        // characterOf resolves a network player id to its CharacterId; anything that isn't a
        // music catalog performer (including an unmapped player id) is dropped.
        public MusicIntentController(
            Func<string, CharacterId> characterOf,
            Func<float> now,
            MusicJukebox jukebox,
            Action<string> playSfx,
            IMusicPerformancePresenter presenter = null,
            Func<int, int> randomIndex = null) {
            // characterOf, now and jukebox are required and throw on null. playSfx and presenter
            // may be null and are invoked with ?.
            this.characterOf = characterOf ?? throw new ArgumentNullException(nameof(characterOf));
            this.now = now ?? throw new ArgumentNullException(nameof(now));
            this.jukebox = jukebox ?? throw new ArgumentNullException(nameof(jukebox));
            this.playSfx = playSfx;
            this.presenter = presenter;
            this.randomIndex = randomIndex ?? (count => UnityEngine.Random.Range(0, count));
        }

        public void Handle(string playerId, string kind, Dictionary<string, object> data) {
            // A blank player id or kind is dropped silently, before characterOf is called.
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(kind)) {
                return;
            }
            CharacterId characterId = characterOf(playerId);
            // The performer check runs before the kind is examined, so a non-performer's unknown
            // kind is logged as a performer drop, not as an unknown kind.
            if (!MusicCatalog.TryGetPerformer(characterId, out MusicPerformerEntry performer)) {
                Debug.Log($"[MusicIntentController] Dropping {kind} from {playerId}: {characterId} is not a performer class");
                return;
            }
            switch (kind) {
                case "playSong":
                    // A missing or null songId field reads as null, which TryGetSong rejects, so
                    // the request is logged and dropped.
                    HandlePlaySong(playerId, performer, ReadId(data, "songId"));
                    break;
                case "queueSong":
                    HandleQueueSong(playerId, ReadId(data, "songId"));
                    break;
                case "unqueueSong":
                    // ClearNext takes no player id, so any performer's unqueue clears the queued
                    // song, whoever queued it.
                    jukebox.ClearNext(); // tolerant of nothing being queued — a safe no-op
                    break;
                case "playSfx":
                    HandlePlaySfx(playerId, performer, ReadId(data, "sfxId"));
                    break;
                default:
                    Debug.LogWarning($"[MusicIntentController] Unknown kind '{kind}' from {playerId}");
                    break;
            }
        }

        private void HandlePlaySong(string playerId, MusicPerformerEntry performer, string songId) {
            if (!MusicCatalog.TryGetSong(songId, out MusicSongEntry song)) {
                Debug.Log($"[MusicIntentController] Dropping playSong from {playerId}: unknown song '{songId}'");
                return;
            }
            // The cooldown is checked only after the id resolves, so unknown ids never consume or
            // reset the cooldown.
            if (IsRateLimited(lastSongPlayAt, playerId, MinSecondsBetweenSongPlays)) {
                Debug.Log($"[MusicIntentController] Dropping playSong from {playerId}: cooling down");
                return;
            }
            // The timestamp is written before the jukebox call, and PlayNow's boolean result is
            // not consulted.
            lastSongPlayAt[playerId] = now();
            jukebox.PlayNow(playerId, songId);
            presenter?.PresentSongPlay(playerId, performer);
        }

        private void HandleQueueSong(string playerId, string songId) {
            if (!MusicCatalog.TryGetSong(songId, out MusicSongEntry song)) {
                Debug.Log($"[MusicIntentController] Dropping queueSong from {playerId}: unknown song '{songId}'");
                return;
            }
            jukebox.SetNext(playerId, songId);
        }

        private void HandlePlaySfx(string playerId, MusicPerformerEntry performer, string sfxId) {
            if (!MusicCatalog.TryGetSoundEffect(sfxId, out MusicSoundEffectEntry effect)) {
                Debug.Log($"[MusicIntentController] Dropping playSfx from {playerId}: unknown sound effect '{sfxId}'");
                return;
            }
            if (IsRateLimited(lastSfxPlayAt, playerId, MinSecondsBetweenSfxPlays)) {
                Debug.Log($"[MusicIntentController] Dropping playSfx from {playerId}: cooling down");
                return;
            }
            lastSfxPlayAt[playerId] = now();
            // Keys is non-empty by the catalog's load rule, so Length - 1 is at least 0. The clamp
            // guards an injected randomIndex that goes out of range: with 3 keys, a return of 5
            // becomes 2 and -1 becomes 0.
            string key = effect.Keys[Mathf.Clamp(randomIndex(effect.Keys.Length), 0, effect.Keys.Length - 1)];
            playSfx?.Invoke(key);
            presenter?.PresentSoundEffectPlay(playerId, performer);
        }

        /// <summary>
        /// A player with no recorded time is never limited, so the first request always passes.
        /// Otherwise the stored time, the current time and the gap are passed to
        /// GridChatController.IsDisplayRateLimited.
        /// </summary>
        private bool IsRateLimited(Dictionary<string, float> lastAt, string playerId, float minGap) {
            return lastAt.TryGetValue(playerId, out float last)
                && GridChatController.IsDisplayRateLimited(last, now(), minGap);
        }

        private static string ReadId(Dictionary<string, object> data, string field) {
            // Null data, an absent field and a null value all yield null.
            if (data == null || !data.TryGetValue(field, out object value) || value == null) {
                return null;
            }
            // ToString lets non-string payload values through: a numeric 7 becomes "7".
            return value.ToString();
        }
    }
}
