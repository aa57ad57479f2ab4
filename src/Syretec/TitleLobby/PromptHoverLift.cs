using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Syretec.HostUi;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// The arming moment: while the pointer is over it, the plaque rises,
    /// grows with a small wiggle, and its label brightens; its glyph seat
    /// beats and a warm glow comes up behind the plaque (its own sibling,
    /// drawn before it). Reversible the instant the pointer leaves. The rest
    /// pose is its own, and `OnDisable` puts it back exactly.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class PromptHoverLift : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private float lift = 10f;
        [Tooltip("Armed, the plaque grows to this (its art stays at most 1:1 on a 4K screen: the 72 px prompt plaque rests at 0.9 of its art).")]
        [SerializeField, Min(1f)] private float scale = 1.11f;
        [Tooltip("The arming wiggle's swing (degrees) as the plaque lifts.")]
        [SerializeField] private float wiggle = 3f;
        [SerializeField, Min(0.01f)] private float seconds = 0.16f;
        [Tooltip("The label: its ink brightens while armed.")]
        [SerializeField] private TMP_Text label;
        [SerializeField] private Color armedInk = new Color32(184, 58, 44, 255); // #B83A2C
        [Tooltip("The glyph's seat: its disc beats while armed, drawing in (never enlarged past its art).")]
        [SerializeField] private RectTransform glyph;
        [SerializeField, Range(0.5f, 1f)] private float beatScale = 0.88f;
        [SerializeField, Min(0.1f)] private float beatSeconds = 0.6f;
        [Tooltip("A warm glow behind the plaque (its own sibling, drawn before it): clear at rest, up while armed.")]
        [SerializeField] private Graphic glow;
        [SerializeField, Range(0f, 1f)] private float armedGlow = 0.8f;

        private Vector2 rest;
        private Color restInk;
        private bool lifted;
        private Sequence motion;
        private Tween beat;

        /// <summary>True while the plaque is lifted.</summary>
        public bool Armed => lifted;

        public void OnPointerEnter(PointerEventData eventData) => Arm(true);

        public void OnPointerExit(PointerEventData eventData) => Arm(false);

        private void Arm(bool up)
        {
            // Repeated enters or exits are ignored, so the rest pose captured below is never
            // overwritten by a lifted pose.
            if (lifted == up)
            {
                return;
            }
            RectTransform self = (RectTransform)transform;
            if (up)
            {
                // Captured only on the way up, and only while no drop is still in flight, so the
                // plaque sits at rest; a drop later returns to this spot.
                if (!motion.IsActive())
                {
                    rest = self.anchoredPosition;
                }
                if (label != null)
                {
                    restInk = label.color;
                }
            }
            lifted = up;

            // Killing mid-flight leaves the plaque wherever it was, so the drop eases from there
            // instead of snapping back to rest first.
            motion.Kill();
            beat.Kill();
            // Clears any half-finished wiggle or beat so the next swing and beat start from true.
            self.localRotation = Quaternion.identity;
            if (glyph != null)
            {
                glyph.localScale = Vector3.one;
            }
            if (label != null)
            {
                label.color = up ? armedInk : restInk;
            }
            Glow(up ? armedGlow : 0f);

            Vector2 anchor = up ? rest + new Vector2(0f, lift) : rest;
            Vector3 grown = new Vector3(up ? scale : 1f, up ? scale : 1f, 1f);
            // Motion off, or the object inactive so no tween can run: snap straight to the end
            // pose.
            if (!HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                self.anchoredPosition = anchor;
                self.localScale = grown;
                self.localRotation = Quaternion.identity;
                return;
            }
            motion = DOTween.Sequence()
                .Join(self.DOAnchorPos(anchor, seconds)
                    .SetEase(up ? Ease.OutBack : Ease.OutQuad))
                .Join(self.DOScale(grown, seconds)
                    .SetEase(up ? Ease.OutBack : Ease.OutQuad))
                .SetUpdate(true)
                .SetLink(gameObject);
            if (up)
            {
                // The arming wiggle: a clean damped swing, back to true.
                motion.Insert(0f, self.DOPunchRotation(
                    new Vector3(0f, 0f, wiggle), seconds * 2f,
                    vibrato: 2, elasticity: 0.5f));
                if (glyph != null)
                {
                    // The armed beat: the invitation opens and draws in,
                    // within its own 72 px art.
                    beat = glyph.DOScale(beatScale, beatSeconds * 0.5f)
                        .SetEase(Ease.InOutSine)
                        .SetLoops(-1, LoopType.Yoyo)
                        .SetUpdate(true)
                        .SetLink(gameObject);
                }
            }
        }

        private void OnDisable()
        {
            motion.Kill();
            beat.Kill();
            // Nothing to restore at rest; the kills above still stop any drop in flight.
            if (!lifted)
            {
                return;
            }
            lifted = false;
            RectTransform self = (RectTransform)transform;
            // Restores the captured pose exactly, since a disabled object cannot finish its drop
            // tween.
            self.anchoredPosition = rest;
            self.localScale = Vector3.one;
            self.localRotation = Quaternion.identity;
            if (glyph != null)
            {
                glyph.localScale = Vector3.one;
            }
            if (label != null)
            {
                label.color = restInk;
            }
            Glow(0f);
        }

        /// <summary>
        /// Touches only alpha, keeping the glow's own colour.
        /// </summary>
        private void Glow(float alpha)
        {
            if (glow == null)
            {
                return;
            }
            Color glowColor = glow.color;
            glowColor.a = alpha;
            glow.color = glowColor;
        }
    }
}
