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
    }
}
