using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// Scales a subtree so that a layout sized for the canvas's reference height
    /// covers the viewport's height.
    /// </summary>
    public sealed class RandomEventBoardHeightFitter : MonoBehaviour
    {
        public const float FallbackReferenceHeight = 1080f;

        RectTransform rect;
        Canvas canvas;
        CanvasScaler scaler;

        /// <summary>
        /// Parent a board under the returned rect so this scaling can take the
        /// whole board with it. A rect sitting directly on the canvas cannot be
        /// scaled without also moving the rest of that canvas.
        /// </summary>
        public static RectTransform CreateWrapper(Transform canvasRoot, string name = "Random Event Board (height fit)")
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(canvasRoot, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.gameObject.AddComponent<RandomEventBoardHeightFitter>();
            return rect;
        }

        /// <summary>
        /// How much to scale so the reference height covers <paramref name="screenHeight"/>.
        /// <paramref name="canvasScaleFactor"/> already carries any match to width, so a
        /// canvas that matches width only needs this for what is left over.
        /// </summary>
        public static float Correction(float screenHeight, float referenceHeight, float canvasScaleFactor)
        {
            // With reference 1080 and scale factor 0.5 on a 720-high screen, 540 is fitted and the
            // correction is 720 / 540 = 1.333.
            float fitted = referenceHeight * canvasScaleFactor;
            // A zero or negative size gives 1, avoiding division by zero or a flipped scale.
            if (fitted <= 0 || screenHeight <= 0) return 1;
            return screenHeight / fitted;
        }

        void Awake()
        {
            rect = GetComponent<RectTransform>();
            var host = GetComponentInParent<Canvas>();
            // The root canvas holds the scale factor actually applied to the whole tree.
            canvas = host != null ? host.rootCanvas : null;
            scaler = canvas != null ? canvas.GetComponent<CanvasScaler>() : null;
        }

        void OnEnable() => Apply();
        /// <summary>
        /// Runs every frame so window resizes and scale-factor changes are followed without other
        /// hooks.
        /// </summary>
        void LateUpdate() => Apply();

        void Apply()
        {
            if (rect == null || canvas == null) return;
            float productCanvasHeight = scaler != null && scaler.referenceResolution.y > 0
                ? scaler.referenceResolution.y
                : FallbackReferenceHeight;
            float correction = Correction(Screen.height, productCanvasHeight, canvas.scaleFactor);
            // Only x is compared because x and y are always set together; the check avoids
            // rebuilding layout every frame.
            if (!Mathf.Approximately(rect.localScale.x, correction))
                rect.localScale = new Vector3(correction, correction, 1f);
        }
    }
}
