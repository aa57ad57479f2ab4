/*
 * Draws the hundred-row board by copying a pose from a RandomEventBoardAnimation onto a small
 * fixed set of row slots. Play and Sample hand the request to the animation and apply the pose at
 * once. While the animation reports playing, Update advances it and applies the pose each frame.
 * ApplyPose maps slot i to row FirstRowIndex + i and hides slots outside rows 0 to 99. It turns
 * each row's reveal amount into its tile sprite, cover scale, lift, tilt and fades. ApplyPose does
 * nothing until suspension and rows are set.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// One-hundred-row board rendered through reusable row slots.
    /// The whole suspended board scrolls; it plays appear, idle, scroll, reveal and exit.
    /// </summary>
    public sealed class RandomEventBoardView : MonoBehaviour
    {
        public const float RowPitch = 153.45f;
        public const int RowCount = 100;

        [Serializable]
        public sealed class RowView
        {
            public RectTransform root;
            public CanvasGroup art, coverOpacity;
            public Image tile;
            public Sprite openSprite, closedSprite;
            public TMP_Text number, eventName;
            public RectTransform cover;
            /// <summary>
            /// Row number this slot's text last showed, so the number is reformatted only when the
            /// slot moves to another row; it isn't serialized.
            /// </summary>
            [NonSerialized] public int displayedNumber;
        }

        [SerializeField] private RectTransform suspension, header, bottomCap;
        [SerializeField] private CanvasGroup opacity;
        [SerializeField] private TMP_Text title;
        [SerializeField] private RowView[] rows;
        private readonly RandomEventBoardAnimation presentation = new RandomEventBoardAnimation();

        public TMP_Text Title => title;
        public int SelectedRow => presentation.SelectedRow;
        public float ScrollPosition => presentation.ScrollPosition;
        public float RevealAmount => presentation.RevealAmount;
        public int RowViewCount => rows.Length;
        public bool IsPlaying => presentation.IsPlaying;
        public RandomEventBoardMotion Motion => presentation.Motion;

        public void Configure(RectTransform suspension, RectTransform header, CanvasGroup opacity,
            TMP_Text title, RectTransform bottomCap, RowView[] rows)
        {
            this.suspension = suspension;
            this.header = header;
            this.opacity = opacity;
            this.title = title;
            this.bottomCap = bottomCap;
            this.rows = rows;
        }

        /// <summary>
        /// Apply localized text. Newlines are removed because these are single-line
        /// labels; right-to-left is set explicitly by the caller.
        /// </summary>
        public void SetText(string localizedTitle, string localizedEventName,
            TMP_FontAsset font = null, bool rightToLeft = false)
        {
            title.text = SingleLine(localizedTitle);
            title.isRightToLeftText = rightToLeft;
            if (font != null) title.font = font;
            foreach (RowView row in rows)
            {
                // Every slot shows the same event name, so a slot reused for another row needs no
                // new text.
                row.eventName.text = SingleLine(localizedEventName);
                row.eventName.isRightToLeftText = rightToLeft;
                if (font != null) row.eventName.font = font;
            }
        }

        /// <summary>
        /// CRLF is replaced first so a Windows line break becomes one space, not two; line and
        /// paragraph separators also become spaces, and null becomes empty.
        /// </summary>
        private static string SingleLine(string value)
            => (value ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ')
                .Replace('\n', ' ').Replace('\u2028', ' ').Replace('\u2029', ' ');

        public static float Duration(RandomEventBoardMotion motion, int targetRow = RowCount, int fromRow = 1)
            => RandomEventBoardAnimation.Duration(motion, targetRow, fromRow);

        public void Play(RandomEventBoardMotion motion, int? targetRow = null)
        {
            presentation.Play(motion, targetRow);
            ApplyPose();
        }

        public void Stop() => presentation.Stop();

        private void OnDisable() => Stop();

        private void Update()
        {
            if (!IsPlaying) return;
            // Uses the capture frame step when one is set, so recorded frames advance evenly.
            // Otherwise it uses unscaled time, so a zero time scale doesn't freeze the board.
            presentation.Advance(Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime);
            ApplyPose();
        }

        public void Sample(RandomEventBoardMotion motion, float seconds, int targetRow = 1,
            int fromRow = 1, bool revealed = false)
        {
            presentation.Sample(motion, seconds, targetRow, fromRow, revealed);
            ApplyPose();
        }

        private void ApplyPose()
        {
            if (suspension == null || rows == null) return;
            opacity.alpha = presentation.Opacity;
            suspension.anchoredPosition = new Vector2(0f, presentation.SuspensionY);
            suspension.localRotation = Quaternion.Euler(0f, 0f, presentation.Swing);
            header.anchoredPosition = new Vector2(0f, presentation.HeaderY);

            for (int slot = 0; slot < rows.Length; slot++)
            {
                RowView row = rows[slot];
                // Slots are reused: with FirstRowIndex 40, slot 0 shows row 41 and slot 3 shows
                // row 44.
                int rowIndex = presentation.FirstRowIndex + slot;
                bool visible = rowIndex >= 0 && rowIndex < RowCount;
                row.root.gameObject.SetActive(visible);
                if (!visible) continue;
                if (row.displayedNumber != rowIndex + 1)
                {
                    row.displayedNumber = rowIndex + 1;
                    // TMP formats the number itself, avoiding a new string on each change.
                    row.number.SetText("{0}", rowIndex + 1f);
                }
                row.root.anchoredPosition = new Vector2(0f, -presentation.RowTop(rowIndex));
                row.root.localRotation = Quaternion.Euler(0f, 0f, presentation.RowSwing(rowIndex));
                row.art.alpha = 1f;
                row.number.alpha = 1f;

                // Only the visual tile sprite changes with the reveal.
                float rowReveal = presentation.RowReveal(rowIndex);
                // The tile switches to its open sprite as soon as any reveal has begun.
                Sprite wanted = rowReveal > 0f ? row.openSprite : row.closedSprite;
                if (row.tile.sprite != wanted) row.tile.sprite = wanted;
                // The event name fades in between reveal 0.25 and 0.8, with eased ends.
                row.eventName.alpha = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.25f, 0.8f, rowReveal));
                // The cover folds vertically as cos(reveal·π/2): full height at 0, about 0.71 at
                // 0.5, and a 0.025 sliver at 1, so its scale never reaches zero.
                row.cover.localScale = new Vector3(1f, Mathf.Max(0.025f,
                    Mathf.Cos(rowReveal * Mathf.PI * 0.5f)), 1f);
                // The cover also rises 22 units over the reveal and tilts by up to 2 degrees at
                // the midpoint, back to level when done.
                row.cover.anchoredPosition = new Vector2(79.05f, -53.63f + 22f * rowReveal);
                row.cover.localRotation = Quaternion.Euler(0f, 0f,
                    -2f * Mathf.Sin(rowReveal * Mathf.PI));
                // The cover is invisible before the reveal starts, opaque from just after 0 up to
                // 0.7, and faded out by 1.
                row.coverOpacity.alpha = rowReveal <= 0f ? 0f :
                    1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, rowReveal));
            }
            bottomCap.anchoredPosition = new Vector2(0f, -presentation.BottomY);
            bottomCap.gameObject.SetActive(presentation.ShowBottomCap);
        }
    }
}
