using Syretec.HostUi;
using UnityEngine;
using DG.Tweening;

namespace Syretec.GameOver
{
    // The hour glass turns through 180 degrees once every period; it rests between turns, and the turn takes the last `turn` seconds of each period.
    public sealed class HourglassTurn : HostIdleMotion
    {
        [SerializeField, Min(0.5f)] private float period = 1.6f;
        [SerializeField, Min(0.05f)] private float turn = 0.4f;

        private float restAngle;

        protected override void CaptureRest() => restAngle = transform.localEulerAngles.z;

        protected override void Pose(float seconds, float weight)
        {
            float phase = seconds / period;
            int held = Mathf.FloorToInt(phase);
            // With period 1.6 and turn 0.4, the glass rests for 1.2 s, then swings over the last
            // 0.4 s.
            float swung = Mathf.Clamp01(((phase - held) * period - (period - turn)) / turn);
            // The angle grows by 180 each period, so every turn starts from where the last one
            // ended.
            float angle = 180f * (held + DOVirtual.EasedValue(0f, 1f, swung, Ease.InOutCubic));
            // At zero weight the glass holds its captured rest angle.
            transform.localRotation = Quaternion.Euler(0f, 0f, restAngle + (weight > 0f ? angle : 0f));
        }
    }
}
