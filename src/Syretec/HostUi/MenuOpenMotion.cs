/*
 * Builds one DOTween sequence on unscaled time for the menu's open. The scrim and book fade in,
 * the book rises, scales and untilts with overshoot, and the header unrolls under a RectMask2D.
 * Tabs pop in one by one, cascade rows and late pieces rise and fade, and bookmarks swing.
 * PlayOpen and PlayClose both kill any running sequence first. PlayOpen then resets every part
 * through Rest, which also restores the graphic alphas recorded in `inked` and empties it. With
 * HostUiMotion disabled, the open leaves everything at rest, and the close hides the menu and
 * calls `done` at once.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>The menu's open and close motion, on a DOTween sequence.</summary>
    public sealed class MenuOpenMotion : MonoBehaviour, IHostMotion
    {
        /// <summary>How far the book's arrival overshoots.</summary>
        private const float BookOvershoot = 1.2f;

        [SerializeField] private HostUiKit kit;

        [SerializeField, Tooltip("Fabric tabs, in order: pop up one by one (put the strip's LB / RB plaques first and last so they pop with the tabs).")]
        private RectTransform[] tabs = Array.Empty<RectTransform>();

        [SerializeField, Tooltip("Containers whose active children cascade in, in order (the items, the rows, the right page): each child rises while everything it draws fades in together.")]
        private RectTransform[] cascade = Array.Empty<RectTransform>();

        [SerializeField, Tooltip("Pieces that come in with the last row (the prompt plaque under the book): each rises and fades in whole.")]
        private RectTransform[] late = Array.Empty<RectTransform>();

        [SerializeField, Tooltip("Bookmarks: swing once about their top (the Bookmark prefab's root; its idle sway lives on a child).")]
        private RectTransform[] bookmarks = Array.Empty<RectTransform>();

        [SerializeField, Tooltip("The scrim (fades in).")] private CanvasGroup dim;
        [SerializeField, Tooltip("The book's Body: rises, scales and untilts, opaque throughout. Parent the prompt plaque and the bookmarks to it.")] private RectTransform book;
        [SerializeField, Tooltip("The header banner: hidden until its cue, then unfurls from its centre at full opacity.")] private RectTransform header;

        [SerializeField, Tooltip("When the header starts to unroll, seconds after the open (negative: the kit's headerDelay). A header over the page's spine tip unrolls with the page (0), so the tip never shows bare.")]
        private float headerCue = -1f;

        /// <summary>
        /// The one sequence this component drives; Kill and Complete clear it.
        /// </summary>
        private Sequence sequence;
        /// <summary>
        /// Each graphic a cascade row fades, with the alpha it had when recorded, so fades scale
        /// that alpha instead of forcing 1. Entries pile up until Rest restores and clears them.
        /// </summary>
        private readonly List<(Graphic graphic, float alpha)> inked = new List<(Graphic, float)>();

        public bool IsPlaying => sequence != null && sequence.IsActive() && sequence.IsPlaying();

        /// <summary>
        /// Falls back to the default timings when no kit is assigned.
        /// </summary>
        private HostMotionTimings T => kit != null ? kit.Motion : HostMotionTimings.Default;

        public void PlayOpen(float delay = 0f)
        {
            // Kill then Rest means a new open starts from rest poses and an empty `inked`, even if
            // an earlier open or close was mid-way.
            Kill();
            Rest();
            if (!HostUiMotion.Enabled)
            {
                // Rest has already written the final pose, so with motion off the menu simply
                // appears.
                return;
            }

            var t = T;
            // SetUpdate(true) runs on unscaled time, so the open plays while timeScale is 0;
            // SetLink kills it with this gameObject.
            var s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);

            if (dim != null)
            {
                dim.alpha = 0f;
                s.Insert(0f, dim.DOFade(1f, t.dimIn).SetEase(Ease.OutQuad));
            }
            if (book != null)
            {
                // Group adds a CanvasGroup when the book has none, so the whole book fades as one.
                var group = Group(book);
                group.alpha = 0f;
                s.Insert(0f, group.DOFade(1f, t.bookFadeIn).SetEase(Ease.OutQuad));
                book.anchoredPosition = new Vector2(0f, -t.bookRise);
                book.localScale = Vector3.one * t.bookStartScale;
                book.localRotation = Quaternion.Euler(0f, 0f, t.bookStartTilt);
                // Position, scale and rotation share duration, ease and overshoot, so all three
                // land together.
                s.Insert(0f, book.DOAnchorPos(Vector2.zero, t.bookIn).SetEase(Ease.OutBack, BookOvershoot));
                s.Insert(0f, book.DOScale(1f, t.bookIn).SetEase(Ease.OutBack, BookOvershoot));
                s.Insert(0f, book.DOLocalRotate(Vector3.zero, t.bookIn).SetEase(Ease.OutBack, BookOvershoot));
            }
            if (header != null)
            {
                // A negative headerCue falls back to the kit's headerDelay; 0 unrolls with the
                // page.
                var cue = headerCue >= 0f ? headerCue : t.headerDelay;
                var group = Group(header);
                group.alpha = 0f;
                var reveal = Reveal();
                var half = header.rect.width / 2f;
                header.localScale = new Vector3(t.headerStartScaleX, 1f, 1f);
                // A near-instant fade at the cue: the header is hidden until then, then fully
                // opaque while it unrolls.
                s.Insert(cue, group.DOFade(1f, 0.0001f));
                s.Insert(cue, header.DOScaleX(1f, t.headerIn).SetEase(Ease.OutBack));
                // `u` falls from 1 to 0 across cue + headerIn. The formula gives `shown` = 1 until
                // the cue, then a linear fall to 0 over headerIn. For cue 0.2 and headerIn 0.4, at
                // 0.1 s `u` = 0.833 and `shown` = 1.25, clamped to 1. At 0.4 s `u` = 0.333 and
                // `shown` = 0.5, so each side is padded by a quarter of the width. The negative
                // vertical padding stretches the mask past the top and bottom, so it clips only
                // sideways.
                s.Insert(0f, DOVirtual.Float(1f, 0f, cue + t.headerIn, u =>
                {
                    var shown = Mathf.Clamp01(u * (cue + t.headerIn) / t.headerIn);
                    reveal.padding = new Vector4(half * shown, -RevealReach, half * shown, -RevealReach);
                }).SetEase(Ease.Linear));
                // Once fully unrolled, the mask is switched off so it stops clipping.
                s.InsertCallback(cue + t.headerIn, () => reveal.enabled = false);
            }
            for (var i = 0; i < tabs.Length; i++)
            {
                if (tabs[i] == null)
                {
                    continue;
                }
                // Tabs start flat. Tab i pops at headerDelay + i * tabStagger; a null tab is
                // skipped but keeps its slot in the timing.
                tabs[i].localScale = new Vector3(1f, 0f, 1f);
                s.Insert(t.headerDelay + i * t.tabStagger, tabs[i].DOScaleY(1f, t.tabIn).SetEase(Ease.OutBack));
            }

            Cascade(s, t);

            foreach (var mark in bookmarks)
            {
                if (mark == null)
                {
                    continue;
                }
                var swing = t.bookmarkSwingDegrees;
                // Damped sine: amplitude swing * exp(-4u) times sin(5πu). That is two and a half
                // oscillations, ending at zero rotation when u = 1.
                s.Insert(0f, DOVirtual.Float(0f, 1f, t.bookmarkSwing, u =>
                    mark.localRotation = Quaternion.Euler(0f, 0f, swing * Mathf.Exp(-4f * u) * Mathf.Sin(Mathf.PI * 5f * u))));
            }

            if (delay > 0f)
            {
                // Delays the whole sequence. The start poses are already written, so parts wait
                // hidden or offset rather than showing at rest.
                s.PrependInterval(delay);
            }
            sequence = s;
        }

        private void Cascade(Sequence s, HostMotionTimings t)
        {
            // Rows are the active children (activeSelf) of each cascade box in order, then the
            // late pieces that are active in the hierarchy.
            var rows = new List<RectTransform>();
            foreach (var box in cascade)
            {
                if (box == null)
                {
                    continue;
                }
                foreach (RectTransform child in box)
                {
                    if (child.gameObject.activeSelf)
                    {
                        rows.Add(child);
                    }
                }
            }
            foreach (var piece in late)
            {
                if (piece != null && piece.gameObject.activeInHierarchy)
                {
                    rows.Add(piece);
                }
            }

            var lead = t.dimIn * 0.25f;
            // Rows start a quarter of dimIn in and are spread so the last lands by rowsLandBy,
            // never wider than rowStagger. For dimIn 0.2, rowIn 0.35, rowsLandBy 1 and five rows:
            // lead is 0.05 and step is min(rowStagger, 0.6 / 4 = 0.15). A single row gets step 0.
            var step = rows.Count > 1 ? Mathf.Min(t.rowStagger, Mathf.Max(0f, t.rowsLandBy - t.rowIn - lead) / (rows.Count - 1)) : 0f;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var at = lead + i * step;
                var rise = new Rise(row, t.rowRise);
                s.Insert(at, DOVirtual.Float(0f, 1f, t.rowIn, rise.Step).SetEase(Ease.OutCubic));

                // `first` and `count` mark this row's slice of `inked`, which the fade closure
                // captures for its own row.
                var first = inked.Count;
                foreach (var graphic in row.GetComponentsInChildren<Graphic>())
                {
                    inked.Add((graphic, graphic.canvasRenderer.GetAlpha()));
                }
                var count = inked.Count - first;
                if (count == 0)
                {
                    continue;
                }
                // Ink is zeroed at once so the row stays invisible until its slot in the sequence.
                SetInk(inked, first, count, 0f);
                s.Insert(at, DOVirtual.Float(0f, 1f, t.rowIn, u => SetInk(inked, first, count, u)).SetEase(Ease.OutQuad));
            }
        }

        /// <summary>
        /// Writes each recorded alpha times `alpha` to the canvas renderer, skipping graphics
        /// destroyed since they were recorded.
        /// </summary>
        private static void SetInk(List<(Graphic graphic, float alpha)> graphics, int first, int count, float alpha)
        {
            for (var i = first; i < first + count; i++)
            {
                var graphic = graphics[i].graphic;
                if (graphic != null)
                {
                    graphic.canvasRenderer.SetAlpha(graphics[i].alpha * alpha);
                }
            }
        }

        /// <summary>How far past the header along the reveal runs: 400, past either end whatever the column's height.</summary>
        private const float RevealReach = 400f;

        /// <summary>
        /// Reuses or adds the header's RectMask2D with hard edges, enabled for the unroll.
        /// </summary>
        private RectMask2D Reveal()
        {
            var mask = header.GetComponent<RectMask2D>();
            if (mask == null)
            {
                mask = header.gameObject.AddComponent<RectMask2D>();
            }
            mask.softness = Vector2Int.zero;
            mask.enabled = true;
            return mask;
        }

        private static CanvasGroup Group(Component part)
        {
            var group = part.GetComponent<CanvasGroup>();
            return group != null ? group : part.gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Fades the menu and drops the book by closeDrop over `close`, then restores rest poses
        /// and calls `done`. The menu's CanvasGroup stays at 0, since Rest does not touch it.
        /// </summary>
        public void PlayClose(CanvasGroup menu, Action done)
        {
            Kill();
            if (!HostUiMotion.Enabled)
            {
                if (menu != null)
                {
                    menu.alpha = 0f;
                }
                done?.Invoke();
                return;
            }

            var t = T;
            var s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            if (menu != null)
            {
                s.Insert(0f, menu.DOFade(0f, t.close).SetEase(Ease.InCubic));
            }
            if (book != null)
            {
                s.Insert(0f, book.DOAnchorPos(new Vector2(0f, -t.closeDrop), t.close).SetEase(Ease.InCubic));
            }
            s.OnComplete(() =>
            {
                Rest();
                done?.Invoke();
            });
            sequence = s;
        }

        /// <summary>
        /// Jumps the sequence to its end with callbacks, so a pending close still runs Rest and
        /// `done`.
        /// </summary>
        public void Complete()
        {
            if (sequence != null && sequence.IsActive())
            {
                sequence.Complete(withCallbacks: true);
            }
            sequence = null;
        }

        public void Settle()
        {
            Complete();
        }

        private void Kill()
        {
            if (sequence != null && sequence.IsActive())
            {
                // Completes the sequence, then kills it.
                sequence.Kill(true);
            }
            sequence = null;
        }

        /// <summary>
        /// Puts every part at its final open pose and returns the cascade's graphics to their
        /// recorded alphas.
        /// </summary>
        private void Rest()
        {
            if (dim != null)
            {
                dim.alpha = 1f;
            }
            if (book != null)
            {
                book.anchoredPosition = Vector2.zero;
                book.localScale = Vector3.one;
                book.localRotation = Quaternion.identity;
                var group = book.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    group.alpha = 1f;
                }
            }
            if (header != null)
            {
                header.localScale = Vector3.one;
                var group = header.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    group.alpha = 1f;
                }
                var mask = header.GetComponent<RectMask2D>();
                if (mask != null)
                {
                    mask.enabled = false;
                }
            }
            foreach (var tab in tabs)
            {
                if (tab != null)
                {
                    tab.localScale = Vector3.one;
                }
            }
            foreach (var mark in bookmarks)
            {
                if (mark != null)
                {
                    mark.localRotation = Quaternion.identity;
                }
            }
            // The list is cleared after restoring, so the next open records fresh alphas.
            SetInk(inked, 0, inked.Count, 1f);
            inked.Clear();
        }

        private void OnDestroy()
        {
            Kill();
        }

        /// <summary>
        /// Offsets a row `depth` below its rest position, rising to rest as `u` goes from 0 to 1.
        /// </summary>
        private sealed class Rise
        {
            private const float Moved = 0.01f;

            private readonly RectTransform row;
            private readonly float depth;
            private Vector2 rest;
            private Vector2 written;
            private bool started;

            public Rise(RectTransform row, float depth)
            {
                this.row = row;
                this.depth = depth;
            }

            public void Step(float u)
            {
                if (row == null)
                {
                    return;
                }
                var now = row.anchoredPosition;
                // Rest is taken from the first call. It is re-read whenever the row sits more than
                // 0.1 units (sqrMagnitude 0.01) from the last written spot, so a layout move
                // during the tween becomes the new rest.
                if (!started || (now - written).sqrMagnitude > Moved)
                {
                    rest = now;
                }
                started = true;
                written = rest + new Vector2(0f, -depth * (1f - u));
                row.anchoredPosition = written;
            }
        }
    }
}
