/*
 * Each frame, hides the overhead health-bar stacks that the voting board covers on screen and
 * brings them back once the board no longer covers them. The driver's LateUpdate calls Tick, which
 * asks the board for its cover rects in viewport space and measures each pinned character's panel
 * plus heart. It passes both to VoteCombatBarCoverRule, which decides overlap with margins that
 * differ by current state. The concealed map ties each hidden id to the registry epoch at hiding
 * time, so stale records from an older epoch are dropped instead of acted on. When the board stops
 * drawing, remaining bars are revealed at once or after a delay, and destroying the driver reveals
 * everything.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// 投票板顯示時，量出板子的視口矩形，把被板子蓋到的頭頂血條堆疊經由
    /// <see cref="VoteCombatOverheadStack"/> 淡出；板子退場後再放回。
    /// </summary>
    public sealed class VoteCombatBarCover
    {
        /// <summary>
        /// Fade time used when a bar is shown again; hiding always passes 0, so concealment is
        /// instant while reveal is gradual.
        /// </summary>
        public const float RevealSeconds = 0.25f;
        private readonly VoteCombatStageContext context;
        /// <summary>
        /// Maps character id to the registry epoch current when its bar was hidden; ordinal
        /// comparison keeps ids exact.
        /// </summary>
        private readonly Dictionary<string, int> concealed = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<Rect> covers = new List<Rect>();
        /// <summary>
        /// Scratch buffers shared by every public static overload, so each call overwrites what the
        /// previous one left.
        /// </summary>
        private static readonly List<Graphic> sharedGraphics = new List<Graphic>();
        private static readonly Vector3[] sharedCorners = new Vector3[4];
        /// <summary>
        /// Per-instance buffers so Tick's measuring never disturbs the shared static scratch used
        /// by outside callers.
        /// </summary>
        private readonly List<Graphic> graphics = new List<Graphic>();
        private readonly Vector3[] corners = new Vector3[4];
        private readonly VoteCombatVotingDress votingDress = new VoteCombatVotingDress();
        // 板子離幕後補放血條的時間點；-1 表示尚未排定。
        private float dockRevealAt = -1f;

        public VoteCombatBarCover(VoteCombatStageContext context)
        {
            // A cover without a context cannot read the camera, registry or rigs, so construction
            // fails early.
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IVoteCombatHostView Board { get; set; }
        /// <summary>
        /// A live view of the dictionary keys, not a snapshot; it changes as Tick and RevealAll
        /// run.
        /// </summary>
        public IReadOnlyCollection<string> ConcealedIds => concealed.Keys;
        public IReadOnlyList<Rect> Covers => covers;

        public void Tick()
        {
            // Covers is rebuilt from scratch every tick, so a frame without a board reports no
            // rects.
            covers.Clear();
            var board = LiveBoard(Board);
            var camera = context.Camera != null ? context.Camera.Camera : null;
            var boardUp = camera != null && context.IsUp();
            // A frame counts as drawn only if the board is alive, the context says it is up, a
            // camera exists, and the board filled at least one rect.
            bool barDrawn = board != null && boardUp && board.TryGetVotingCover(covers) && covers.Count > 0;
            // The dress is updated whenever the board is up, even when no cover was drawn, with
            // barDrawn telling it which case applies.
            if (boardUp && context.Grid != null && context.Grid.CurrentRoomContainer != null)
            {
                votingDress.Show(
                    context.Grid.CurrentRoomContainer.transform,
                    barDrawn,
                    covers,
                    camera);
            }
            if (!barDrawn)
            {
                // Drops any rects left from a call that returned false or filled nothing, so
                // Covers stays empty when nothing is drawn.
                covers.Clear();
                if (concealed.Count == 0)
                {
                    dockRevealAt = -1f;
                    return;
                }
                // The board counts as still showing only if it is alive, up and visible. In that
                // case the reveal waits for the delay; otherwise it happens this tick.
                if (VoteCombatBarCoverRule.RevealNow(board != null && boardUp && board.IsVisible, context.Clock(), ref dockRevealAt))
                {
                    RevealAll();
                }
                return;
            }
            // A drawn board cancels any pending delayed reveal, so a later disappearance starts a
            // fresh delay.
            dockRevealAt = -1f;
            foreach (var id in context.Registry.Ids)
            {
                var visual = context.Rigs.VisualOf(id);
                var panel = visual != null ? visual.OverheadPanel : null;
                var epoch = context.Registry.EpochOf(id);
                // A record only counts if its epoch matches the current one; a record from an
                // older epoch is treated as not concealed.
                var wasConcealed = concealed.TryGetValue(id, out var since) && since == epoch;
                if (!wasConcealed)
                {
                    concealed.Remove(id); // 世代已換，舊的遮蔽記錄作廢
                }
                if (panel == null)
                {
                    continue;
                }
                // The && chain short-circuits, so the stack is measured only for live, pinned bars
                // not already hidden by a group hold. wasConcealed picks the wider reveal margin
                // for bars already hidden.
                var eligible = !context.GroupHoldHidesBar(id)
                    && !context.Registry.IsGhost(id)
                    && context.Registry.IsPinned(id)
                    && TryDrawnStack(visual, panel, camera, graphics, corners, out var stack)
                    && VoteCombatBarCoverRule.ShouldConceal(stack, covers, wasConcealed);
                // No state change needed: an already hidden bar stays hidden and an unhidden bar
                // stays shown.
                if (eligible == wasConcealed)
                {
                    continue;
                }
                if (eligible)
                {
                    VoteCombatOverheadStack.On(panel).SetConcealed(true, 0f);
                    concealed[id] = epoch;
                }
                else
                {
                    VoteCombatOverheadStack.On(panel).SetConcealed(false, RevealSeconds);
                    concealed.Remove(id);
                }
            }
            // Registry ids drive the loop above, so ids that left the registry are never visited
            // there and must be pruned separately.
            DropGone();
        }

        /// 量出頭頂面板與愛心合併後的視口矩形；使用共用的暫存清單。
        public static bool TryDrawnStackRect(GridCharacterVisual visual, Camera camera, out Rect rect)
        {
            return TryDrawnStack(visual, visual != null ? visual.OverheadPanel : null, camera, sharedGraphics, sharedCorners, out rect);
        }

        // 面板與愛心各自量矩形，兩者皆有時取聯集。
        private static bool TryDrawnStack(GridCharacterVisual visual, GridCharacterOverheadPanel panel, Camera camera, List<Graphic> scratch, Vector3[] corners, out Rect stack)
        {
            // Panel and heart are measured separately because either may be missing, inactive or
            // fully transparent.
            var panelOk = TryDrawnViewportRect(panel, camera, scratch, corners, out stack);
            var heart = VoteCombatHeart.Of(visual);
            if (heart == null || !TryDrawnViewportRect(heart.Root, camera, scratch, corners, out var red))
            {
                return panelOk;
            }
            // With both present, the union is taken: panel (0.4,0.6)-(0.5,0.7) and heart
            // (0.45,0.55)-(0.48,0.6) give (0.4,0.55)-(0.5,0.7). With only the heart present, its
            // rect alone is used.
            stack = panelOk
                ? Rect.MinMaxRect(
                    Mathf.Min(stack.xMin, red.xMin),
                    Mathf.Min(stack.yMin, red.yMin),
                    Mathf.Max(stack.xMax, red.xMax),
                    Mathf.Max(stack.yMax, red.yMax))
                : red;
            return true;
        }

        /// <summary>
        /// 立即放回所有仍屬同一世代的遮蔽血條，並清空記錄。
        /// </summary>
        public void RevealAll()
        {
            dockRevealAt = -1f;
            if (concealed.Count == 0)
            {
                return;
            }
            // Records from an older epoch are skipped, but the final Clear still discards them.
            foreach (var item in concealed)
            {
                if (context.Registry.EpochOf(item.Key) != item.Value)
                {
                    continue; // 已換世代的記錄不處理
                }
                var v = context.Rigs.VisualOf(item.Key);
                if (v != null && v.OverheadPanel != null)
                {
                    VoteCombatOverheadStack.On(v.OverheadPanel).SetConcealed(false, RevealSeconds);
                }
            }
            concealed.Clear();
        }

        public static bool TryDrawnViewportRect(HealthBarUI bar, Camera camera, out Rect rect)
        {
            return TryDrawnViewportRect(bar, camera, sharedGraphics, sharedCorners, out rect);
        }

        public static bool TryDrawnViewportRect(GridCharacterOverheadPanel panel, Camera camera, out Rect rect)
        {
            return TryDrawnViewportRect(panel, camera, sharedGraphics, sharedCorners, out rect);
        }

        public static bool TryDrawnViewportRect(RectTransform root, Camera camera, out Rect rect)
        {
            return TryDrawnViewportRect(root, camera, sharedGraphics, sharedCorners, out rect);
        }

        /// <summary>
        /// Returns the viewport-space bounding box of every visible Graphic under root, with x and
        /// y running 0 to 1 across the screen.
        /// </summary>
        private static bool TryDrawnViewportRect(Component root, Camera camera, List<Graphic> scratch, Vector3[] corners, out Rect rect)
        {
            rect = default;
            if (root == null || camera == null || !root.gameObject.activeInHierarchy)
            {
                return false;
            }
            scratch.Clear();
            // Passing false leaves out inactive children, so hidden pieces never widen the rect.
            root.GetComponentsInChildren(false, scratch);
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            var valid = false;
            foreach (var graphic in scratch)
            {
                if (graphic == null || !graphic.enabled || graphic.color.a <= 0f || FadedBelow(graphic.transform, root.transform))
                {
                    continue;
                }
                // Text is measured by its glyph bounds rather than its rect transform, so a wide
                // but short label only counts where characters are actually drawn.
                if (graphic is TMP_Text text)
                {
                    var bounds = text.textBounds;
                    if (bounds.size.x <= 0f || bounds.size.y <= 0f)
                    {
                        continue;
                    }
                    var transform = text.transform;
                    corners[0] = transform.TransformPoint(new Vector3(bounds.min.x, bounds.min.y, 0f));
                    corners[1] = transform.TransformPoint(new Vector3(bounds.min.x, bounds.max.y, 0f));
                    corners[2] = transform.TransformPoint(new Vector3(bounds.max.x, bounds.max.y, 0f));
                    corners[3] = transform.TransformPoint(new Vector3(bounds.max.x, bounds.min.y, 0f));
                }
                else
                {
                    graphic.rectTransform.GetWorldCorners(corners);
                }
                foreach (var corner in corners)
                {
                    var viewport = camera.WorldToViewportPoint(corner);
                    // A non-positive z means the point is at or behind the camera plane; its
                    // projected x and y would be meaningless, so the whole measurement fails.
                    if (viewport.z <= 0f)
                    {
                        return false; // 有角落在相機後方，矩形不可信
                    }
                    minX = Mathf.Min(minX, viewport.x);
                    minY = Mathf.Min(minY, viewport.y);
                    maxX = Mathf.Max(maxX, viewport.x);
                    maxY = Mathf.Max(maxY, viewport.y);
                    valid = true;
                }
            }
            // False when every graphic was skipped, e.g. all disabled, transparent or empty text.
            if (!valid)
            {
                return false;
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        /// <summary>
        /// Walks from the piece up to, but not including, root; a CanvasGroup on root itself is not
        /// checked here.
        /// </summary>
        private static bool FadedBelow(Transform piece, Transform root)
        {
            for (var t = piece; t != null && t != root; t = t.parent)
            {
                if (t.TryGetComponent(out CanvasGroup group) && group.alpha <= 0.001f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>血條正在顯示且未被遮蔽。</summary>
        public static bool IsBarOnScreen(GridCharacterVisual visual)
        {
            var panel = visual != null ? visual.OverheadPanel : null;
            var bar = panel != null ? panel.HealthBar : null;
            return bar != null && bar.IsShowing && !VoteCombatOverheadStack.IsConcealedOn(panel);
        }

        /// <summary>
        /// 板子若是已銷毀的 Unity 物件，視為沒有板子。
        /// </summary>
        private static IVoteCombatHostView LiveBoard(IVoteCombatHostView board)
        {
            // Unity overrides == so a destroyed object compares equal to null while its reference
            // is not null. Boards that are not Unity objects pass through unchanged.
            var unity = board as UnityEngine.Object;
            if (!ReferenceEquals(unity, null) && unity == null)
            {
                return null;
            }
            return board;
        }

        /// <summary>移除已不在登錄中的角色的遮蔽記錄。</summary>
        private void DropGone()
        {
            if (concealed.Count == 0)
            {
                return;
            }
            List<string> drop = null;
            // Ids are collected first because removing from a dictionary while enumerating it
            // throws; the list is only allocated when something must go.
            foreach (var id in concealed.Keys)
            {
                if (!context.Registry.Has(id))
                {
                    drop ??= new List<string>();
                    drop.Add(id);
                }
            }
            if (drop == null)
            {
                return;
            }
            foreach (var id in drop)
            {
                concealed.Remove(id);
            }
        }
    }

    /// <summary>每幀在 LateUpdate 驅動 <see cref="VoteCombatBarCover"/>，銷毀時放回所有血條。</summary>
    public sealed class VoteCombatBarCoverDriver : MonoBehaviour
    {
        private VoteCombatBarCover cover;

        public void Initialize(VoteCombatBarCover barCover)
        {
            cover = barCover;
        }

        /// <summary>
        /// LateUpdate runs after every Update of the frame, so measurements see this frame's
        /// positions.
        /// </summary>
        private void LateUpdate()
        {
            cover?.Tick();
        }

        private void OnDestroy()
        {
            // Reveals every remaining bar so none stays hidden after the driver is gone.
            cover?.RevealAll();
            cover = null;
        }
    }

    /// <summary>
    /// 判斷血條是否碰到板子的純幾何規則。<see cref="ConcealMargin"/> 刻意小於 <see cref="RevealMargin"/>：
    /// 已藏的血條用較寬的邊距，避免在邊界來回閃爍。
    /// </summary>
    public static class VoteCombatBarCoverRule
    {
        public const float ConcealMargin = 0.004f;
        public const float RevealMargin = 0.012f;

        /// <summary>
        /// 板子離幕後等待多久才放回血條。
        /// </summary>
        public const float DockRevealDelaySeconds = 0.45000002f;

        /// <summary>
        /// Zero or negative size, or no cover list, never conceals.
        /// </summary>
        public static bool ShouldConceal(Rect bar, IReadOnlyList<Rect> covers, bool concealedNow)
        {
            if (covers == null || bar.width <= 0f || bar.height <= 0f)
            {
                return false;
            }
            // Example: bar xMin 0.5, cover xMax 0.49. Unhidden: 0.49 + 0.004 = 0.494, not above
            // 0.5, so it stays shown. Hidden: 0.49 + 0.012 = 0.502 > 0.5, so it stays hidden.
            var margin = concealedNow ? RevealMargin : ConcealMargin;
            for (var i = 0; i < covers.Count; i++)
            {
                if (Touches(bar, covers[i], margin))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>板子已不顯示就立即放回；仍在顯示時等延遲過後才放回。</summary>
        public static bool RevealNow(bool boardShowing, float now, ref float revealAt)
        {
            // Not showing also clears any pending time so a later wait starts over.
            if (!boardShowing)
            {
                revealAt = -1f;
                return true;
            }
            // The first call while showing schedules the reveal: with now 10 and revealAt -1,
            // revealAt becomes 10 plus the delay, and calls return false until now reaches it.
            if (revealAt < 0f)
            {
                revealAt = now + DockRevealDelaySeconds;
            }
            if (now < revealAt)
            {
                return false;
            }
            revealAt = -1f;
            return true;
        }

        public static bool Touches(Rect a, Rect b, float margin)
        {
            // A degenerate cover rect never touches anything, whatever the margin.
            if (b.width <= 0f || b.height <= 0f)
            {
                return false;
            }
            // Overlap test on both axes with cover edges pushed outward by margin; strict
            // comparisons mean rects that merely meet at the widened edge do not touch.
            return a.xMin < b.xMax + margin && a.xMax > b.xMin - margin
                && a.yMin < b.yMax + margin && a.yMax > b.yMin - margin;
        }
    }
}
