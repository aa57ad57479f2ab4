using System;

namespace Syretec {
    // Single-channel jukebox: at most one now-playing song plus one next song, replaced
    // whole on each change — no per-listener queue, vote, or sync.
    public sealed class MusicJukebox : IDisposable {
        private readonly ISoundtrackPlayer player;
        private readonly Func<string, TrackMapping.TrackId?> trackOf;
        private readonly Action<MusicQueueState> publish;
        /// <summary>
        /// Both entries are replaced as whole values and never changed in place, so a Snapshot
        /// cannot be altered later.
        /// </summary>
        private MusicQueueEntry? nowPlaying;
        private MusicQueueEntry? next;

        public MusicJukebox(
            ISoundtrackPlayer player,
            Func<string, TrackMapping.TrackId?> trackOf,
            Action<MusicQueueState> publish) {
            this.player = player ?? throw new ArgumentNullException(nameof(player));
            this.trackOf = trackOf ?? throw new ArgumentNullException(nameof(trackOf));
            this.publish = publish;
            // These handlers stay attached until Dispose, so a jukebox that is never disposed
            // keeps reacting to the player's events.
            this.player.TrackStarted += OnTrackStarted;
            this.player.TrackFinished += OnTrackFinished;
        }

        public MusicQueueEntry? NowPlaying => nowPlaying;
        public MusicQueueEntry? Next => next;

        public void Dispose() {
            player.TrackStarted -= OnTrackStarted;
            player.TrackFinished -= OnTrackFinished;
        }

        // Starts a song immediately, replacing any song already playing. A pending next song
        // is kept, so the new song only loops when nothing is queued behind it.
        // Returns false (and changes nothing) for an unknown song id.
        public bool PlayNow(string playerId, string songId) {
            TrackMapping.TrackId? track = trackOf(songId);
            if (track == null) {
                return false;
            }
            nowPlaying = new MusicQueueEntry(songId, playerId);
            ApplyAmbient();
            // Unlike SetNext, this always calls Play even while ambient is suspended; only the
            // loop flag depends on the queue.
            player.Play(track.Value, loop: next == null);
            Publish();
            return true;
        }

        // Queues a song as the jukebox "next": it starts automatically when the current
        // track finishes. When nothing is playing, the song starts right away instead.
        // Replaces whatever was next. Returns false for an unknown song id.
        public bool SetNext(string playerId, string songId) {
            TrackMapping.TrackId? track = trackOf(songId);
            if (track == null) {
                return false;
            }
            MusicQueueEntry entry = new MusicQueueEntry(songId, playerId);
            // With nothing playing, the song starts at once and next stays empty, so it loops.
            if (!nowPlaying.HasValue) {
                nowPlaying = entry;
                ApplyAmbient();
                if (!player.AmbientSuspended) {
                    player.Play(track.Value, loop: true);
                }
                Publish();
                return true;
            }
            // The same player queueing the same song again returns early, with no Publish and no
            // loop change.
            if (next.HasValue && next.Value.SongId == songId && next.Value.PlayerId == playerId) {
                return true;
            }
            next = entry;
            ApplyAmbient();
            if (!player.AmbientSuspended) {
                // The current track plays out its tail instead of looping;
                // TrackFinished then starts the next song.
                player.SetLoop(false);
            }
            Publish();
            return true;
        }

        public void ClearNext() {
            // This returns without publishing when nothing is queued, so repeated clears do not
            // produce a state announcement.
            if (next == null) {
                return;
            }
            next = null;
            ApplyAmbient();
            if (!player.AmbientSuspended) {
                player.SetLoop(true);
            }
            Publish();
        }

        // Stops everything and hands the channel back to no ambient track.
        public void Clear() {
            next = null;
            nowPlaying = null;
            // Clear goes straight to SetAmbient, so it bypasses ApplyAmbient and passes a null
            // track with looping on.
            player.SetAmbient(null, true);
            Publish();
        }

        public MusicQueueState Snapshot() {
            return new MusicQueueState { NowPlaying = nowPlaying, Next = next };
        }

        private void OnTrackStarted(TrackMapping.TrackId track) {
            // The loop flag is corrected only when the track that started is the now-playing
            // song's track; any other track is left alone.
            if (player.AmbientSuspended || !nowPlaying.HasValue) {
                return;
            }
            TrackMapping.TrackId? current = trackOf(nowPlaying.Value.SongId);
            if (current == track) {
                // This re-applies the loop flag after a start, because SetNext may have turned
                // looping off before the track began.
                player.SetLoop(next == null);
            }
        }

        private void OnTrackFinished(TrackMapping.TrackId track) {
            // With nothing queued, a finished track leaves nowPlaying unchanged; in the usual case
            // the track simply keeps looping.
            if (next == null) {
                return;
            }
            if (player.AmbientSuspended || !nowPlaying.HasValue || trackOf(nowPlaying.Value.SongId) != track) {
                return;
            }
            MusicQueueEntry advancing = next.Value;
            // next is cleared before Play is called, so an OnTrackStarted raised during Play sees
            // an empty queue and sets loop to true.
            next = null;
            nowPlaying = advancing;
            ApplyAmbient();
            TrackMapping.TrackId? playingTrack = trackOf(advancing.SongId);
            if (playingTrack != null) {
                player.Play(playingTrack.Value, loop: true);
            }
            Publish();
        }

        // Keeps the player's ambient track aligned with the now-playing song; it loops only
        // while nothing is queued behind it.
        private void ApplyAmbient() {
            TrackMapping.TrackId? track = nowPlaying.HasValue ? trackOf(nowPlaying.Value.SongId) : null;
            // The ambient track loops only while next is empty, which matches the loop flag passed
            // to Play.
            player.SetAmbient(track, next == null);
        }

        private void Publish() {
            publish?.Invoke(Snapshot());
        }
    }
}
