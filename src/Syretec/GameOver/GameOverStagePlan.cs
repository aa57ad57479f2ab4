using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.HostUi;
using UnityEngine;

namespace Syretec.GameOver
{
    // The Game Over stage laid out in design-sized rects: the answer book and its prompt card, the optional wishlist splash, the credits board, the top answers, the players' podium spots and the winner's crown stars.
    public sealed class GameOverStagePlan
    {
        public const float SpineTab = 51f;

        // The book's bottom edge, measured from the bottom of the stage.
        public const float BookTop = 104f;

        // The credits board.
        public const float CreditsWidth = 452f;
        public const float CreditsFromCentre = 400f; // its left edge at stage centre plus this
        public const float CreditsBottom = 976f;
        public const float CreditsMinHeight = 400f;   // the board shows only when it gets at least this height

        // The top answers.
        public const float TopAnswersHeight = 320f;
        public const float AnswerCardWidth = 600f; // the answer card's design width; TopAnswerCardScale derives from it
        public static readonly Vector2 TopAnswerCardCentre = new Vector2(0f, -212f);

        // The wishlist splash, laid at this fraction of its design size.
        public static readonly Vector2 WishlistSize = new Vector2(1100f, 180f);
        public const float WishlistScale = 0.94f;
        public const float WishlistTop = 64f;   // its edge from the bottom of the design stage
        public const float CompactBookDrop = 58f; // beside the splash the book is smaller and sits this far past it
        public static readonly Vector2 BookSize = new Vector2(548f, 460f);
        public static readonly Vector2 CompactBookSize = new Vector2(548f, 374f);

        // The podium columns: each later rank steps back by its rank step.
        public static readonly float[] RankSteps = { 0f, 90f, 120f, 140f, 160f }; // per rank (sixth on, the last step again)
        public const float Headroom = 230f;
        public const float FigureReach = 64f;
        public const float HeadHalfWidth = 78f, HeadHeight = 150f;
        public const float PlateDepth = 100f;
        public const float Clearance = 24f;     // between figures, plates, book and boards
        public const float WinnerTopFromBottom = 300f;

        public const float FlankScale = 0.9f;
        public const float FullPartyFlankScale = 0.842f;
        public const int FullParty = 7;
        public const float FlankPitch = 212f;
        public const float FullPartyFlankPitch = 188f;
        public const float DemoWinnerScale = 0.92f;
        public const float DemoFlankScale = 0.8f;
        public const float DemoFlankPitch = 190f;
        public const float ColumnWidth = 220f;

        // The prompt card beside the book's outer edge.
        public const float PromptReach = 56f;
        public const float PromptOverlap = 16f;

        public const float BannerRise = 50f;    // the band above the book kept clear of crown stars
        public const float BannerReach = 40f;   // that band's reach past each side of the book
        public const float StarClearance = 6f;  // a crown star's clearance from the head, the blocked rects and the other stars
        public const float IdleRise = 12f;

        public Rect Book { get; private set; }
        public Rect Prompt { get; private set; }

        public bool CompactBook { get; private set; }

        public bool CreditsShown { get; private set; }
        public Rect Credits { get; private set; }

        public bool TopAnswersShown { get; private set; }
        public Rect TopAnswers { get; private set; }

        public Rect Wishlist { get; private set; }
        public bool Fits { get; private set; } = true;
        public IReadOnlyList<Vector3> Crown { get; private set; } = new List<Vector3>(); // x, y and the star's size

        public bool StickerHidden { get; private set; }
        // The answer card's scale: the top answers' width on the design stage over the card's design width.
        public static float TopAnswerCardScale =>
            TopAnswersRect(TvStage, BookRect(TvStage, false), BookTop).width / AnswerCardWidth;
        static readonly Vector2 TvStage = new Vector2(1920f, 1080f); // the design stage the rects here are measured in
        public static readonly Vector2 PromptSize = new Vector2(206f, 64f);

