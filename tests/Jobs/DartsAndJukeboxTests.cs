using Newtonsoft.Json.Linq;
using Syretec;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>The phone jukebox played as host/ runs the program: a bard's phone in the main pack's lobby.</summary>
    public class DartsAndJukeboxTests
    {
        // Job 22: the bard plays a song and queues another; when the playing song ends, the queued one plays.
        [Fact]
        public void QueuedSongPlaysWhenTheCurrentOneEnds()
        {
            using var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            run.ToLobby();
            run.Phone("join/p1", new JObject { ["playerName"] = "Ada" });
            run.Phone("characterSelection/p1", "Bard");
            Assert.True(ProgramRun.Until(() => run.Db("characters/Bard/claimedBy") != null, 10));
            run.Intent("p1", "playSong", new JObject { ["songId"] = "tavern" });
            run.Intent("p1", "queueSong", new JObject { ["songId"] = "battle" });
            Assert.Equal("battle", (string)run.Db("shared/musicQueue/next/songId"));

            Assert.True(ProgramRun.Until(() => (string)run.Db("shared/musicQueue/nowPlaying/songId") == "battle", 10));
            Assert.Null(run.Db("shared/musicQueue/next"));
        }

        /// <summary>The jukebox over the soundtrack, as GameManager wires them, with the bard's tavern song heard.</summary>
        private static MusicJukebox TavernPlaying(out SoundtrackManager soundtrack)
        {
            MusicCatalog.Reload();
            UnityEngine.EngineLoop.Reset();
            SoundtrackAddressableService.Instance.ReleaseAll();
            var player = soundtrack = new UnityEngine.GameObject("Soundtrack").AddComponent<SoundtrackManager>();
            var jukebox = new MusicJukebox(player, id => MusicCatalog.TryGetSong(id, out var song) ? song.Track : (TrackMapping.TrackId?)null, null);
            jukebox.PlayNow("bard", "tavern");
            Assert.True(ProgramRun.Until(() => player.GetCurrentTrack() == TrackMapping.TrackId.CalmTheme, 10));
            return jukebox;
        }

        // Job 22: the bard's song changes to another and straight back while the music still fades: the song asked for last is heard.
        [Fact]
        public void SongPlayedAgainDuringAFadeIsTheOneHeard()
        {
            try
            {
                using var jukebox = TavernPlaying(out var soundtrack);
                jukebox.PlayNow("bard", "battle");
                for (int i = 0; i < 5; i++) UnityEngine.EngineLoop.Tick(0.02f);
                jukebox.PlayNow("bard", "tavern");
                for (int i = 0; i < 150; i++) UnityEngine.EngineLoop.Tick(0.02f);
                Assert.Equal("tavern", jukebox.NowPlaying?.SongId);
                Assert.Equal(TrackMapping.TrackId.CalmTheme, soundtrack.GetCurrentTrack());
            }
            finally { UnityEngine.EngineLoop.Reset(); }
        }

        // Job 22: the music stopped while it fades to the bard's next song: nothing is left playing.
        [Fact]
        public void MusicStoppedDuringAFadeFallsSilent()
        {
            try
            {
                using var jukebox = TavernPlaying(out var soundtrack);
                jukebox.PlayNow("bard", "battle");
                var sources = soundtrack.GetComponents<UnityEngine.AudioSource>();
                Assert.True(ProgramRun.Until(() => System.Linq.Enumerable.Count(sources, s => s.isPlaying) == 2, 10));
                soundtrack.Stop(0.2f);
                for (int i = 0; i < 50; i++) UnityEngine.EngineLoop.Tick(0.02f);
                Assert.DoesNotContain(sources, s => s.isPlaying);
            }
            finally { UnityEngine.EngineLoop.Reset(); }
        }
    }
}
