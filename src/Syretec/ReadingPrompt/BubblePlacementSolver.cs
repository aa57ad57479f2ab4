using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>A solve's answer: the placement, or null with the reason the line stays on its capsule.</summary>
    public readonly struct BubbleSolution
    {
        public BubbleSolution(BubblePlacement placement, BubbleFallbackReason reason)
        {
            Placement = placement;
            Reason = reason;
        }

        public BubblePlacement Placement { get; }
        public BubbleFallbackReason Reason { get; }
    }

    /// <summary>
    /// Finds where a spoken line's bubble stands (canvas units, y down). The rule: every fit of the
    /// words (<see cref="PromptCapsuleBlock.BubbleOptionsFor"/>, narrowest column first) is tried in
    /// each slot around the speaker's head, in the style's order (beside: toward the stage's middle,
    /// away from it, above; over the head: above first), and the first paper that
    /// <list type="bullet">
    /// <item>lies inside the safe area (slid sideways to fit, never up or down),</item>
    /// <item>stays below the page (when the page always shows) and the turn bookmark,</item>
    /// <item>covers no head on the stage, its own speaker's included, and</item>
    /// <item>covers none of the stage's keep-clear rects (when crowding, only their inner half counts),</item>
    /// </list>
    /// and whose tail reaches the mouth within the longest tail art, wins. With none, the line is
    /// typed into its capsule (<see cref="BubbleFallbackReason.NoRoomUnderFinalPage"/>).
    /// </summary>
    public static class BubblePlacementSolver
    {
        /// <summary>The air between the paper and the head it speaks from.</summary>
        public const float HeadGap = 24f;

        /// <summary>The air kept below the page and the bookmark.</summary>
        public const float PageAir = 16f;

        /// <summary>The shortest tail drawn.</summary>
        public const float MinTail = 40f;

        public static BubbleSolution Solve(PromptPage page, PromptCapsuleBlock capsule, PromptStageSpeaker speaker,
            PromptStage stage, Rect? bookmark, PromptPageMode mode, bool crowd = false,
            BubbleStyle style = BubbleStyle.Beside)
        {
            if (capsule == null || speaker == null || stage == null)
            {
                return new BubbleSolution(null, BubbleFallbackReason.NoRoomUnderFinalPage);
            }

            Rect safe = PromptGeometry.SafeArea(stage.CanvasHeight);
            // Nothing stands above this line: the page's foot (when it always shows) and the bookmark's.
            float ceiling = safe.yMin;
            if (mode == PromptPageMode.Always && page != null) ceiling = Mathf.Max(ceiling, page.Bottom + PageAir);
            if (bookmark.HasValue) ceiling = Mathf.Max(ceiling, bookmark.Value.yMax + PageAir);

            var blockers = new List<Rect>();
            foreach (PromptStageSpeaker other in stage.Characters)
            {
                if (other != null) blockers.Add(other.DrawnHead);
            }
            if (stage.Characters.Count == 0 || stage.Find(speaker.Id) == null) blockers.Add(speaker.DrawnHead);
            foreach (Rect keep in stage.KeepClear)
            {
                blockers.Add(crowd ? Shrunk(keep, 0.5f) : keep);
            }

            float ribbonWidth = capsule.RibbonWidth;
            foreach (PromptBubbleText text in capsule.BubbleOptionsFor(style))
            {
                foreach (BubbleSlot slot in SlotsFor(style))
                {
                    if (!TryPaper(text, slot, speaker, safe, ceiling, out Rect paper)) continue;
                    if (Covers(paper, blockers)) continue;

                    BubbleTail tail = TailFor(paper, speaker.Mouth);
                    if (tail.Length > BubbleTail.ArtLengths[BubbleTail.ArtLengths.Length - 1]) continue;

                    Rect ribbon = ribbonWidth > 0f
                        ? new Rect(speaker.Side == PromptSide.Left ? paper.xMin + PromptPageLayout.RibbonEdge : paper.xMax - PromptPageLayout.RibbonEdge - ribbonWidth,
                            paper.yMax - PromptPageLayout.RibbonCover * PromptPageLayout.RibbonHeight,
                            ribbonWidth, PromptPageLayout.RibbonHeight)
                        : new Rect(paper.xMin, paper.yMax, 0f, 0f);
                    if (ribbon.width > 0f && (ribbon.yMax > safe.yMax || Covers(ribbon, blockers))) continue;

                    return new BubbleSolution(
                        new BubblePlacement(capsule, text, speaker.Id, slot, style, paper, tail, ribbon, speaker.Mouth),
                        BubbleFallbackReason.None);
                }
            }

            return new BubbleSolution(null, BubbleFallbackReason.NoRoomUnderFinalPage);
        }

        /// <summary>The slots a style tries, in order.</summary>
        public static IReadOnlyList<BubbleSlot> SlotsFor(BubbleStyle style)
        {
            switch (style)
            {
                case BubbleStyle.OverHead: return new[] { BubbleSlot.Above, BubbleSlot.Toward, BubbleSlot.Away };
                case BubbleStyle.FirstPerson: return new[] { BubbleSlot.Above, BubbleSlot.Below };
                default: return new[] { BubbleSlot.Toward, BubbleSlot.Away, BubbleSlot.Above };
            }
        }

        /// <summary>The paper for one fit in one slot, slid sideways into the safe area; false when it cannot stand there.</summary>
        static bool TryPaper(PromptBubbleText text, BubbleSlot slot, PromptStageSpeaker speaker, Rect safe, float ceiling, out Rect paper)
        {
            Rect head = speaker.DrawnHead;
            float w = text.PaperWidth, h = text.PaperHeight;
            // Toward the middle of the stage is right for a speaker on the left.
            bool towardRight = speaker.Side == PromptSide.Left;
            float x, y;
            switch (slot)
            {
                case BubbleSlot.Toward:
                case BubbleSlot.Away:
                    bool right = slot == BubbleSlot.Toward ? towardRight : !towardRight;
                    x = right ? head.xMax + HeadGap + MinTail : head.xMin - HeadGap - MinTail - w;
                    y = head.center.y - h / 2f;
                    break;
                case BubbleSlot.Below:
                case BubbleSlot.Under:
                    x = head.center.x - w / 2f;
                    y = head.yMax + HeadGap + MinTail;
                    break;
                default:
                    x = head.center.x - w / 2f;
                    y = head.yMin - HeadGap - MinTail - h;
                    break;
            }

            // Above and below slide sideways to fit; beside slots may not cross over the head.
            float minX = safe.xMin, maxX = safe.xMax - w;
            if (slot == BubbleSlot.Above || slot == BubbleSlot.Below || slot == BubbleSlot.Under) x = Mathf.Clamp(x, minX, Mathf.Max(minX, maxX));
            paper = new Rect(x, y, w, h);
            return paper.xMin >= safe.xMin - 0.5f && paper.xMax <= safe.xMax + 0.5f
                   && paper.yMin >= Mathf.Max(safe.yMin, ceiling) - 0.5f && paper.yMax <= safe.yMax + 0.5f;
        }

        /// <summary>From the paper's edge point nearest the mouth, to the mouth.</summary>
        internal static BubbleTail TailFor(Rect paper, Vector2 mouth)
        {
            var root = new Vector2(Mathf.Clamp(mouth.x, paper.xMin + 20f, paper.xMax - 20f), Mathf.Clamp(mouth.y, paper.yMin, paper.yMax));
            // A mouth beside the paper takes the tail from the side; otherwise from the top or foot.
            if (mouth.y > paper.yMin && mouth.y < paper.yMax)
            {
                root.x = mouth.x < paper.center.x ? paper.xMin : paper.xMax;
                root.y = Mathf.Clamp(mouth.y, paper.yMin + 20f, paper.yMax - 20f);
            }
            else
            {
                root.y = mouth.y >= paper.yMax ? paper.yMax : paper.yMin;
            }
            return new BubbleTail(root, mouth);
        }

        internal static bool Covers(Rect r, IReadOnlyList<Rect> blockers)
        {
            foreach (Rect b in blockers)
            {
                if (b.width > 0f && b.height > 0f && r.Overlaps(b)) return true;
            }
            return false;
        }

        static Rect Shrunk(Rect r, float share)
        {
            float dx = r.width * (1f - share) / 2f, dy = r.height * (1f - share) / 2f;
            return Rect.MinMaxRect(r.xMin + dx, r.yMin + dy, r.xMax - dx, r.yMax - dy);
        }
    }
}