        public static readonly float[] CrownSizes = { 60f, 46f, 52f, 42f };
        public static readonly float[] CrownAngles = { 200f, 240f, 300f, 340f };
        public static readonly Vector2 CrownReach = new Vector2(30f, 26f);
        static readonly float[] CrownSweep = { 0f, 8f, -8f, 16f, -16f, 24f, -24f, 32f, -32f, 40f, -40f };
        static readonly float[] CrownRadii = { 1f, 1.12f, 1.24f };

        public GameOverStagePlan()
        {
        }

        public static Rect TitleSafe(Vector2 stage)
        {
            // Five percent in from each side: on 1920×1080 the area runs from 96 to 1824 across
            // and from 54 to 1026 down.
            return Rect.MinMaxRect(stage.x * 0.05f, stage.y * 0.05f, stage.x * 0.95f, stage.y * 0.95f);
        }

        public static Rect BookRect(Vector2 stage, bool demo)
        {
            var size = demo ? CompactBookSize : BookSize;
            // Beside the splash the book starts at 64 + 180 × 0.94 + 58 = 291.2.
            float bottom = demo ? WishlistTop + WishlistSize.y * WishlistScale + CompactBookDrop : BookTop;
            return new Rect((stage.x - size.x) / 2f, bottom, size.x, size.y);
        }

        public static float WinnerTop(Vector2 stage, bool demo, float headroom)
        {
            // On 1920×1080 without the splash, the book ends at 104 + 460 = 564. Adding 24 + 230 +
            // 12 gives 830, which beats 1080 − 300 = 780.
            return Mathf.Max(stage.y - WinnerTopFromBottom, BookRect(stage, demo).yMax + Clearance + headroom + IdleRise);
        }

        // Each player's podium spot: the best score in the middle, the others alternating left and right, each rank stepped back.
        public static PodiumSpot[] Podium(IReadOnlyList<int> scores, Vector2 stage, bool demo = false, float winnerHeadroom = Headroom)
        {
            int count = scores?.Count ?? 0;
            var spots = new PodiumSpot[count];
            if (count == 0) return spots;
            // Players ranked by score, highest first; equal scores keep their input order, so the
            // earlier player takes the middle.
            int[] ranked = Enumerable.Range(0, count).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();
            // The winner counts as sole only when the top score strictly beats the second. On a
            // tie for first, the middle figure drops to the flank scale.
            bool soleWinner = count == 1 || scores[ranked[0]] > scores[ranked[1]];
            bool fullParty = count >= FullParty;
            float flankScale = demo ? DemoFlankScale : fullParty ? FullPartyFlankScale : FlankScale;
            float pitch = demo ? DemoFlankPitch : fullParty ? FullPartyFlankPitch : FlankPitch;
            float winnerScale = soleWinner ? (demo ? DemoWinnerScale : 1f) : flankScale;
            float winnerTop = WinnerTop(stage, demo, winnerHeadroom * winnerScale);
            float floor = Mathf.Max(winnerTop, stage.y * 0.95f - PlateDepth * flankScale);
            // Ranks are shared on ties: scores {5, 5, 3} give ranks 1, 1 and 3. This gives the
            // lowest rank, whose step sets the squeeze.
            int lastRank = 1 + scores.Count(s => s > scores[ranked[count - 1]]);
            float lastStep = RankSteps[Mathf.Min(lastRank - 1, RankSteps.Length - 1)];
            // Scales every step so the lowest rank's top lands no further than the floor. When
            // everyone ties, the last step is 0 and the steps are left unscaled.
            float squeeze = lastStep > 0f ? Mathf.Clamp01((floor - winnerTop) / lastStep) : 1f;
            int middle = count / 2;
            float centre = stage.x / 2f;
            for (int m = 0; m < count; m++)
            {
                int player = ranked[m];
                // Ranks alternate left, right, left…: m = 1 and 2 form pair 1, m = 3 and 4 form
                // pair 2.
                int side = m == 0 ? 0 : m % 2 == 1 ? -1 : 1;
                int pair = (m + 1) / 2;
                float scale = m == 0 ? winnerScale : flankScale;
                // The first pair is pushed out by half the winner's extra width. With a sole
                // winner at 1 and flanks at 0.9, that is 0.1 × 220 / 2 = 11, so pair 1 sits 223
                // from centre.
                float x = centre + side * ((winnerScale - flankScale) * ColumnWidth / 2f + pair * pitch);
                int rank = 1 + scores.Count(s => s > scores[player]);
                float top = Mathf.Min(floor, winnerTop + squeeze * RankSteps[Mathf.Min(rank - 1, RankSteps.Length - 1)]);
                // The column index counts from the left: five players give columns 2, 1, 3, 0, 4
                // in rank order. Spots are stored by player index, not by rank.
                spots[player] = new PodiumSpot(middle + side * pair, rank, x, top, scale);
            }
            return spots;
        }

