using System;
using UnityEngine;
using DG.Tweening;
using Syretec.HostUi;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// The title's two poses for its banner and its pair of light strings: the title pose and the lobby pose, snapped or glided
    /// between. Each pose sets the banner's size and top edge and how far each light string stands in from its side and below
    /// the screen's top edge.
    /// </summary>
    public sealed class TitleLobbyPoses : MonoBehaviour, IHostMotion
    {
        /// <summary>The banner, its pivot at its top centre (its art drifts on a UIJitter child).
        /// </summary>
        [Tooltip("The banner, its pivot at its top centre (its art drifts on a UIJitter child).")]
        [SerializeField] private RectTransform banner;
        [SerializeField] private RectTransform lightsLeft;
        [SerializeField] private RectTransform lightsRight;
        [SerializeField] private Pose title;
        [SerializeField] private Pose lobby;
        [SerializeField, Min(0.01f)] private float glideSeconds = 0.4f;

        /// <summary>The current glide tween (null when settled), kept so a settle can cut it in and a snapping pose can drop it.
        /// </summary>
        private Sequence glide;
        [Serializable]
        public struct Pose
        {
            /// <summary>The banner's size (the logo's own aspect).
            /// </summary>
            [Tooltip("The banner's size (the logo's own aspect).")]
            public Vector2 bannerSize;

            /// <summary>The banner's top edge below the top of the screen (reference px).
            /// </summary>
            [Tooltip("The banner's top edge below the top of the screen (reference px).")]
            public float bannerTop;

            /// <summary>The strings of lights: their outer ends from the screen's sides, and their tops below its top edge (reference
            /// px).
            /// </summary>
            [Tooltip("The strings of lights: their outer ends from the screen's sides, and their tops below its top edge (reference px).")]
            public Vector2 lights;
        }

        /// <summary>True at the lobby pose, false at the title pose; set by <see cref="Apply"/>.
        /// </summary>
        public bool IsLobby { get; private set; }

        /// <summary>The glide, running or paused; null when it stands.
        /// </summary>
        public Tween Glide => glide != null && glide.IsActive() ? glide : null;

        /// <summary>Applies a pose: glides there when asked and motion is on and the component is active, else snaps. Any running
        /// glide is dropped first.
        /// </summary>
        public void Apply(bool lobbyPose, bool glideThere)
        {
            // IsLobby is set before Kill, so it names the pose being moved to, even while a glide
            // is still running.
            IsLobby = lobbyPose;
            Pose pose = lobbyPose ? lobby : title;
            // Killing leaves the glide's objects where it stopped them, so a new glide starts from
            // that point without a jump.
            Kill();
            if (!glideThere || !HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                Place(pose);
                return;
            }
            Sequence s = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            if (banner != null)
            {
                s.Insert(0f, banner.DOSizeDelta(pose.bannerSize, glideSeconds).SetEase(Ease.OutCubic));
                s.Insert(0f, banner.DOAnchorPos(new Vector2(0f, -pose.bannerTop), glideSeconds).SetEase(Ease.OutCubic));
            }
            if (lightsLeft != null)
            {
                // The x is measured in from the left for the left string, and negated for the
                // right string, so the pair stands mirrored about the centre.
                s.Insert(0f, lightsLeft.DOAnchorPos(new Vector2(pose.lights.x, -pose.lights.y), glideSeconds).SetEase(Ease.OutCubic));
            }
            if (lightsRight != null)
            {
                s.Insert(0f, lightsRight.DOAnchorPos(new Vector2(-pose.lights.x, -pose.lights.y), glideSeconds).SetEase(Ease.OutCubic));
            }
            glide = s;
        }

        /// <summary>Ends any pose motion at its final values.
        /// </summary>
        public void Settle()
        {
            // Complete, unlike Kill, jumps the tweens to the pose's final values.
            if (glide != null && glide.IsActive()) glide.Complete();
            glide = null;
        }

        /// <summary>Settles when disabled, so the plates never stop short of their pose.
        /// </summary>
        private void OnDisable()
        {
            Settle();
        }

        /// <summary>Places the pose's values at once.
        /// </summary>
        private void Place(Pose pose)
        {
            if (banner != null)
            {
                banner.sizeDelta = pose.bannerSize;
                banner.anchoredPosition = new Vector2(0f, -pose.bannerTop);
            }
            if (lightsLeft != null)
            {
                lightsLeft.anchoredPosition = new Vector2(pose.lights.x, -pose.lights.y);
            }
            if (lightsRight != null)
            {
                lightsRight.anchoredPosition = new Vector2(-pose.lights.x, -pose.lights.y);
            }
        }

        /// <summary>Ends the pose motion at its current values without snapping anything further.
        /// </summary>
        private void Kill()
        {
            // Passing false skips completion, so the objects keep the values they had when
            // stopped.
            if (glide != null && glide.IsActive()) glide.Kill(false);
            glide = null;
        }
    }
}
