using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Syretec.VoteCombat.UI;
using Spine.Unity;

namespace Syretec
{
    /// <summary>
    /// The room's sign lettering: hand-made signs whose LETTERS are drawn by the room, in the current
    /// language, onto sign art that carries NO text.
    /// <para>
    /// The sign art is one file for every language, the way <see cref="QuestEnvironmentDrawingSlots"/>'
    /// drawing art is, and one TMP label is set atop each sign, re-lettered whenever the locale changes.
    /// </para>
    /// <para>
    /// Each label sits in a share of its Spine slot's bounds (<see cref="Sign.textArea"/>) and follows
    /// the slot every frame.
    /// </para>
    /// </summary>
    public sealed class QuestEnvironmentSignSlots : MonoBehaviour
    {
        [Serializable]
        public sealed class Sign
        {
            [Tooltip("The id a quest scene's signs name this sign by (QuestScene.Signs), e.g. \"roof\".")]
            public string id;

            [Tooltip("The Spine slot the blank sign art is drawn in.")]
            [SpineSlot(dataField: "skeleton")] public string spineSlot;

            [Tooltip("Capitals, as a painted sign letters them.")]
            public bool upperCase;

            /// <summary>Where the lettering goes, in shares of the sign art's bounds (x, y from its
            /// bottom-left; width, height).</summary>
            [Tooltip("Where the lettering goes, in shares of the sign art's bounds (x, y from its bottom-left; width, height).")]
            public Rect textArea = new Rect(0.10f, 0.15f, 0.80f, 0.70f);

            [NonSerialized] public TextMeshProUGUI Label;
            [NonSerialized] public Spine.Slot Slot;
        }

