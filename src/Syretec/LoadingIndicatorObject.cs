using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// A simple ellipsis loading animation that uses DOTween to animate dots from a pale tint to a target color.
    /// The animation is triggered by wait indication UI elements (like QuestInvitationWaitObject) to indicate
    /// that something is loading or being processed.
    /// </summary>
    /// <remarks>
    /// <para><b>How it works:</b></para>
    /// <para>
    /// The indicator animates child UI Images (dots) using DOTween's color transitions.
    /// Each dot has a staggered delay, and the animation loops infinitely back and forth.
    /// </para>
    /// <para><b>Required components:</b></para>
    /// <para>
    /// 1. <b>Container GameObject:</b> Add this script to a parent GameObject and optionally assign
    /// it to the <c>container</c> field. If <c>container</c> is left <c>null</c>, the script uses
    /// its own GameObject.
    /// </para>
    /// <para>
    /// 2. <b>Bubble Images:</b> <c>bubbleImages</c> should typically contain three child <c>Image</c>
    /// components. The script uses this list at runtime and does not auto-discover children.
    /// </para>
    /// <para><b>Inspector fields:</b></para>
    /// <para><b>• Container</b> (GameObject, optional): Parent whose active state is toggled. Leave <c>null</c> to use self.</para>
    /// <para><b>• Bubble Images</b> (List&lt;Image&gt;): Image components that animate.</para>
    /// <para>
    /// 3. <b>Target Color:</b> Unless a color is passed to <c>Initialize()</c> or <c>SetTargetColor()</c>,
    /// the first Bubble Image's color is used as the target.
    /// </para>
    /// <para><b>Example Setup:</b></para>
    /// <para>
    /// ```
    /// LoadingIndicatorObject (script)
    ///   ├─ (optional Container reference if this is on a child)
    ///   ├─ Dot1 (Image)    ← Animated 1st
    ///   ├─ Dot2 (Image)    ← Animated 2nd (1/3 s delay)
    ///   └─ Dot3 (Image)    ← Animated 3rd (2/3 s delay)
    /// ```
    /// </para>
    /// <para><b>How to use:</b></para>
    /// <para>1. Call <c>SetActive(true)</c> to start the infinite ellipsis animation.</para>
    /// <para>2. Call <c>SetActive(false)</c> to stop and hide the animation.</para>
    /// </remarks>
    public class LoadingIndicatorObject : MonoBehaviour
    {
        [SerializeField] GameObject container;
        [SerializeField] List<Image> bubbleImages;

        bool initialized;
        Color targetColor = Color.white;

        /// <summary>
        /// A destroyed container compares equal to null under Unity's overloaded operator, so this
        /// falls back to this object.
        /// </summary>
        GameObject Container => container != null ? container : gameObject;

        /// <summary>
        /// Optional: runtime initialization with an explicit target color.
        /// </summary>
        public void Initialize(Color? targetColorOverride = null)
        {
            if (targetColorOverride.HasValue)
            {
                targetColor = targetColorOverride.Value;
            }
            // Without an override, the first bubble's serialized color is the target.
            else if (bubbleImages != null && bubbleImages.Count > 0 && bubbleImages[0] != null)
            {
                targetColor = bubbleImages[0].color;
            }

            initialized = true;
        }

        /// <summary>
        /// Sets the target color for the loading animation at runtime.
        /// Use this to change the color when the indicator is reused for different purposes.
        /// </summary>
        public void SetTargetColor(Color color)
        {
            targetColor = color;
            initialized = true;
        }

        /// <summary>
        /// Activates or deactivates both the GameObject and the ellipsis animation.
        /// When active, the dots animate toward the target color infinitely.
        /// </summary>
        public void SetActive(bool isActive)
        {
            // Repeated calls with the same state are ignored, so tweens are not stacked on the dots.
            var alreadyShowing = Container != null && Container.activeSelf;
            // The guard reads activeSelf, so a container that is active but whose parent is hidden
            // still counts as showing and won't restart.
            if (alreadyShowing == isActive)
            {
                return;
            }

            if (!initialized)
            {
                // Lazy initialization reads the first dot's color before any tween changes it.
                // Initializing after the colors were pale-tinted would capture the wrong target.
                Initialize();
            }

            if (isActive)
            {
                if (Container != null)
                {
                    Container.SetActive(true);
                }

                if (bubbleImages == null)
                {
                    return;
                }

                // Max(1, ...) keeps the division valid for an empty list. With 3 dots the interval
                // is 1/3 s, so the delays are 0, 1/3 and 2/3 s.
                var bubbleCount = Mathf.Max(1, bubbleImages.Count);
                var intervalDuration = 1f / bubbleCount;

                // The start color is 40% of the way from white to the target, so a red target
                // starts as a light pink.
                var fromColor = Color.Lerp(Color.white, targetColor, 0.4f);

                for (var i = 0; i < bubbleImages.Count; i++)
                {
                    var image = bubbleImages[i];
                    if (image == null)
                    {
                        continue;
                    }

                    // DOTween fade-in-out animation per bubble image

                    // Kill any tween still alive on this bubble before restarting.
                    image.DOKill();
                    image.color = fromColor; // start from a pale tint of the target
                    image.DOColor(targetColor, 1f) // over 1 second fade to the target color
                    .SetDelay(i * intervalDuration) // stagger start based on bubble index
                    .SetLoops(-1, LoopType.Yoyo) // infinite loop, yoyoed
                    .SetEase(Ease.InOutSine) // smooth fade
                    .SetLink(image.gameObject); // kill tween if object destroyed
                }
            }
            else
            {
                // Tweens are stopped before hiding, so the dots keep whatever color they had
                // reached; the next show resets them to the pale tint.
                StopTweens();
                if (Container != null)
                {
                    Container.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Stops the tweens and sets every dot to the target color, leaving the indicator's active state unchanged.
        /// </summary>
        public void FreezeToTargetColor()
        {
            StopTweens();
            if (bubbleImages == null)
            {
                return;
            }
            foreach (var image in bubbleImages)
            {
                if (image != null)
                {
                    image.color = targetColor;
                }
            }
        }

        void StopTweens()
        {
            if (bubbleImages == null)
            {
                return;
            }
            foreach (var image in bubbleImages)
            {
                if (image == null)
                {
                    continue;
                }
                image.DOKill();
            }
        }

        void OnDisable()
        {
            // OnDisable also runs when this object is disabled or destroyed, so the tweens never
            // outlive the indicator.
            StopTweens();
            // Hide the container so the next SetActive(true) restarts the animation. A container that is
            // this object or one of its ancestors is already deactivating and cannot be toggled here.
            if (Container != null && !transform.IsChildOf(Container.transform))
            {
                Container.SetActive(false);
            }
        }
    }
}
