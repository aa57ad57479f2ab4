using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>The page height once a line has entered.</summary>
    public readonly struct PromptGrowthStep
    {
        public PromptGrowthStep(int line, float height) { Line = line; Height = height; }
        public int Line { get; }
        public float Height { get; }
    }

    /// <summary>
    /// The laid-out, placed page: every block packed and every balloon assigned.
    /// </summary>
    public sealed class PromptMessagePlan
    {
        public PromptLinePlan Lines { get; }
        public PromptPage Page { get; }
        public IReadOnlyDictionary<int, BubblePlacement> Bubbles { get; }
        public IReadOnlyList<PromptGrowthStep> Growth { get; }
        public Rect? Bookmark { get; }
        public float CanvasHeight { get; }
        /// <summary>What shows while this line speaks.</summary>
        public BubbleFlight FlightOf(BubblePlacement bubble, bool voiced) => new BubbleFlight(
            bubble, bubble.Hold(voiced), PromptGeometry.SafeArea(CanvasHeight),
            Bookmark?.height, Page.BottomWhileSpeaking(bubble.Line), Page.BottomWhileSpeaking(bubble.Line + 1));

        public PromptPageMode Mode { get; }
        /// <summary>
        /// Whether the page shows: always in <see cref="PromptPageMode.Always"/>, otherwise only when a
        /// non-empty line is not spoken by a figure on stage.
        /// </summary>
        public bool ShowsPage { get; }
        public bool Pageless => Mode == PromptPageMode.WhenNeeded;
        /// <summary>
        /// How the balloons read. A pageless line's words float over the figure's own head.
        /// </summary>
        public BubbleStyle Style => StyleOf(Mode);
        /// <summary>The treatment a mode commits the page to.</summary>
        public static BubbleStyle StyleOf(PromptPageMode mode)
            => mode == PromptPageMode.WhenNeeded ? BubbleStyle.OverHead : BubbleStyle.Beside;

        internal PromptMessagePlan(PromptLinePlan lines, PromptPage page,
            IReadOnlyDictionary<int, BubblePlacement> bubbles, IReadOnlyList<PromptGrowthStep> growth,
            Rect? bookmark, float canvasHeight, PromptPageMode mode = PromptPageMode.Always)
        {
            CanvasHeight = canvasHeight;
            Lines = lines; Page = page; Bubbles = bubbles; Growth = growth; Bookmark = bookmark;
            Mode = mode;
            // Decided once at construction from the line roles, so it does not follow later
            // changes to the mode.
            ShowsPage = mode == PromptPageMode.Always || NeedsPage(lines);
        }

        public BubblePlacement BubbleOf(int line) => Bubbles.TryGetValue(line, out var b) ? b : null;

        /// <summary>
        /// Re-solves one line's bubble against the final stage without rebuilding the page.
        /// </summary>
        public BubblePlacement Resolve(int line, PromptStage stage)
        {
            // Out-of-range indices, lines without a capsule and speakers not on the given stage
            // all yield null instead of throwing.
            if (line < 0 || line >= Lines.Count) return null;
            var capsule = Page.CapsuleOf(line);
            var speaker = stage?.Find(Lines[line].SpeakerId);
            if (capsule == null || speaker == null) return null;
            return BubblePlacementSolver.Solve(Page, capsule, speaker, stage, Bookmark, Mode, style: Style).Placement;
        }

        private static bool NeedsPage(PromptLinePlan lines)
        {
            foreach (PromptPlannedLine line in lines.Lines)
                if (!line.IsEmpty && line.Role != PromptLineRole.OnStage) return true;
            return false;
        }
    }

    /// <summary>
    /// Translates planned lines and a <see cref="PromptStage"/> into a <see cref="PromptMessagePlan"/>.
    /// </summary>
    public static class PromptMessagePlanner
    {
        /// <summary>
        /// The log line for a speaking line that has no bubble slot under the final page and is typed
        /// into its capsule instead. Pure: string composition only.
        /// </summary>
        public static string FallbackLog(PromptPlannedLine line, PromptPage page)
        {
            // A null separator array splits on any whitespace; empty entries are dropped so runs
            // of spaces do not inflate the count.
            int words = line.Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[PromptBubble] fallback: {0} line {1} ({2} words) has no bubble slot under the final page (bottom y {3:0}); typed into its capsule",
                line.Identity?.CharacterId.ToString() ?? line.SpeakerId, line.Index, words, page.Bottom);
        }

        /// <summary>
        /// Plans the whole page and every speaking balloon. <paramref name="bookmarkHeight"/> reserves the
        /// turn bookmark's span under the page; <paramref name="mode"/> is carried into the solver.
        /// </summary>
        public static PromptMessagePlan Plan(PromptLinePlan lines, PromptStage stage, ITextMeasurer measurer,
            PromptHeightPolicy policy, float? bookmarkHeight, PromptPageMode mode = PromptPageMode.Always)
        {
            // The page is laid out before any balloon is solved, because the bookmark and every
            // placement are measured against its final bottom.
            var page = PromptPageLayout.Lay(lines, measurer, policy, stage.CanvasHeight);
            var bookmark = bookmarkHeight.HasValue
                ? (Rect?)TurnBookmarkLayout.RectUnder(page.Bottom, bookmarkHeight.Value) : null;

            var bubbles = new Dictionary<int, BubblePlacement>();
            var bodyLines = new Dictionary<int, int>();
            foreach (var line in lines.Lines)
            {
                // Only non-empty on-stage lines get balloons; narration and off-stage lines stay
                // in their capsules.
                if (line.Role != PromptLineRole.OnStage || line.IsEmpty) continue;

                var capsule = page.CapsuleOf(line.Index);
                var speaker = stage.Find(line.SpeakerId);
                // A line whose speaker has left the stage or whose capsule was not laid out gets
                // no balloon and no body line count.
                if (capsule == null || speaker == null) continue;

                var sol = BubblePlacementSolver.Solve(page, capsule, speaker, stage, bookmark, mode,
                    style: PromptMessagePlan.StyleOf(mode));
                if (sol.Placement == null) continue;

                bubbles[line.Index] = sol.Placement;
                // The balloon's row count is recorded per line so the line plan carries how many
                // rows each balloon body takes.
                bodyLines[line.Index] = sol.Placement.Text.Count;
            }

            return new PromptMessagePlan(lines.WithBubbles(bodyLines), page, bubbles,
                page.GrowthSchedule(), bookmark, stage.CanvasHeight, mode);
        }
    }
}