        [Tooltip("The lettering (Corvina's, DarumadropOne SDF); a language it lacks letters in falls back like the vote cards.")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color ink = new Color32(74, 46, 28, 255);

        [SerializeField] private SkeletonGraphic skeleton;

        [SerializeField] private float maxFontSize = 72f;

        [SerializeField]
        private List<Sign> signs = new List<Sign>();

        /// <summary>
        /// Per sign id: an optional localisation key and the text to use when that key does not
        /// resolve.
        /// </summary>
        private readonly Dictionary<string, (string key, string text)> lettering
            = new Dictionary<string, (string key, string text)>();

        /// <summary>
        /// Scratch buffer handed by ref to SpineSlotBounds, so it may be replaced with a larger
        /// one.
        /// </summary>
        private float[] vertices = new float[8];

        /// <summary>The ids of the signs this rig has.</summary>
        public IEnumerable<string> SignIds
        {
            get
            {
                foreach (var sign in this.signs)
                {
                    if (!string.IsNullOrEmpty(sign.id)) { yield return sign.id; }
                }
            }
        }

        /// <summary>
        /// Hands every sign its lettering: the text by sign id, and optionally a localisation key per sign.
        /// <para>
        /// The key is resolved here, in the current locale -- at setup and on every locale change --
        /// and the given text is used when the key does not resolve.
        /// </para>
        /// </summary>
        public void Show(IReadOnlyDictionary<string, string> textBySign, Func<string, string> keyFor)
        {
            this.lettering.Clear();
            if (textBySign != null)
            {
                foreach (var pair in textBySign)
                {
                    // Blank text is skipped, so that sign's label ends up hidden in Letter.
                    if (string.IsNullOrWhiteSpace(pair.Value)) { continue; }
                    // The key is worked out once here; only its lookup happens again on each
                    // locale change.
                    this.lettering[pair.Key] = (keyFor != null ? keyFor(pair.Key) : null, pair.Value);
                }
            }

            this.Letter();
        }

        /// <summary>
        /// Subscribed only while enabled, so a locale change while disabled is not seen until Show
        /// runs again.
        /// </summary>
        private void OnEnable() => Localization.OnLocaleChanged += this.Letter;
        private void OnDisable() => Localization.OnLocaleChanged -= this.Letter;

        private void LateUpdate()
        {
            // The lettering has to FOLLOW the sign as it moves, so every visible label is re-placed
            // each frame.
            foreach (var sign in this.signs)
            {
                // activeSelf skips signs Letter hid; a label disabled by Place is still active, so
                // it is placed again and shows once bounds return.
                if (sign.Label != null && sign.Label.gameObject.activeSelf) { this.Place(sign); }
            }
        }

        /// <summary>
        /// (Re-)letters every sign the scene gave lettering: a sign it gave nothing has its label hidden.
        /// </summary>
        private void Letter()
        {
            foreach (var sign in this.signs)
            {
                if (string.IsNullOrEmpty(sign.id)) { continue; }
                if (!this.lettering.TryGetValue(sign.id, out var writing))
                {
                    if (sign.Label != null) { sign.Label.gameObject.SetActive(false); }
                    continue;
                }

                string text = writing.key != null
                    && Localization.T(writing.key) is string looked && looked != writing.key
                    ? looked : writing.text;
                if (sign.upperCase) { text = Localization.ToUpper(text); }

                var label = this.LabelFor(sign);
                VoteCombatScriptFont.SetText(label, this.font, text, 0.14f);
                label.gameObject.SetActive(true);
                this.Place(sign);
            }
        }

        private TextMeshProUGUI LabelFor(Sign sign)
        {
            if (sign.Label != null) { return sign.Label; }
            var label = new GameObject($"[Sign: {sign.id}]", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            // Under the rig's own skeleton, so it inherits its transform and canvas.
            label.rectTransform.SetParent(this.skeleton != null ? this.skeleton.transform : this.transform, false);
            // Centre anchors and pivot make localPosition in Place the box's centre, in the
            // skeleton's local space.
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = label.rectTransform.pivot
                = new Vector2(0.5f, 0.5f);

            label.font = this.font;
            label.color = this.ink;
            label.alignment = TextAlignmentOptions.Center;
            // AUTO-SIZE: TMP shrinks the text to the box, up to maxFontSize.
            label.enableAutoSizing = true;
            label.fontSizeMin = 4f;
            label.fontSizeMax = this.maxFontSize;
            label.textWrappingMode = TextWrappingModes.Normal;
            // Text that still does not fit is truncated rather than painted past the sign.
            label.overflowMode = TextOverflowModes.Truncate;
            label.margin = Vector4.zero;
            label.richText = false; // A sentence with a "{" in it should stay a sentence.
            label.raycastTarget = false;

            sign.Label = label;
            return label;
        }

        /// <summary>
        /// Fits the lettering box into the sign art's bounds, as <see cref="SpineSlotBounds"/> reports them.
        /// </summary>
        private void Place(Sign sign)
        {
            if (this.skeleton == null || this.skeleton.Skeleton == null) { return; }

            // The slot is looked up once and cached; a missing slot is looked up again each frame,
            // because null triggers a retry.
            sign.Slot ??= this.skeleton.Skeleton.FindSlot(sign.spineSlot);
            if (sign.Slot == null || !SpineSlotBounds.TryGet(this.skeleton, sign.Slot, ref this.vertices, out var bounds))
            {
                // No bounds for this slot, so there is nothing to fit the lettering into: hide it.
                sign.Label.enabled = false;
                return;
            }
            sign.Label.enabled = true;

            var places = sign.textArea;
            // textArea shares turn into local units: bounds 200 wide starting at x = -100 with
            // xMin 0.1 give a corner at x = -80.
            var corner = new Vector2(
                bounds.xMin + places.xMin * bounds.width,
                bounds.yMin + places.yMin * bounds.height);
            var size = new Vector2(places.width * bounds.width, places.height * bounds.height);
            // localPosition is the centre, so it is the corner plus half the size.
            sign.Label.rectTransform.localPosition = corner + size * 0.5f;
            sign.Label.rectTransform.sizeDelta = size;
        }
    }
}
