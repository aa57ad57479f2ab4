using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    // Swaps Images to their compact cuts while this rect is shorter than a threshold, and
    // back to the full pieces otherwise. Rechecked on enable and on every size change.
    [RequireComponent(typeof(RectTransform))]
    public sealed class HostCompactArt : UIBehaviour
    {
        [Serializable]
        public struct Swap
        {
            public Image image;
            public Sprite full;     // the full piece
            public Sprite compact;  // its compact cut
        }

        [Tooltip("Each Image and its two cuts.")]
        [SerializeField] Swap[] swaps = Array.Empty<Swap>();
        [Tooltip("Below this height (reference px) the compact cuts are worn.")]
        [SerializeField, Min(0)] float below = 145f;

        public bool Compact { get; private set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        protected override void OnRectTransformDimensionsChange() => Apply();

        // Compact when the measured height is positive and below the threshold.
        public static bool WearsCompact(float height, float threshold) => height > 0f && height < threshold;

        void Apply()
        {
            Compact = WearsCompact(((RectTransform)transform).rect.height, below);
            foreach (var swap in swaps)
            {
                if (swap.image == null) continue;
                // If a swap has no compact cut, the full piece stays while compact. If neither
                // sprite is set, the image is left as it is.
                var sprite = Compact && swap.compact != null ? swap.compact : swap.full;
                // The sprite is only assigned when it differs, which avoids dirtying the Image on
                // every size change.
                if (sprite != null && swap.image.sprite != sprite) swap.image.sprite = sprite;
            }
        }
    }
}
