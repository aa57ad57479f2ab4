using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Spine;
using Spine.Unity;

namespace Syretec
{
    /// <summary>A living light: the intensity of a 2D spill light follows the average alpha of named
    /// Spine slots, scaled from the light's authored peak.
    ///
    /// Subscribes to <see cref="SkeletonAnimation.UpdateComplete"/>, so the slots are read AFTER the
    /// rig's own update for the frame.</summary>
    [DisallowMultipleComponent]
    public sealed class SpineSlotLightDriver : MonoBehaviour
    {
        [SerializeField] private SkeletonAnimation skeletonAnimation;

        [SerializeField] private string[] slotNames = Array.Empty<string>();

        [SerializeField] private Light2D spill;

        /// The peak the prefab was authored at — kept so the authored scene returns exactly.
        [SerializeField, HideInInspector] private float peakIntensity;

        private Skeleton boundSkeleton;

        private Slot[] slots;

        private SkeletonAnimation subscribed;

        /// <summary>Bind a rig and the slots it drives to the spill light that travels with them.
        /// The peak is taken NOW from the light's current intensity.</summary>
        public void Configure(SkeletonAnimation animation, string[] slotNames, Light2D light)
        {
            if (animation == null)
                throw new ArgumentNullException(nameof(animation));
            if (light == null)
                throw new ArgumentNullException(nameof(light));
            if (slotNames == null || slotNames.Length == 0)
                throw new ArgumentException("Name at least one slot.", nameof(slotNames));

            // The rig is built and the slots resolved before any state changes, so a bad slot name
            // throws and leaves the old binding in place.
            animation.Initialize(false, true);
            ResolveSlots(animation.skeleton, slotNames);
            Unsubscribe();
            skeletonAnimation = animation;
            this.slotNames = (string[])slotNames.Clone();
            spill = light;
            // The peak is read from the light now, so configure it while the light is at its
            // authored brightness.
            peakIntensity = light.intensity;
            // Clearing the bound skeleton forces the next refresh to resolve the new names.
            boundSkeleton = null;
            if (isActiveAndEnabled)
                Subscribe();
            RefreshFromPose();
        }

        /// <summary>Set the intensity from the slots' current (post-update) colours — public so a
        /// pose can be sampled without letting time pass.</summary>
        public void RefreshFromPose()
        {
            if (skeletonAnimation == null || spill == null)
                return;
            // The skeleton only exists once the renderer has built it.
            var skeleton = skeletonAnimation.skeleton;
            if (skeleton == null)
                return;
            if (!ReferenceEquals(boundSkeleton, skeleton))
            {
                // A rebuilt skeleton has new slot objects: resolve them again by name.
                slots = ResolveSlots(skeleton, slotNames);
                boundSkeleton = skeleton;
            }
            float intensity = 0f;
            foreach (var slot in slots)
                intensity += Mathf.Clamp01(slot.A);
            // Takes the mean, so two slots at alpha 1 and 0 give half the peak. Configure rejects
            // an empty slot list, so this never divides by zero.
            spill.intensity = peakIntensity * intensity / slots.Length;
        }

        private void OnEnable()
        {
            if (skeletonAnimation == null)
                return;
            // The rig is built first, so the skeleton exists for the refresh that follows.
            skeletonAnimation.Initialize(false, true);
            Subscribe();
            RefreshFromPose();
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Back to the authored peak.
            if (spill != null)
                spill.intensity = peakIntensity;
        }

        private void Subscribe()
        {
            Unsubscribe();
            subscribed = skeletonAnimation;
            subscribed.UpdateComplete += HandleUpdateComplete;
        }

        private void Unsubscribe()
        {
            if (subscribed != null)
                subscribed.UpdateComplete -= HandleUpdateComplete;
            subscribed = null;
        }

        private void HandleUpdateComplete(ISkeletonAnimation source)
        {
            RefreshFromPose();
        }

        private static Slot[] ResolveSlots(Skeleton skeleton, string[] slotNames)
        {
            if (skeleton == null)
                throw new InvalidOperationException(
                    $"[{nameof(SpineSlotLightDriver)}] The skeleton could not initialize.");
            var resolved = new Slot[slotNames.Length];
            for (int index = 0; index < slotNames.Length; index += 1)
            {
                resolved[index] = skeleton.FindSlot(slotNames[index]);
                if (resolved[index] == null)
                    throw new InvalidOperationException(
                        $"[{nameof(SpineSlotLightDriver)}] The skeleton has no slot '{slotNames[index]}'.");
            }
            return resolved;
        }
    }
}
