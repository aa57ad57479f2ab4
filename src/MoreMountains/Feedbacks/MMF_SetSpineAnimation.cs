/*
 * Wraps a SpineAnimationSetter as a feedback: when the feedback is added, it reuses the setter
 * already assigned or found on the owner's GameObject, and adds a new one only when none exists.
 * Playing the feedback calls ApplyAnimation on that setter, and the feedback reports no duration
 * of its own.
 */
using UnityEngine;
using DG.Tweening;
using Spine.Unity;
using UnityEngine.UI;

namespace MoreMountains.Feedbacks
{
    /// <summary>
    /// This feedback will let you trigger a new animation on the specified Spine feedback
    /// </summary>
    [AddComponentMenu("")]
    [FeedbackHelp("Activates a SpineAnimationSetter component.")]
    [FeedbackPath("Spine/SpineAnimationSetter")]
    public class MMF_SetSpineAnimation : MMF_Feedback
    {
        /// <summary>
        /// Static, so setting it false disables every instance of this feedback type at once; both
        /// play and stop check it.
        /// </summary>
        public static bool FeedbackTypeAuthorized = true;

        [MMFInspectorGroup("Spine Settings", true, 12, true)]
        [Tooltip("The SpineAnimationSetter that will be triggered.")]
        public SpineAnimationSetter spineAnimationSetter;

        public override float FeedbackDuration { get { return 0f; } }

        public override void OnAddFeedback()
        {
            base.OnAddFeedback();
            // An inspector-assigned setter is kept; only an empty field falls back to the owner's
            // own component, so adding the feedback again reuses it instead of stacking
            // duplicates.
            if (spineAnimationSetter == null)
            {
                spineAnimationSetter = Owner.gameObject.GetComponent<SpineAnimationSetter>();
            }
            if (spineAnimationSetter == null)
            {
                Debug.Log("adding spine component on gameobject: " + Owner.gameObject, Owner.gameObject);
                spineAnimationSetter = Owner.gameObject.AddComponent<SpineAnimationSetter>();
            }
        }

        protected override void CustomInitialization(MMF_Player owner)
        {
            base.CustomInitialization(owner);
        }

        protected override void CustomPlayFeedback(Vector3 position, float feedbacksIntensity = 1.0f)
        {
            // A missing setter makes play a silent no-op rather than a null dereference.
            if (!Active || !FeedbackTypeAuthorized || spineAnimationSetter == null)
            {
                return;
            }

            spineAnimationSetter.ApplyAnimation();
        }

        protected override void CustomStopFeedback(Vector3 position, float feedbacksIntensity = 1.0f)
        {
            if (!Active || !FeedbackTypeAuthorized)
            {
                return;
            }
        }
    }
}
