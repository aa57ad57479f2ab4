using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The leader's copy of what each writer is drawing right now — ONE disc per person, moved to
    /// wherever they last pressed, with their name on a small tag above it. A disc is not a record:
    /// it jumps, lingers briefly and fades.
    /// </summary>
    public sealed class GroupDrawingPenLayer : MonoBehaviour
    {
        public const float VisibleSeconds = 1.4f;

        /// <summary>Dot size as a share of the board width.</summary>
        private const float DotShare = 0.06f;
        /// <summary>The name tag's height as a share of the board width.</summary>
        private const float TagShare = 0.10f;

        private TMP_FontAsset nameFont;

        /// <summary>Build the pens under <paramref name="canvas"/> — a full-board overlay container.</summary>
        public static GroupDrawingPenLayer Create(RectTransform canvas, TMP_FontAsset nameFont)
        {
            var go = new GameObject("Pens", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(canvas, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var layer = go.AddComponent<GroupDrawingPenLayer>();
            layer.nameFont = nameFont;
            return layer;
        }

        /// <summary>
        /// Move one pen to each writer's newest point — one entry per person in
        /// <paramref name="recent"/>. Everyone not named this refresh comes down.
        /// </summary>
        public void Show(IReadOnlyList<GroupDrawingPen> recent, float now,
                         Func<string, Color> colourOf, Func<string, string> nameOf)
        {
            // Everything below is sized from the board width, so dots and tags keep their
            // proportions on any board size.
            Vector2 size = ((RectTransform)transform).rect.size;
            float dotSize = size.x * DotShare;
            float tagHeight = size.x * TagShare;
            // The shown set is rebuilt on every refresh, and pens left out of it are hidden
            // further down.
            shown.Clear();

            foreach (GroupDrawingPen pen in recent)
            {
                if (!pens.TryGetValue(pen.PlayerId, out PenView view))
                {
                    view = CreatePen(pen.PlayerId);
                    pens[pen.PlayerId] = view;
                }
                shown.Add(pen.PlayerId);

                // Linger after the hand has gone, then fade — so a glance lands on a colour rather
                // than an empty board.
                float age = now - pen.At;
                // The pen is fully opaque for 0.7 s, then fades out linearly over the next 0.7 s.
                // For example, an age of 1.05 s gives alpha 0.5, and an age of 1.4 s or more
                // (VisibleSeconds) gives alpha 0.
                float alpha = 1f - Mathf.Clamp01((age - 0.7f) / 0.7f);

                Color colour = colourOf(pen.PlayerId);
                // Positions are normalised from the top-left, while anchored positions are
                // centre-origin with y pointing up. For example, (0.25, 0.25) on a 400×300 board
                // maps to (−100, 75).
                var position = new Vector2(
                    (pen.Position.x - 0.5f) * size.x,
                    (0.5f - pen.Position.y) * size.y);

                view.Dot.rectTransform.sizeDelta = new Vector2(dotSize, dotSize);
                view.Dot.rectTransform.anchoredPosition = position;
                view.Dot.color = new Color(colour.r, colour.g, colour.b, alpha);
                // The outline offset is 8% of the dot size, down and to the right.
                view.Ring.effectDistance = new Vector2(dotSize * 0.08f, -dotSize * 0.08f);
                view.Dot.gameObject.SetActive(true);

                string name = nameOf(pen.PlayerId) ?? string.Empty;
                Label(view, name, tagHeight);

                view.Tag.rectTransform.anchoredPosition = position
                    + new Vector2(0f, dotSize * 0.5f + tagHeight * 0.15f);
                view.Tag.color = new Color(colour.r, colour.g, colour.b, alpha);
                view.Name.alpha = alpha;
                view.Tag.gameObject.SetActive(true);
            }

            foreach (var entry in pens)
            {
                if (shown.Contains(entry.Key)) continue;
                entry.Value.Dot.gameObject.SetActive(false);
                entry.Value.Tag.gameObject.SetActive(false);
            }
        }

        // ---- drawing

        private void Label(PenView view, string text, float tagHeight)
        {
            // The text and size are remeasured only when the name or the tag height changes,
            // because GetPreferredValues is a layout pass.
            if (text == view.Text && Mathf.Approximately(tagHeight, view.TagHeight)) return;
            view.Text = text;
            view.TagHeight = tagHeight;
            view.Name.text = text;
            view.Name.fontSize = tagHeight * 0.62f;

            // The tag is as wide as its name asks.
            float width = view.Name.GetPreferredValues(text).x;
            // The padding is 0.45 of the tag height on each side of the name.
            view.Tag.rectTransform.sizeDelta = new Vector2(width + tagHeight * 0.9f, tagHeight);
        }

        private PenView CreatePen(string playerId)
        {
            var view = new PenView { Dot = NewDisc("Pen " + playerId, transform, RuntimeDiscSprite.Get()) };
            view.Ring = view.Dot.gameObject.AddComponent<Outline>();
            view.Ring.effectColor = new Color(1f, 1f, 1f, 0.9f);

            view.Tag = NewDisc("Name " + playerId, transform, RuntimeDiscSprite.GetSliced());
            view.Tag.type = Image.Type.Sliced;
            view.Tag.pixelsPerUnitMultiplier = 2f;
            // The tag stands *on* the dot: its bottom edge meets the dot's top.
            view.Tag.rectTransform.pivot = new Vector2(0.5f, 0f);

            var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var labelRect = label.rectTransform;
            labelRect.SetParent(view.Tag.rectTransform, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            label.font = nameFont;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.outlineColor = new Color32(30, 20, 20, 255);
            label.outlineWidth = 0.2f;
            label.raycastTarget = false;
            view.Name = label;
            return view;
        }

        private static Image NewDisc(string name, Transform parent, Sprite sprite)
        {
            var image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
            image.rectTransform.SetParent(parent, false);
            image.sprite = sprite;
            image.raycastTarget = false;
            return image;
        }

        // ---- state

        private sealed class PenView
        {
            public Image Dot;
            public Outline Ring;
            public Image Tag;
            public TMP_Text Name;
            public string Text;
            public float TagHeight;
        }

        private readonly Dictionary<string, PenView> pens = new Dictionary<string, PenView>(StringComparer.Ordinal);
        private readonly HashSet<string> shown = new HashSet<string>(StringComparer.Ordinal);
    }
}
