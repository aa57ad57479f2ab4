using System;
using DG.Tweening;
using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>Where a page is in its turn: it holds for a caller-supplied time, then turns toward the next one, which is laid at the swap point. A long stretch of time crosses every page it spans.</summary>
    public sealed class PageTurnClock
    {
        /// <summary>How long the turn takes, in seconds.</summary>
        public const float Turn = 0.35f;

        /// <summary>How far the page rises as it turns.</summary>
        public const float Rise = 40f;

        /// <summary>Where in the turn the next page is laid.</summary>
        public const float SwapAt = 0.45f;

        /// <summary>The longest span trusted as one frame.</summary>
        public const float MaxFrame = 0.1f;

        /// <summary>
        /// Called with true when laid at the swap point, and with false when a long step skips the
        /// swap. Each call returns the next page's hold.
        /// </summary>
        private readonly Func<bool, float> layNext;
        private float clock;
        private float hold;
        private float nextHold;
        private bool swapped;

        public PageTurnClock(Func<bool, float> layNext)
        {
            this.layNext = layNext;
        }

        /// <summary>Go back to where the turns start, the page on stage is the page already laid.</summary>
        public void Begin(float pageHold)
        {
            clock = 0f;
            swapped = false;
            hold = pageHold;
        }

        /// <summary>Moves time along, crossing every page the stretch spans, and returns the turn's progress: -1 while the page holds, then from 0 as the turn runs.</summary>
        public float Advance(float seconds)
        {
            clock += seconds;
            // When a turn is skipped past before its swap, the page is still laid, so no page is
            // lost. The loop would never end if hold + Turn were zero or less.
            while (clock >= hold + Turn)
            {
                if (!swapped)
                {
                    nextHold = layNext(false);
                }
                clock -= hold + Turn;
                swapped = false;
                hold = nextHold;
            }

            // Progress runs from 0 up to below 1 during the turn. It is -1 while the page holds.
            var progress = clock <= hold ? -1f : (clock - hold) / Turn;
            if (progress >= SwapAt && !swapped)
            {
                nextHold = layNext(true);
                swapped = true;
            }
            return progress;
        }

        /// <summary>Once the next page is laid, starts its hold at once rather than finishing the turn.</summary>
        public void Settle()
        {
            // Does nothing before the swap, because the next hold is not yet known.
            if (!swapped)
            {
                return;
            }
            clock = 0f;
            swapped = false;
            hold = nextHold;
        }

        /// <summary>Where the sheet stands: its opacity and its offset for the turn's progress.</summary>
        public static void Pose(RectTransform sheet, CanvasGroup group, float progress)
        {
            var alpha = 1f;
            var rise = 0f;
            if (progress >= 0f)
            {
                if (progress < SwapAt)
                {
                    // The first part of the turn fades the page out while it rises up to 40. The
                    // second part fades the next page in, rising from 40 below up to rest.
                    var eased = DOVirtual.EasedValue(0f, 1f, progress / SwapAt, Ease.InOutSine);
                    alpha = 1f - eased;
                    rise = PageTurnClock.Rise * eased;
                }
                else
                {
                    var eased = DOVirtual.EasedValue(0f, 1f, Mathf.Clamp01((progress - SwapAt) / (1f - SwapAt)), Ease.InOutSine);
                    alpha = eased;
                    rise = PageTurnClock.Rise * (eased - 1f);
                }
            }
            if (group != null)
            {
                group.alpha = alpha;
            }
            sheet.anchoredPosition = new Vector2(0f, rise);
        }
    }
}
