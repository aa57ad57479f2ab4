/*
 * Runs the party's group-drawing finale as a Unity coroutine. Arm prepares a GroupDrawingRound,
 * and PlayIfArmed then consumes that armed state and walks through the intro lines, the timed
 * drawing, PNG encoding, a save on this machine, an optional upload with a bounded wait, and the
 * closing wall. Deps carries every outside service and both clocks. The round, the armed flag and
 * the cache of local drawings are the shared state, and PlayIfArmed does nothing unless Arm ran
 * first. The wall goes to the presenter as a function from stone number to content, and the local
 * drawings it asks for are cached with a least-recently-asked limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    public sealed class HallOfHeroesFinale
    {
        /// <summary>
        /// Measured against deps.Clock, not wall time.
        /// </summary>
        public const float DrawingSeconds = 120f;
        /// <summary>
        /// Drawing goes on this long past the deadline, so the shown time sits at zero for a second
        /// before the round closes.
        /// </summary>
        public const float CloseGraceSeconds = 1f;
        /// <summary>
        /// The wait starts before the "unique" line is spoken, so the time spent speaking counts
        /// toward it.
        /// </summary>
        public const float UploadWaitSeconds = 10f;

        /// <summary>
        /// When a thirteenth distinct stone is asked for, the least recently asked one is released
        /// first.
        /// </summary>
        internal const int LocalDrawingsKept = 12;

        public sealed class Deps
        {
            public RoomService Room;
            public Func<IReadOnlyList<string>> Drawers;
            public Func<string, string> NameOf;
            public Func<ContentRating> Rating;
            public HallOfHeroesLocalWall LocalWall;
            public HallOfHeroesClient Guild;
            public Func<string, Texture> NeighborDrawing;
            public IHallOfHeroesPresenter Presenter;
            /// <summary>
            /// Starts a coroutine without waiting for it; used so the start line plays while
            /// drawing is already under way.
            /// </summary>
            public Action<IEnumerator> Run;
            public Func<float> Clock;
            public Func<DateTimeOffset> Now;
        }

        readonly Deps deps;

        /// <summary>
        /// Rises by one on every LocalDrawing call, so each cache entry's lastAsk orders entries by
        /// how recently they were asked for.
        /// </summary>
        long localDrawingAsks;

        public HallOfHeroesFinale(Deps deps)
        {
            this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
        }

        GroupDrawingRound round;
        bool armed;
        /// <summary>
        /// Keyed by local stone number. A null drawing means the load is still pending or the file
        /// was missing.
        /// </summary>
        readonly Dictionary<int, (Texture drawing, long lastAsk)> localDrawings
            = new Dictionary<int, (Texture drawing, long lastAsk)>();

        public bool IsArmed
        {
            get { return armed; }
        }

        internal GroupDrawingRound Round
        {
            get { return round; }
        }

        /// <summary>
        /// Any previous round is ended first, so only one round is ever live.
        /// </summary>
        public void Arm()
        {
            round?.End();
            round = new GroupDrawingRound(deps.Room, deps.Clock);
            round.Arm("partySigil", deps.Drawers());
            armed = true;
        }

        /// <summary>
        /// The flag is cleared even when no round is up, so a later PlayIfArmed returns at once.
        /// </summary>
        public void Abort()
        {
            armed = false;
            if (round == null || !round.IsUp)
            {
                return;
            }
            deps.Presenter.EndRound();
            deps.Presenter.HideLiveDrawing();
            round.End();
        }

        /// <summary>
        /// The whole finale. Does nothing unless the drawing was armed beforehand.
        /// </summary>
        public IEnumerator PlayIfArmed()
        {
            if (!armed)
            {
                yield break;
            }
            // Cleared at once so a second run of this coroutine exits immediately. The cache is
            // cleared so textures from an earlier finale are not reused.
            armed = false;
            localDrawings.Clear();
            var presenter = deps.Presenter;
            // The finally block closes the round view and ends the round on every exit, including
            // the early yield breaks for a blank or unencodable drawing.
            try
            {
                var rating = deps.Rating();

                yield return presenter.Enter();
                yield return presenter.Say(Lines(HallOfHeroesPolicy.IntroLineKeys(rating)));

                // Refreshes the drawers in case the party changed between Arm and now.
                round.SetDrawers(deps.Drawers(), true);
                round.Open();
                var caption = Caption();
                presenter.ShowRound(round, caption);
                deps.Run(presenter.Say(Lines(new[] { "lions-labyrinth.hallOfHeroes.eloil.start" })));
                yield return Draw(presenter);

                round.Close();
                presenter.EndRound();
                // A blank drawing ends the finale here, with nothing saved, uploaded or put on a
                // wall.
                if (round.IsBlank)
                {
                    presenter.HideLiveDrawing();
                    yield return presenter.Say(Lines(new[] { "lions-labyrinth.hallOfHeroes.eloil.blank" }));
                    yield break;
                }

                byte[] png = null;
                var encoding = round.EncodePngAsync();
                // Polls once per frame instead of awaiting, so the coroutine never blocks the
                // frame.
                while (!encoding.IsCompleted)
                {
                    yield return null;
                }
                // A faulted or cancelled encode, or a null result, leaves png null.
                if (encoding.Status == TaskStatus.RanToCompletion)
                {
                    png = encoding.Result;
                }
                if (png == null)
                {
                    Debug.LogError("[" + nameof(HallOfHeroesFinale) + "] The drawing would not encode: "
                        + encoding.Exception?.GetBaseException().Message);
                    presenter.HideLiveDrawing();
                    yield break;
                }

                // This is null when the disk write failed. The finale goes on, with no local entry
                // to record the Guild number on.
                var local = SaveLocally(png, caption);

                Task<HallOfHeroesSubmitResult> upload = null;
                // Upload returns null when there is no Guild client. That case is treated as no
                // upload, and no warning is logged for it.
                if (HallOfHeroesPolicy.Uploads(rating))
                {
                    upload = Upload(png);
                }
                var uploadDeadline = deps.Clock() + UploadWaitSeconds;
                yield return presenter.Say(Lines(new[] { "lions-labyrinth.hallOfHeroes.eloil.unique" }));

                // Stops at completion or at the deadline. A late upload is not cancelled, only
                // ignored from here on.
                while (upload != null && !upload.IsCompleted && deps.Clock() < uploadDeadline)
                {
                    yield return null;
                }
                // Counts as on the Guild's wall only if the task ran to completion and its result
                // reports Succeeded.
                var guild = upload != null && upload.Status == TaskStatus.RanToCompletion
                    && upload.Result != null && upload.Result.Succeeded
                    ? upload.Result
                    : null;
                if (upload != null && guild == null)
                {
                    Debug.LogWarning("[" + nameof(HallOfHeroesFinale) + "] The Guild's wall did not answer ("
                        + DescribeUpload(upload) + "); the party's stone goes on this machine's wall");
                }
                if (guild != null && local != null)
                {
                    deps.LocalWall.SetGlobalStone(local.number, guild.Stone);
                }

                var ending = HallOfHeroesPolicy.EndingFor(rating, guild != null);
                var drawing = presenter.LoadDrawing(png);
                // Picks the Guild number, then the local number, and when the local save failed
                // the number the next save would take (stones 1 to 5 give 6).
                var stone = guild != null ? guild.Stone : (local?.number ?? deps.LocalWall.NextNumber);
                presenter.SetWall(WallFor(ending, guild, stone, drawing, caption));
                yield return presenter.Say(new[]
                {
                    ScriptedLine.FromKey(
                        "lions-labyrinth.hallOfHeroes.eloil.stone",
                        (HallOfHeroesPolicy.StoneParameter, (object)stone))
                });
                yield return presenter.TravelToStone(stone);

                // OwnStoneOnly has no case, so that ending finishes once the travel is done.
                switch (ending)
                {
                    case HallOfHeroesEnding.PanBackThroughLocalWall:
                        presenter.StartPanBack(stone);
                        break;
                    case HallOfHeroesEnding.GuildWall:
                        yield return presenter.Say(Lines(new[] { "lions-labyrinth.hallOfHeroes.eloil.guild" }));
                        break;
                }
            }
            finally
            {
                presenter.EndRound();
                round?.End();
            }
        }

        /// <summary>The drawing time: ends when every drawer is done or the time is up.</summary>
        IEnumerator Draw(IHallOfHeroesPresenter presenter)
        {
            // With the clock at 10, the deadline is 130; the loop ends at the first frame where
            // the clock reaches 131, or sooner if every drawer is done.
            var deadline = deps.Clock() + DrawingSeconds;
            while (true)
            {
                // Drawers are refreshed every frame, so players joining or leaving mid-round are
                // reflected.
                round.SetDrawers(deps.Drawers(), true);
                round.Tick();
                var remaining = deadline - deps.Clock();
                presenter.UpdateRound(round, Mathf.Max(0f, remaining));
                if (round.EveryDrawerDone)
                {
                    yield break;
                }
                if (remaining <= -CloseGraceSeconds)
                {
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Joins drawer names with commas and skips blank ones; it gives an empty string when no
        /// names are known.
        /// </summary>
        string Caption()
        {
            var names = round.Drawers.Select(deps.NameOf)
                .Where(name => !string.IsNullOrWhiteSpace(name));
            return string.Join(", ", names);
        }

        /// <summary>
        /// The copy on this machine, filed in order and named with who drew it. A full disk or a
        /// locked folder costs the guild a stone, not the moment.
        /// </summary>
        HallOfHeroesLocalStone SaveLocally(byte[] png, string caption)
        {
            // Only disk and permission errors are absorbed. Any other exception leaves the
            // coroutine through its finally block.
            try
            {
                var names = round.Drawers.Select(deps.NameOf).ToList();
                return deps.LocalWall.Add(png, names, deps.Now());
            }
            catch (Exception error) when (error is System.IO.IOException
                || error is UnauthorizedAccessException)
            {
                Debug.LogError("[" + nameof(HallOfHeroesFinale) + "] The drawing could not be saved on this machine: "
                    + error.Message);
                return null;
            }
        }

        /// <summary>
        /// A synchronous throw from SubmitAsync is wrapped in a faulted task, so the wait and
        /// DescribeUpload treat it like an asynchronous failure.
        /// </summary>
        Task<HallOfHeroesSubmitResult> Upload(byte[] png)
        {
            if (deps.Guild == null)
            {
                return null;
            }
            try
            {
                return deps.Guild.SubmitAsync(HallOfHeroesClient.NewSubmissionId(), png);
            }
            catch (Exception error)
            {
                return Task.FromException<HallOfHeroesSubmitResult>(error);
            }
        }

        /// <summary>
        /// Called only for a non-null upload that did not yield a successful result.
        /// </summary>
        static string DescribeUpload(Task<HallOfHeroesSubmitResult> upload)
        {
            if (!upload.IsCompleted)
            {
                return "timed out";
            }
            if (upload.IsFaulted)
            {
                return upload.Exception?.GetBaseException().Message;
            }
            // Reached only for a completed, non-faulted task; a cancelled one is named before
            // Result is read, so Result does not throw here.
            return upload.IsCanceled ? "cancelled" : upload.Result?.Status ?? "no answer";
        }

        Func<long, HallOfHeroesStoneContent> WallFor(HallOfHeroesEnding ending,
            HallOfHeroesSubmitResult guild, long stone, Texture drawing, string caption)
        {
            switch (ending)
            {
                case HallOfHeroesEnding.PanBackThroughLocalWall:
                    return LocalWall(stone, drawing, caption);
                case HallOfHeroesEnding.GuildWall:
                    return GuildWall(guild, drawing, caption);
                default:
                    return OwnStoneOnly(stone, drawing, caption);
            }
        }

        /// <summary>
        /// Only the party's own stone has content; every other number is drawn empty.
        /// </summary>
        static Func<long, HallOfHeroesStoneContent> OwnStoneOnly(long stone, Texture drawing, string caption)
        {
            return number => number == stone
                ? new HallOfHeroesStoneContent(number, drawing, caption)
                : new HallOfHeroesStoneContent(number, null, null);
        }

        Func<long, HallOfHeroesStoneContent> GuildWall(HallOfHeroesSubmitResult guild,
            Texture drawing, string caption)
        {
            // Neighbors are read nearest first: index 0 is the stone just below the party's.
            var neighbors = guild.Neighbors ?? new List<HallOfHeroesNeighbor>();
            return number =>
            {
                if (number == guild.Stone)
                {
                    return new HallOfHeroesStoneContent(number, drawing, caption);
                }
                // With the Guild stone at 50, number 48 gives offset 1 and so neighbors[1].
                // Numbers above 50 or past the list come out empty.
                var offset = guild.Stone - 1 - number;
                if (offset >= 0 && offset < neighbors.Count)
                {
                    var neighbor = neighbors[(int)offset];
                    // The content carries the neighbor's own stone number, and the drawing is
                    // requested anew on each ask.
                    return new HallOfHeroesStoneContent(neighbor.Stone,
                        deps.NeighborDrawing(neighbor.Url), null);
                }
                return new HallOfHeroesStoneContent(number, null, null);
            };
        }

        /// <summary>
        /// The earlier stones on this machine's own wall; the three just before the new stone
        /// start loading at once.
        /// </summary>
        Func<long, HallOfHeroesStoneContent> LocalWall(long stone, Texture drawing, string caption)
        {
            // Only stones below the new one are kept, each paired with its names joined once for
            // the caption.
            var earlier = deps.LocalWall.Stones.Where(entry => entry.number < stone)
                .ToDictionary(entry => (long)entry.number,
                    entry => (entry, names: string.Join(", ", entry.names ?? new List<string>())));
            // For stone 7 this preloads 6, 5 and 4; numbers with no entry are skipped.
            for (var number = stone - 1; number >= stone - 3; number--)
            {
                if (earlier.TryGetValue(number, out var record))
                {
                    LocalDrawing(record.entry);
                }
            }
            return number =>
            {
                if (number == stone)
                {
                    return new HallOfHeroesStoneContent(number, drawing, caption);
                }
                if (earlier.TryGetValue(number, out var record))
                {
                    return new HallOfHeroesStoneContent(number,
                        LocalDrawing(record.entry), record.names);
                }
                return new HallOfHeroesStoneContent(number, null, null);
            };
        }

        /// <summary>
        /// The drawing for a stone on this machine's own wall: loaded from disk the first time it
        /// is asked for, kept while it is among the most recently asked, then let go.
        /// </summary>
        Texture LocalDrawing(HallOfHeroesLocalStone entry)
        {
            var ask = ++localDrawingAsks;
            if (localDrawings.TryGetValue(entry.number, out var known))
            {
                localDrawings[entry.number] = (known.drawing, ask);
                return known.drawing;
            }

            // Evicting before inserting keeps the cache at no more than LocalDrawingsKept entries.
            if (localDrawings.Count >= LocalDrawingsKept)
            {
                ReleaseLeastRecentLocalDrawing();
            }
            // The null placeholder is inserted before loading starts, so the callback can tell
            // that this slot is still waiting.
            localDrawings[entry.number] = (null, ask);

            var path = deps.LocalWall.PngPath(entry);
            if (path == null)
            {
                return null;
            }
            var number = entry.number;
            // The callback may run now or later. If the slot was evicted or already filled by
            // then, the new texture is released instead of being kept.
            deps.Presenter.LoadDrawingFile(path, drawing =>
            {
                if (localDrawings.TryGetValue(number, out var slot) && slot.drawing == null)
                {
                    localDrawings[number] = (drawing, slot.lastAsk);
                }
                else
                {
                    deps.Presenter.ReleaseDrawing(drawing);
                }
            });
            // Returns the texture only if the load finished synchronously; otherwise it is null
            // until a later ask finds it.
            return localDrawings.TryGetValue(number, out var current) ? current.drawing : null;
        }

        /// <summary>
        /// Scans for the smallest lastAsk. A still-pending slot releases a null drawing, and its
        /// late texture is then released by the load callback.
        /// </summary>
        void ReleaseLeastRecentLocalDrawing()
        {
            var coldest = 0;
            var coldestAsk = long.MaxValue;
            foreach (var entry in localDrawings)
            {
                if (entry.Value.lastAsk < coldestAsk)
                {
                    coldest = entry.Key;
                    coldestAsk = entry.Value.lastAsk;
                }
            }
            deps.Presenter.ReleaseDrawing(localDrawings[coldest].drawing);
            localDrawings.Remove(coldest);
        }

        /// <summary>
        /// Turns each line key into a ScriptedLine with no parameters.
        /// </summary>
        static List<ScriptedLine> Lines(IEnumerable<string> keys)
        {
            return keys.Select(key => ScriptedLine.FromKey(key)).ToList();
        }
    }
}
