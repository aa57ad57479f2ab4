/*
 * Builds and refreshes a row of portrait images inside a canvas. Create makes a RectTransform that
 * stretches across the parent horizontally, adds a layout group that centers fixed-size children,
 * and attaches this component. SetPortraits counts the non-null sprites, grows a pool of Image
 * children to that count, fills the images in order while dimming the empty-slot placeholder and
 * bouncing the requested positions, and hides the images left over. The pool never shrinks, and
 * the bounce tweens are killed per image transform on destroy.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Horizontal portrait strip rendered inside a world-space <see cref="Canvas"/>. Each cell is
    /// a fixed-size <see cref="Image"/> of <see cref="portraitSizeUi"/>, laid out by a
    /// <see cref="HorizontalLayoutGroup"/>.
    /// </summary>
    public class WorldSpacePortraitStrip : MonoBehaviour
    {
        private const float DefaultPortraitSizeUi = 63f;
        private const float DefaultSpacingUi = 4f;
        /// <summary>
        /// Alpha given to the PortraitSpriteLibrary.EmptySlot placeholder so an unfilled slot reads
        /// dimmer than a real portrait.
        /// </summary>
        private const float EmptySlotAlpha = 0.75f;
        /// <summary>
        /// A bounce grows a portrait from 60% to full scale over 0.35 s with an OutBack overshoot.
        /// </summary>
        private const float BounceFromScale = 0.6f;
        private const float BounceDuration = 0.35f;

        private HorizontalLayoutGroup layout;
        /// <summary>
        /// Pooled images in child order; unused ones are deactivated, not destroyed.
        /// </summary>
        private readonly List<Image> portraitImages = new List<Image>();
        private float portraitSizeUi = DefaultPortraitSizeUi;

        /// <summary>
        /// Builds a strip GameObject under <paramref name="parent"/>. Caller's <paramref name="parent"/>
        /// should be a UI Canvas's <see cref="RectTransform"/> so the strip inherits world-space
        /// layout.
        /// </summary>
        public static WorldSpacePortraitStrip Create(RectTransform parent, float portraitSizeUi = DefaultPortraitSizeUi, float spacingUi = DefaultSpacingUi, float verticalOffsetUi = 0f)
        {
            GameObject go = new GameObject("PortraitStrip", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, worldPositionStays: false);
            // Stretches across the parent's width, centered vertically, one portrait tall, with
            // verticalOffsetUi shifting it up or down.
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot     = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, verticalOffsetUi);
            rect.sizeDelta = new Vector2(0f, portraitSizeUi);

            HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            // Children are not resized, so each portrait keeps the square size set in
            // CreatePortraitImage.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.spacing = spacingUi;
            // Side padding always uses the default 4 units, whatever spacingUi is passed.
            layout.padding = new RectOffset((int)DefaultSpacingUi, (int)DefaultSpacingUi, 0, 0);

            WorldSpacePortraitStrip strip = go.AddComponent<WorldSpacePortraitStrip>();
            strip.layout = layout;
            strip.portraitSizeUi = portraitSizeUi;
            return strip;
        }

        /// <summary>
        /// Replaces the displayed portraits with <paramref name="sprites"/>. Null entries are skipped;
        /// passing an empty list clears the strip. Reuses pooled <see cref="Image"/> children across
        /// calls so steady-state updates stay allocation-free. <paramref name="bounceIndices"/> plays a
        /// growth punch on just-acquired slots.
        /// </summary>
        public void SetPortraits(IReadOnlyList<Sprite> sprites, ICollection<int> bounceIndices = null)
        {
            // Counting first lets the pool grow before any image is written.
            int visibleCount = 0;
            if (sprites != null)
            {
                for (int i = 0; i < sprites.Count; i++)
                {
                    if (sprites[i] != null) visibleCount++;
                }
            }

            while (portraitImages.Count < visibleCount)
            {
                portraitImages.Add(CreatePortraitImage());
            }

            int written = 0;
            if (sprites != null)
            {
                for (int i = 0; i < sprites.Count; i++)
                {
                    Sprite sprite = sprites[i];
                    if (sprite == null) continue;

                    // written compacts out nulls: with [A, null, B], images 0 and 1 show A and B,
                    // and bounceIndices {1} bounces B.
                    Image image = portraitImages[written];
                    image.gameObject.SetActive(true);
                    image.sprite = sprite;
                    // Compared by reference against the shared placeholder sprite.
                    float targetAlpha = sprite == PortraitSpriteLibrary.EmptySlot ? EmptySlotAlpha : 1f;
                    var color = image.color;
                    color.a = targetAlpha;
                    image.color = color;

                    if (bounceIndices != null && bounceIndices.Contains(written))
                    {
                        PlayBounceIn(image.transform);
                    }
                    else
                    {
                        // Resets a reused image that bounced earlier to full size.
                        image.transform.localScale = Vector3.one;
                    }
                    written++;
                }
            }

            for (int i = written; i < portraitImages.Count; i++)
            {
                // Extra images are hidden and stay pooled for later calls.
                portraitImages[i].gameObject.SetActive(false);
            }
        }

        public void Clear()
        {
            SetPortraits(null, null);
        }

        private void PlayBounceIn(Transform portrait)
        {
            // Outside play mode no tween runs and the image keeps its current scale.
            if (portrait == null || !Application.isPlaying) return;
            // Kills an earlier bounce on the same portrait so the new one restarts from 0.6.
            DOTween.Kill(portrait, false);
            portrait.localScale = Vector3.one * BounceFromScale;
            // Targeting the transform lets the Kill above and OnDestroy find this tween.
            portrait.DOScale(Vector3.one, BounceDuration).SetEase(Ease.OutBack).SetTarget(portrait);
        }

        private void OnDestroy()
        {
            // Bulk-kill for teardown, including the per-portrait bounce tweens.
            DOTween.Kill(gameObject, false);
            // Bounce tweens target each image's transform rather than this GameObject, so they are
            // killed one by one.
            foreach (Image image in portraitImages)
            {
                if (image != null) DOTween.Kill(image.transform, false);
            }
        }

        private UnityEngine.UI.Image CreatePortraitImage()
        {
            GameObject go = new GameObject("Portrait", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(transform, worldPositionStays: false);
            // Square cell, and preserveAspect fits sprites of other shapes inside it without
            // stretching.
            rect.sizeDelta = new Vector2(portraitSizeUi, portraitSizeUi);

            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }
    }
}
