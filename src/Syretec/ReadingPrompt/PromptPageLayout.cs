using System;
using System.Collections.Generic;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.ReadingPrompt {
    /// <summary>
    /// The page composition. The font size comes from the growth ladder first, then the step-down ladder,
    /// then a walk down to <see cref="LeastSize"/>. At each size the narration paragraphs and capsules are
    /// laid into blocks, and the page height follows from the measured content.
    /// </summary>
    public static partial class PromptPageLayout {
        /// <summary>The floor, in glyph points.</summary>
        public const float Floor = 40f;

        /// <summary>The smallest size the walk reaches, and the size of an overfull page.</summary>
        public const float LeastSize = 28f;

        /// <summary>The narration line advance for latin text, as a fraction of the font size.</summary>
        public const float LeadingLatin = 1.17f;

        /// <summary>The CJK narration line advance.</summary>
        public const float LeadingCjk = 1.36f;

        /// <summary>The narration band's ascent and descent, as fractions of the font size.</summary>
        public const float NarrationAscent = 0.77f;
        public const float NarrationDescent = 0.22f;

        /// <summary>The ink's ascent and descent, as fractions of the font size.</summary>
        public const float InkAscent = 0.7f;
        public const float InkDescent = 0.225f;

        /// <summary>The CJK metrics, as fractions of the font size.</summary>
        public const float CjkCream = 0.3f;
        public const float CjkAscent = 0.88f;
        public const float CjkDescent = 0.12f;

        /// <summary>The gap between narration paragraphs, in em.</summary>
        public const float ParagraphGap = 0.5f;

        /// <summary>The vertical gap between two bodies.</summary>
        public const float BodyGap = 8f;

        /// <summary>The vertical gap where an overhang is involved.</summary>
        public const float OverhangGap = 8f;

        /// <summary>The clear below an overhang before the next narration, left and right of the page centre.</summary>
        public const float OverhangToNarrationLeft = 19f;
        public const float OverhangToNarrationRight = 10f;

        /// <summary>The capsule's rail top.</summary>
        public const float RailTop = 8.5f;

        /// <summary>The capsule's rail bottom.</summary>
        public const float RailBottom = 9f;

        /// <summary>The clear around the capsule's ink, in em.</summary>
        public const float CapsuleClear = 0.2625f;

        public const float EndPanel = 21f;
        public const float FarPad = 24f;

        public const float RingPad = 20f;
        public const float RingEdge = 14f;
        public const float RibbonEdge = 26f;
        public const float RibbonClear = 4f;

        public const float MedallionDiameter = 112f;
        public const float RingBodyShare = 0.875f;
        public const float SpikeShare = 0.12f;

        public const float RibbonCover = 0.27f;
        public const float RibbonHeight = 44f;

        /// <summary>The name's cap height as a fraction of <see cref="RibbonHeight"/>.</summary>
        public const float RibbonCap = 0.8f;

        /// <summary>The ribbon name's font size, its scale under the fallback face, and the extra side under it.</summary>
        public const float RibbonNameSize = 40f;
        public const float RibbonFallbackScale = 0.86f;
        public const float RibbonFallbackSide = 14f;

        /// <summary>The block's bottom pad, in em.</summary>
        public const float BottomPadEm = 0.25f;

        /// <summary>The growth ladder, tightest first.</summary>
        public static readonly float[] Ladder = { 44, Floor };

        /// <summary>The step-down ladder below the floor.</summary>
        public static readonly float[] StepDown = { 39, 38, 37, 36 };

        /// <summary>
        /// Picks the page's size: the first growth rung that fits the comfort area, the floor when it fits
        /// the ceiling, a step-down rung that fits the ceiling, then any size down to <see cref="LeastSize"/>
        /// that fits the safe area; otherwise the page is overfull at the least size.
        /// </summary>
        public static PromptPage Lay(
            PromptLinePlan plan, ITextMeasurer measurer, PromptHeightPolicy policy, float canvasHeight = 1080f) {
            bool cjk = false;
            foreach (var line in plan.Lines) cjk |= VoteCombatScriptFont.HasCjk(line.Text);
            // The page bottom is never checked below 310, so a tiny canvas still allows a minimal
            // page.
            float entry = 310f;
            float comfort = Math.Max(PromptGeometry.ComfortBottom(canvasHeight), entry);
            // Under the compact policy the ceiling equals the comfort area, so the capacity passes
            // test the same limit as the comfort pass.
            float ceiling = policy == PromptHeightPolicy.Compact
                ? comfort
                : Math.Max(PromptGeometry.CeilingBottom(canvasHeight), entry);
            var trail = new List<(float Size, float Bottom)>();
            var bySize = new Dictionary<float, PromptPage>();
            // The layout depends on the size alone, so each size lays out at most once.
            PromptPage At(float size) {
                if (!bySize.TryGetValue(size, out var page)) bySize[size] = page = PageFor(plan, measurer, size, cjk);
                return page;
            }
            // Comfort pass: the growth ladder, tightest first — the first size whose page fits the
            // comfort area wins.
            foreach (var size in Ladder) {
                var page = At(size);
                trail.Add((size, page.Bottom));
                if (page.Bottom <= comfort) return Finish(page, PromptPageReason.Comfort, trail);
            }
            // Capacity pass 1: the floor against the ceiling.
            var grown = At(Floor);
            if (grown.Bottom <= ceiling) return Finish(grown, PromptPageReason.Grown, trail);
            // Capacity pass 2: down the step-down ladder.
            foreach (var size in StepDown) {
                var page = At(size);
                trail.Add((size, page.Bottom));
                if (page.Bottom <= ceiling) return Finish(page, PromptPageReason.Stepped, trail);
            }
            // Past the ceiling: walk down from the last rung against the safe area.
            var shelf = StepDown[StepDown.Length - 1];
            float safeLimit = PromptGeometry.SafeArea(canvasHeight).yMax;
            for (float size = shelf; size >= LeastSize; size--) {
                var page = At(size);
                if (size < shelf) trail.Add((size, page.Bottom));
                if (page.Bottom <= safeLimit) return Finish(page, PromptPageReason.PastCeiling, trail);
            }
            // An overfull page keeps the least size but its height is capped 12 below the safe
            // area's bottom.
            return Finish(At(LeastSize), PromptPageReason.Overfull, trail, safeLimit - 12f);
        }

        /// <summary>
        /// One name's ribbon width: its advance at the ribbon size (scaled down under the fallback face)
        /// plus the fixed wings, and a wider side under the fallback face.
        /// </summary>
        public static float RibbonWidth(string name, ITextMeasurer measurer) {
            if (string.IsNullOrEmpty(name)) return 0;
            bool fallback = measurer.UsesFallback(name, PromptFace.Ribbon);
            float scale = RibbonNameSize * (fallback ? RibbonFallbackScale : 1);
            // The 70.4 is the fixed wing width added to every non-empty name; an empty name has no
            // ribbon at all.
            return measurer.Advance(name, scale, PromptFace.Ribbon) + 70.4f + (fallback ? 2 * RibbonFallbackSide : 0);
        }

        /// <summary>
        /// The height of a capsule with rows of text at size f: rails plus one ink box plus a line
        /// advance for each extra row. For example, latin at 40 with 2 rows gives 8.5 + 58 + 9 +
        /// 46.8 = 122.3.
        /// </summary>
        public static float CapsuleHeight(float f, int rows, bool cjk) {
            float box = cjk ? (CjkAscent + CjkDescent) * f + 2 * CjkCream * f : (InkAscent + InkDescent) * f + 2 * CapsuleClear * f;
            return RailTop + box + RailBottom + (rows - 1) * (cjk ? LeadingCjk : LeadingLatin) * f;
        }

        /// <summary>
        /// The chosen page with its reason and trail; the height is capped by <paramref name="cap"/>.
        /// </summary>
        static PromptPage Finish(PromptPage page, PromptPageReason reason, List<(float Size, float Bottom)> trail, float cap = float.MaxValue) {
            // Only the height is capped; blocks, pads and content top keep the values they had at
            // the uncapped height.
            return new PromptPage(page.FontSize, reason, trail.ToArray(), Math.Min(page.Height, cap), page.TopPad, page.BottomPad,
                page.ContentHeight, page.ContentTop, page.Blocks, page.Cjk);
        }

        /// <summary>
        /// Composition at one size: the blocks, the top pad (deeper when the first block is a capsule whose
        /// ring rises), the bottom pad, and the page height, with the content centred in any spare room.
        /// </summary>
        static PromptPage PageFor(PromptLinePlan plan, ITextMeasurer measurer, float f, bool cjk) {
            var blocks = Measure(plan, measurer, f, cjk, out float contentHeight);
            float inset = 25f;
            float topPad = CjkCream * f;
            if (blocks.Count > 0) {
                // A leading capsule's ring rises above its box, so the pad grows with the rise;
                // narration instead subtracts the gap between the narration band's ascent and the
                // ink's ascent.
                topPad = blocks[0] is PromptCapsuleBlock capsule
                    ? Math.Max(CjkCream * f, 60f - inset + capsule.RingRise - 4f)
                    : Math.Max(CjkCream * f, 60f - inset - (NarrationAscent - InkAscent) * f);
            }
            float bottomPad = BottomPadEm * f;
            // The 13 and 33 are the fixed frame margins, and the page height is at least 298 even
            // when the content is short.
            float height = Math.Max(13f + topPad + contentHeight + bottomPad + 33f, 298f);
            float room = height - 13f - 33f - topPad - bottomPad;
            // Any spare room left by the 298 minimum is split evenly above and below the content.
            float contentTop = inset + topPad + Math.Max(0f, (room - contentHeight) / 2f);
            foreach (var block in blocks) block.Top = contentTop + block.ContentY;
            return new PromptPage(f, PromptPageReason.Comfort, Array.Empty<(float Size, float Bottom)>(), height, topPad, bottomPad,
                contentHeight, contentTop, blocks, cjk);
        }

        static List<PromptBlock> Measure(
            PromptLinePlan plan, ITextMeasurer measurer, float f, bool cjk, out float contentHeight) {
            float lead = f * (cjk ? LeadingCjk : LeadingLatin);
            float columnWidth = 1526f;
            var blocks = new List<PromptBlock>();
            var raw = new List<(float X0, float X1, float Bottom, Kind K)>();
            float? narrationBottom = null;
            bool first = true;
            foreach (var line in plan.Lines) {
                if (line.IsEmpty) continue;
                if (line.IsNarration) {
                    var paragraphs = PromptLineBreaker.Paragraphs(line.Text);
                    for (int pi = 0; pi < paragraphs.Count; pi++) {
                        var broken = PromptLineBreaker.FitTokens(PromptLineBreaker.Tokenize(paragraphs[pi]), measurer, f,
                            Math.Min(columnWidth, 1494f));
                        if (broken.Count == 0) continue;
                        // Only the first narration on the page, and only latin text, gets lead-in
                        // words; the count is clamped to the number of tokens.
                        int lead40 = first && !cjk ? Math.Min(broken.Count, PromptLineBreaker.LeadInWords(paragraphs[pi])) : 0;
                        var ms = new PromptMeasuredTokens(broken, measurer, f, lead40);
                        bool firstOnPage = !narrationBottom.HasValue;
                        // The first row of the page's first paragraph is always limited to 1494,
                        // whatever the column width.
                        var rowsTest = PromptLineBreaker.NoOrphan(ms, PromptLineBreaker.Greedy(ms, r => r == 0 && firstOnPage ? 1494f : columnWidth), r => r == 0 && firstOnPage ? 1494f : columnWidth, cjk);
                        // The last row adds 0.99 em instead of a full line advance, so a single
                        // row is 0.99·f tall.
                        float naturalHeight = (rowsTest.Count - 1) * lead + 0.99f * f;
                        float naturalWidth = ms.RowWidth(rowsTest[rowsTest.Count - 1]);
                        float offset = 0f;
                        if (narrationBottom.HasValue) {
                            // The gap after a narration paragraph scales with the size, while the
                            // gap after a capsule is a fixed 8.
                            float gap = blocks[blocks.Count - 1] is PromptNarrationBlock ? ParagraphGap * f : OverhangGap;
                            offset = narrationBottom.Value + gap;
                            foreach (var layer in raw) {
                                // Narration drops below any overhang, whether a ring or a ribbon,
                                // by a clear that depends on which side of the centre line (960)
                                // the overhang starts.
                                if (layer.K == Kind.Over) offset = Math.Max(offset, layer.Bottom + (layer.X0 < 960f ? OverhangToNarrationLeft : OverhangToNarrationRight));
                            }
                        }
                        var narration = new PromptNarrationBlock(line.Index, pi, paragraphs[pi], ms, rowsTest, f, lead, lead40, naturalHeight) { ContentY = offset };
                        blocks.Add(narration);
                        first = false;
                        narrationBottom = offset + naturalHeight;
                        // Two footprints are recorded: the last row at its real width, and the
                        // full column ending one line higher, so that a capsule can tuck beside a
                        // short last row.
                        raw.Add((194f, 194f + Math.Max(naturalWidth, 1), offset + naturalHeight, Kind.Body));
                        raw.Add((194f, 194f + columnWidth, offset + naturalHeight - lead, Kind.Body));
                    }
                } else {
                    var cap = Capsule(line, measurer, f, cjk, lead, !narrationBottom.HasValue);
                    float ringR = cap.RingRadius, centreX = cap.RingCentreX;
                    var candidate = new[] {
                        (cap.BoxX0, cap.BoxX1, 0f, Kind.Body),
                        (centreX - ringR, centreX + ringR, cap.RingRise, Kind.Over),
                    };
                    float gap;
                    if (narrationBottom is not float nb) {
                        // A capsule that opens the page sits low enough that its ring's rise stays
                        // inside the content.
                        gap = cap.RingRise;
                    } else {
                        gap = nb + OverhangGap;
                        foreach (var (x0, x1, bottom, kind) in raw) {
                            foreach (var (ox0, ox1, obottom, okind) in candidate) {
                                // A capsule only has to clear footprints it overlaps horizontally;
                                // each candidate's offset, 0 for the box or the ring's rise,
                                // pushes the gap down further.
                                if (x1 > ox0 && ox1 > x0) {
                                    float clear = kind == Kind.Over || okind == Kind.Over ? OverhangGap : BodyGap;
                                    gap = Math.Max(gap, bottom + clear + obottom);
                                }
                            }
                        }
                    }
                    cap.ContentY = gap;
                    blocks.Add(cap);
                    first = false;
                    // A capsule also sets narrationBottom, so the next paragraph measures its gap
                    // from the capsule's box.
                    narrationBottom = gap + cap.BoxHeight;
                    float bottomPlacement = gap + cap.BoxHeight;
                    raw.Add((cap.BoxX0, cap.BoxX1, bottomPlacement, Kind.Body));
                    raw.Add((centreX - ringR, centreX + ringR, bottomPlacement + cap.RingHang, Kind.Over));
                    if (cap.RibbonWidth > 0) raw.Add((cap.RibbonX0, cap.RibbonX0 + cap.RibbonWidth, bottomPlacement + cap.RibbonHang, Kind.Over));
                }
            }
            contentHeight = 0;
            // The content height is the deepest footprint, so a ring or ribbon hanging below the
            // last block still counts.
            foreach (var layer in raw) contentHeight = Math.Max(contentHeight, layer.Bottom);
            return blocks;
        }

        enum Kind { Body, Over }
    }

    /// <summary>The authored portrait crop squares per character.</summary>
    public static class PromptPortraitCrop {
        public static System.Collections.Generic.IEnumerable<CharacterId> Authored => Crops.Keys;

        /// <summary>The character's authored crop square, in the sprite's pixels.</summary>
        public static bool TryGet(CharacterId id, out UnityEngine.RectInt crop) => Crops.TryGetValue(id, out crop);

        /// <summary>
        /// The crop window as a normalized rect of a sprite of <paramref name="spriteSize"/>, with y flipped.
        /// Returns null for a character without an authored crop or for an empty sprite size.
        /// </summary>
        public static UnityEngine.Rect? WindowFor(CharacterId id, UnityEngine.Vector2 spriteSize) {
            if (!Crops.TryGetValue(id, out var s) || spriteSize.x <= 0 || spriteSize.y <= 0) return null;
            // Sprite pixels have their origin at the top, while Rect's origin is at the bottom, so
            // y is taken from the far edge: (height − y − side) / height.
            return new UnityEngine.Rect(s.x / spriteSize.x, (spriteSize.y - s.y - s.height) / spriteSize.y,
                s.width / spriteSize.x, s.height / spriteSize.y);
        }

        static UnityEngine.RectInt Square(int x, int y, int side) => new(x, y, side, side);

        static readonly System.Collections.Generic.Dictionary<CharacterId, UnityEngine.RectInt> Crops = new() {
            [CharacterId.MerchantBram] = Square(122, 112, 470),
            [CharacterId.Troll] = Square(51, 77, 328),
            [CharacterId.Paladin] = Square(216, 163, 430),
            [CharacterId.RogueBandit] = Square(38, 70, 430),
            [CharacterId.Witch] = Square(370, 222, 450),
        };
    }
}
