/*
 * Builds and shows a speech bubble over a player slot. For reuses a bubble already under the slot
 * or builds one. Show sets the text, fades the bubble in, holds it, fades it out and then
 * deactivates it. Build lays out a panel that the layout group and size fitter size to its text,
 * with a tail aimed at the slot's portrait. The generation counter, shared across Show calls,
 * stops an older sequence from hiding a newer message.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Syretec
{
    public class PlayerSlotSpeechBubble : MonoBehaviour
    {
        /// <summary>How long a bubble stays readable by default.</summary>
        public const float DefaultVisibleSeconds = 4f;
        const float FadeSeconds = 0.35f;
        const float MaxTextWidth = 220f;
        const float FontSize = 22f;
        const float PaddingX = 14f;
        const float PaddingY = 8f;
        /// <summary>
        /// Because the panel's pivot is at its bottom centre, its bottom edge sits this far above
        /// the slot's centre, and the tail hangs down from there.
        /// </summary>
        const float RaiseAbovePivot = 150f;
        const float TailLength = 26f;
        static readonly Color PanelColor = new Color(0.97f, 0.92f, 0.8f); // ivory
        static readonly Color InkColor = new Color(0.17f, 0.11f, 0.06f);  // ink

        CanvasGroup canvasGroup;
        TMP_Text label;
        // The pointer beneath the panel.
        BubbleTail tail;
        Sequence sequence;
        /// <summary>
        /// Each Show increments this and captures the new value, so a sequence's completion hides
        /// the bubble only if no later Show has run since.
        /// </summary>
        int generation;

        public static PlayerSlotSpeechBubble For(PlayerSlot slot)
        {
            // Passing true includes inactive children, which matters because a bubble stays
            // inactive between messages; without it, every call would build another bubble.
            var bubble = slot.GetComponentInChildren<PlayerSlotSpeechBubble>(true);
            return bubble != null ? bubble : Build(slot);
        }

        public void Show(string text, float visibleSeconds = DefaultVisibleSeconds)
        {
            if (label == null || string.IsNullOrWhiteSpace(text)) return;

            int myGeneration = ++generation;
            label.text = text;
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
            // Rebuilding now sizes the panel to the new text before the fade starts, instead of on
            // a later layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);

            sequence?.Kill();
            // SetUpdate(true) runs the sequence on unscaled time, so the bubble still fades and
            // hides while the game's time scale is zero.
            sequence = DOTween.Sequence().SetUpdate(true);
            sequence.Append(canvasGroup.DOFade(1f, FadeSeconds).SetEase(Ease.OutQuad));
            // A negative duration is clamped to zero: for -1 the bubble fades in for 0.35 s and
            // straight out again, 0.7 s in all.
            sequence.AppendInterval(Mathf.Max(0f, visibleSeconds));
            sequence.Append(canvasGroup.DOFade(0f, FadeSeconds).SetEase(Ease.InQuad));
            sequence.OnComplete(() =>
            {
                if (myGeneration != generation) return;
                gameObject.SetActive(false);
            });
        }

        void OnDestroy() => sequence?.Kill();

        static PlayerSlotSpeechBubble Build(PlayerSlot slot)
        {
            var existingLabel = slot.NameText;
            var go = new GameObject("MusicSpeechBubble",
                typeof(RectTransform), typeof(CanvasGroup), typeof(Image), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(PlayerSlotSpeechBubble));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(slot.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, RaiseAbovePivot);

            var image = go.GetComponent<Image>();
            image.color = PanelColor;
            image.raycastTarget = false;
            var outline = go.AddComponent<Outline>();
            outline.effectColor = InkColor;
            outline.effectDistance = new Vector2(2f, -2f);

            var layout = go.GetComponent<HorizontalLayoutGroup>();
            // RectOffset takes integers, so the paddings become 14 on the left and right and 8 on
            // the top and bottom.
            layout.padding = new RectOffset((int)PaddingX, (int)PaddingX, (int)PaddingY, (int)PaddingY);
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fitter = go.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // MaxWidthBubbleText sets the text's preferred width to its single-line width up to a
            // cap, so long messages wrap instead of widening the panel.
            var textObj = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(MaxWidthBubbleText));
            textObj.transform.SetParent(go.transform, false);
            var text = textObj.GetComponent<TextMeshProUGUI>();
            if (existingLabel != null && existingLabel.font != null) text.font = existingLabel.font;
            text.fontSize = FontSize;
            text.color = InkColor;
            text.alignment = TextAlignmentOptions.Center;
            // With rich text off, any tag-like characters in a message are shown literally rather
            // than parsed.
            text.richText = false;
            text.raycastTarget = false;
            text.enableWordWrapping = true;
            text.text = string.Empty;

            var tailObj = new GameObject("Tail",
                typeof(RectTransform), typeof(BubbleTail), typeof(LayoutElement));
            tailObj.transform.SetParent(go.transform, false);
            var tailRect = tailObj.GetComponent<RectTransform>();
            tailRect.anchorMin = tailRect.anchorMax = new Vector2(0.5f, 0f);
            tailRect.pivot = new Vector2(0.5f, 1f);        // hangs below the panel's bottom edge
            tailRect.anchoredPosition = Vector2.zero;
            tailRect.sizeDelta = new Vector2(TailLength, TailLength);
            // A child, but not a layout child: the panel's size is the text's.
            tailObj.GetComponent<LayoutElement>().ignoreLayout = true;
            var tail = tailObj.GetComponent<BubbleTail>();
            tail.color = PanelColor;
            // When the slot has no character representation, the tail aims at the slot itself.
            var slotRect = slot.characterRepresentationSlot != null
                ? slot.characterRepresentationSlot.transform as RectTransform
                : slot.transform as RectTransform;
            tail.SetTarget(slotRect);                     // tip points at the speaker's portrait

            var bubble = go.GetComponent<PlayerSlotSpeechBubble>();
            bubble.canvasGroup = go.GetComponent<CanvasGroup>();
            // The bubble starts transparent, and Show fades it in. It never blocks or takes
            // pointer input.
            bubble.canvasGroup.alpha = 0f;
            bubble.canvasGroup.blocksRaycasts = false;
            bubble.canvasGroup.interactable = false;
            bubble.label = text;
            bubble.tail = tail;
            // It stays inactive until the first Show call activates it.
            go.SetActive(false);
            return bubble;
        }
    }
}