        public static List<Vector3> CrownSpots(Rect head, IReadOnlyList<Rect> blocked, Rect safe)
        {
            var spots = new List<Vector3>();
            var centre = head.center;
            var reach = head.size / 2f + CrownReach;
            for (int ring = 0; ring < CrownAngles.Length; ring++)
            {
                float size = CrownSizes[ring];
                Vector3? spot = null;
                foreach (float sweep in CrownSweep)
                {
                    // Each angle offset tries all three radii before moving to the next offset.
                    // The first clear spot wins.
                    foreach (float radius in CrownRadii) // sweep first, then out
                    {
                        float angle = (CrownAngles[ring] + sweep) * Mathf.Deg2Rad;
                        var at = new Vector2(centre.x + reach.x * radius * Mathf.Cos(angle),
                                             centre.y + reach.y * radius * Mathf.Sin(angle));
                        if (StarClear(at, size, head, blocked, safe, spots)) { spot = new Vector3(at.x, at.y, size); break; }
                    }
                    if (spot != null) break;
                }
                if (spot != null) spots.Add(spot.Value); // a ring that finds no clear angle leaves its star out
            }
            return spots;
        }

        static bool StarClear(Vector2 at, float size, Rect head, IReadOnlyList<Rect> blocked, Rect safe, List<Vector3> placed)
        {
            // A star's box is 0.84 of its size across, so its points may overlap a neighbour a
            // little.
            var half = size * 0.42f;
            var rect = Rect.MinMaxRect(at.x - half, at.y - half, at.x + half, at.y + half);
            if (rect.xMin < safe.xMin || rect.yMin < safe.yMin || rect.xMax > safe.xMax || rect.yMax > safe.yMax) return false;
            if (StageRects.Grow(head, StarClearance).Overlaps(rect)) return false;
            foreach (var r in blocked) if (StageRects.Grow(r, StarClearance).Overlaps(rect)) return false;
            foreach (var p in placed)
            {
                float gap = half + p.z * 0.42f + StarClearance;
                // Placed stars are checked against each other as circles, not as boxes.
                if ((new Vector2(p.x, p.y) - at).sqrMagnitude < gap * gap) return false;
            }
            return true;
        }
        public static GameOverStagePlan Fit(IReadOnlyList<PodiumColumn> columns, Vector2 stage, bool wishlist, int winner = -1, Rect sticker = default, bool topAnswers = false)
        {
            columns ??= new List<PodiumColumn>();
            var safe = TitleSafe(stage);
            var plan = new GameOverStagePlan { CompactBook = wishlist };

            plan.Book = BookRect(stage, wishlist);
            // The prompt's right edge reaches 56 past the book's right edge, and the prompt
            // overlaps the book's top by 16.
            plan.Prompt = new Rect(plan.Book.xMax + PromptReach - PromptSize.x, plan.Book.yMax - PromptOverlap, PromptSize.x, PromptSize.y);
            if (wishlist)
            {
                var size = WishlistSize * WishlistScale;
                plan.Wishlist = new Rect((stage.x - size.x) / 2f, WishlistTop, size.x, size.y);
            }
            foreach (var c in columns)
                if (c.Kept.Overlaps(plan.Book) || c.Kept.Overlaps(plan.Prompt)) plan.Fits = false;

            // The credits board: right of the stage centre, from the book's edge to the floor the figures under it leave.
            float top = plan.Book.yMin + (wishlist ? 8f : 0f), left = stage.x / 2f + CreditsFromCentre;
            // The floor is taken from the figures under the board's horizontal reach, plus
            // clearance.
            float floor = Floor(left, left + CreditsWidth, stage, safe, columns);
            // When the height falls short, Credits is left at its default.
            plan.CreditsShown = floor - top >= CreditsMinHeight;
            plan.Credits = plan.CreditsShown ? Rect.MinMaxRect(left, top, left + CreditsWidth, floor) : default;

            // The top answers: left of the book, shown only when asked for and when there is room.
            var answers = TopAnswersRect(stage, plan.Book, top);
            // Uses the same floor rule as the credits, across the top answers' own width.
            plan.TopAnswersShown = topAnswers && Floor(answers.xMin, answers.xMax, stage, safe, columns) - top >= TopAnswersHeight;
            plan.TopAnswers = plan.TopAnswersShown ? answers : default;

            // The sticker hides where it would overlap a figure or the shown top answers.
            plan.StickerHidden = sticker.width > 0f && (columns.Any(c => StageRects.Grow(c.Figure, Clearance).Overlaps(sticker))
                || (plan.TopAnswersShown && plan.TopAnswers.Overlaps(sticker)));

            // Crown spots for the winner, clear of the rivals' figures, every plate, the book's band, the prompt and the shown boards.
            if (winner >= 0 && winner < columns.Count)
            {
                var blocked = new List<Rect>();
                for (int i = 0; i < columns.Count; i++)
                {
                    if (i != winner) blocked.Add(columns[i].Figure); // no crown on a rival
                    // Every plate blocks stars, including the winner's own.
                    blocked.Add(Rect.MinMaxRect(columns[i].Left, columns[i].Top, columns[i].Right, columns[i].PlateBottom));
                }
                // The book is widened by 40 on each side and extended by 50 past its start edge.
                blocked.Add(Rect.MinMaxRect(plan.Book.xMin - BannerReach, plan.Book.yMin - BannerRise, plan.Book.xMax + BannerReach, plan.Book.yMax));
                blocked.Add(plan.Prompt);
                if (plan.CreditsShown) blocked.Add(plan.Credits);
                if (plan.TopAnswersShown) blocked.Add(plan.TopAnswers);
                if (wishlist) blocked.Add(plan.Wishlist);
                if (sticker.width > 0f && !plan.StickerHidden) blocked.Add(sticker);
                plan.Crown = CrownSpots(columns[winner].Head, blocked, safe);
            }
            return plan;
        }

        static float Floor(float left, float right, Vector2 stage, Rect safe, IReadOnlyList<PodiumColumn> columns)
        {
            // Starts from the lower of two limits: BookTop from the stage edge, or the title-safe
            // edge.
            float floor = Mathf.Min(stage.y - BookTop, safe.yMax);
            foreach (var c in columns) // every figure under the board's reach
            {
                var r = c.Figure;
                // Only figures within Clearance of the span lower the floor, to Clearance short of
                // their head.
                if (r.xMax > left - Clearance && r.xMin < right + Clearance) floor = Mathf.Min(floor, c.HeadTop - Clearance);
            }
            return floor;
        }

        // From the title-safe left edge to the book's left edge, TopAnswersHeight high.
        public static Rect TopAnswersRect(Vector2 stage, Rect book, float top)
        {
            var safe = TitleSafe(stage);
            return Rect.MinMaxRect(safe.xMin, top, book.xMin - Clearance, top + TopAnswersHeight);
        }
    }
}
