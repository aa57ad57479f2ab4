using Sirenix.OdinInspector;
using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>Twinkles a star now and then: a scale pulse with a small twist, at intervals between the minimum and the maximum, on the rect's own local transform.</summary>
    public sealed class IdleTwinkle : HostIdleMotion
    {
        /// <summary>
        /// minInterval and maxInterval set the gap between one pulse's end and the next pulse's
        /// start. If maxInterval is below minInterval, Gap treats it as minInterval.
        /// </summary>
        [SerializeField, Min(0.1f)]
        private float minInterval = 3f;

        [SerializeField, Min(0.1f)]
        private float maxInterval = 6f;

        [SerializeField, Min(0.05f)]
        private float duration = 0.6f;

        [SerializeField, Range(0f, 1f), Tooltip("The scale between pulses: 1 for a star that twinkles, 0 for a glint that only shows while it pulses.")]
        private float restScale = 1f;

        [SerializeField, Range(0f, 1.15f)]
        private float peakScale = 1.15f;

        [SerializeField, Range(0f, 15f)]
        private float twistDegrees = 10f;

        private int pulse = -1;
        private Vector3 restLocalScale;
        private float restAngle;
        private float pulseStart;
        private float lastSeconds;

        protected override void CaptureRest()
        {
            var scale = transform.localScale;
            // Undo the current rest scale in case a pose already wrote one.
            restLocalScale = restScale > 0f ? scale / restScale : scale;
            restAngle = transform.localEulerAngles.z;
        }

        protected override void Pose(float seconds, float weight)
        {
            // Rebuilds the schedule on the first call, and whenever time runs backwards, so a
            // rewind never leaves pulseStart in the future. Phase01 scales the first gap so that
            // stars sharing a clock start out of step.
            if (pulse < 0 || seconds < lastSeconds)
            {
                pulse = 0;
                pulseStart = Gap(0) * Phase01;
            }
            lastSeconds = seconds;

            // Step through every pulse this time covers, so a long jump in time catches up in one call.
            while (seconds > pulseStart + duration)
            {
                pulse++;
                pulseStart += duration + Gap(pulse);
            }

            // Before the first pulse, progress is negative and t stays 0, so the star rests.
            // Example: with duration 0.6, time 0.3 into a pulse gives progress 0.5, so t is 1 and
            // the star is at peak scale and full twist.
            float progress = (seconds - pulseStart) / duration;
            float t = progress >= 0f && progress <= 1f ? Mathf.Sin(Mathf.PI * progress) : 0f;
            float scale = Mathf.Lerp(restScale, peakScale, t);
            transform.localScale = restLocalScale * scale;
            transform.localRotation = Quaternion.Euler(0f, 0f, restAngle + twistDegrees * t);
        }

        private float Gap(int index)
        {
            // Hash01 of the pulse index makes each gap repeat for the same index, so a replayed
            // stretch of time gives the same twinkles.
            return Mathf.Lerp(minInterval, Mathf.Max(minInterval, maxInterval), Hash01(index));
        }
    }
}
