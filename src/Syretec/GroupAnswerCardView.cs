using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The shared card of a group-answer round, on the main display: one row per writer, their
    /// name in their seat colour over the text on their pad. It wears the voting slot's frame and
    /// fonts so the two cards read as the same object, and sits just under the player grid.
    /// </summary>
    public sealed class GroupAnswerCardView : MonoBehaviour
    {
        /// <summary>The card's size as shares of the canvas (width, height).</summary>
        private static readonly Vector2 CardShare = new Vector2(0.46f, 0.52f);
        /// <summary>Inner margin as a share of the card's height.</summary>
        private const float MarginShare = 0.07f;
        /// <summary>A writer's name line as a share of their row's height.</summary>
        private const float NameShare = 0.34f;
        /// <summary>Text size as a share of the row height, before the card's own limits.</summary>
        private const float TextShare = 0.34f;
        private const float MaxTextSize = 44f;
        private const float MaxNameSize = 28f;

        private Transform playerGrid;
        private Image frame;
        private RectTransform body;
        private TMP_Text answerTemplate;
        private TMP_FontAsset nameFont;
        private readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// Builds the card (hidden) under <paramref name="canvas"/>. <paramref name="frameSprite"/>,
        /// <paramref name="answerTemplate"/> (font and colour of the answer text) and
        /// <paramref name="nameFont"/> may be null: the card then keeps a plain look.
        /// </summary>
        public static GroupAnswerCardView Create(Transform canvas, Transform playerGrid, Sprite frameSprite,
            TMP_Text answerTemplate, TMP_FontAsset nameFont)
        {
            var go = new GameObject("GroupAnswerCard", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(canvas, false);
            rect.anchorMin = new Vector2(0.5f - CardShare.x / 2f, 0.5f - CardShare.y / 2f + 0.08f);
            rect.anchorMax = new Vector2(0.5f + CardShare.x / 2f, 0.5f + CardShare.y / 2f + 0.08f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var view = go.AddComponent<GroupAnswerCardView>();
            view.playerGrid = playerGrid;
            view.answerTemplate = answerTemplate;
            view.nameFont = nameFont;

            view.frame = go.AddComponent<Image>();
            view.frame.sprite = frameSprite;
            view.frame.type = frameSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            view.frame.color = frameSprite != null ? Color.white : new Color(0.96f, 0.91f, 0.80f, 1f);
            view.frame.raycastTarget = false;

            var bodyGo = new GameObject("Rows", typeof(RectTransform));
            view.body = (RectTransform)bodyGo.transform;
            view.body.SetParent(rect, false);
            view.body.anchorMin = new Vector2(MarginShare, MarginShare);
            view.body.anchorMax = new Vector2(1f - MarginShare, 1f - MarginShare);
            view.body.offsetMin = view.body.offsetMax = Vector2.zero;

            go.SetActive(false);
            return view;
        }

        public void Show()
        {
            // Just under the player grid, so the seats stay readable over the card.
            if (playerGrid != null && playerGrid.parent == transform.parent)
            {
                int gridIndex = playerGrid.GetSiblingIndex();
                int index = transform.GetSiblingIndex() < gridIndex ? gridIndex - 1 : gridIndex;
                transform.SetSiblingIndex(Mathf.Max(0, index));
            }
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws one row per entry, top to bottom, and hides rows left over from a larger round.
        /// <paramref name="segmentLength"/> is each writer's character budget: the text size is
        /// chosen so a full pad fits its row.
        /// </summary>
        public void Render(IReadOnlyList<GroupAnswerCardEntry> entries, int segmentLength)
        {
            int count = entries != null ? entries.Count : 0;
            float bodyHeight = body.rect.height;
            float rowHeight = count > 0 ? bodyHeight / count : bodyHeight;
            // Longer budgets wrap onto more lines, so the text shrinks with the budget.
            float lines = Mathf.Max(1f, Mathf.Ceil(Mathf.Max(1, segmentLength) / 40f));
            float textSize = Mathf.Min(MaxTextSize, rowHeight * (1f - NameShare) * TextShare * 2f / lines);
            float nameSize = Mathf.Min(MaxNameSize, rowHeight * NameShare * 0.8f);

            for (int i = 0; i < count; i++)
            {
                if (i >= rows.Count) rows.Add(CreateRow(i));
                Row row = rows[i];
                GroupAnswerCardEntry entry = entries[i];

                float top = 1f - (float)i / count;
                float bottom = 1f - (float)(i + 1) / count;
                row.Root.anchorMin = new Vector2(0f, bottom);
                row.Root.anchorMax = new Vector2(1f, top);
                row.Root.offsetMin = row.Root.offsetMax = Vector2.zero;

                row.Name.text = entry.Writer.Name ?? string.Empty;
                row.Name.color = entry.Writer.Color;
                row.Name.fontSize = nameSize;
                row.Text.text = entry.Text ?? string.Empty;
                row.Text.fontSize = textSize;
                row.Root.gameObject.SetActive(true);
            }

            for (int i = count; i < rows.Count; i++) rows[i].Root.gameObject.SetActive(false);
        }

        private Row CreateRow(int index)
        {
            var go = new GameObject("Writer " + index, typeof(RectTransform));
            var root = (RectTransform)go.transform;
            root.SetParent(body, false);

            TextMeshProUGUI name = NewLabel("Name", root, new Vector2(0f, 1f - NameShare), Vector2.one);
            name.font = nameFont != null ? nameFont : name.font;
            name.alignment = TextAlignmentOptions.Left;

            TextMeshProUGUI text = NewLabel("Text", root, Vector2.zero, new Vector2(1f, 1f - NameShare));
            if (answerTemplate != null)
            {
                text.font = answerTemplate.font;
                text.color = answerTemplate.color;
            }
            else
            {
                text.color = new Color(0.2f, 0.14f, 0.1f, 1f);
            }
            text.alignment = TextAlignmentOptions.TopLeft;
            // Player-written text shows literally, never parsed as tags.
            text.richText = false;

            return new Row { Root = root, Name = name, Text = text };
        }

        private static TextMeshProUGUI NewLabel(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var label = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            RectTransform rect = label.rectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            label.raycastTarget = false;
            return label;
        }

        private sealed class Row
        {
            public RectTransform Root;
            public TMP_Text Name;
            public TMP_Text Text;
        }
    }
}
