using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The voice's play button: its medallion shows the play, stop or loading
    /// face for the current state. The rim turns while the voice speaks, and
    /// the die rolls while the voice's engine loads.
    /// </summary>
    public sealed class VoicePlayMedallion : MonoBehaviour, IHostMotion
    {
        [SerializeField] HostUiKit kit;

        [Tooltip("Her medallion: turns while the voice speaks (its pivot is the face's centre).")]
        [SerializeField] RectTransform rim;
        [SerializeField] Graphic play;
        [SerializeField] Graphic stop;
        [Tooltip("Her d20: shown and rolling while the voice's engine loads.")]
        [SerializeField] RectTransform loading;

        const float RimSecondsPerTurn = 8f;
        const float RollEvery = 0.8f;
        const float RollTime = 0.32f;
        const float RollDegrees = 72f;

        VoicePlayState state;
        float since;
        Tween pop;

        public VoicePlayState State => state;

        public void SetState(VoicePlayState next)
        {
            // A repeated state is ignored only once the medallion has posed; since is -1 until
            // Awake's first call, so that call always shows the right face.
            if (next == state && since >= 0f) return;
            var changed = next != state;
            state = next;
            since = VoiceMotionClock.Now;
            if (play != null) play.gameObject.SetActive(next == VoicePlayState.Idle);
            if (stop != null) stop.gameObject.SetActive(next == VoicePlayState.Speaking);
            if (loading != null) loading.gameObject.SetActive(next == VoicePlayState.Loading);
            // The pop only runs on a real change, so re-sending the same state after Awake never
            // re-punches the face.
            if (changed) Pop();
            Pose();
        }

        void Pop()
        {
            // Completing, not just stopping, the old pop leaves the previous face at full scale
            // before another one grows.
            pop?.Kill(true);
            if (!HostUiMotion.Enabled) return;
            // The face chosen here matches the one SetState just activated: stop while speaking,
            // the die while loading, else play.
            var face = state == VoicePlayState.Speaking ? (Component)stop
                     : state == VoicePlayState.Loading ? (Component)loading : play;
            if (face == null) return;
            var stamp = kit != null ? kit.Motion : HostMotionTimings.Default;
            face.transform.localScale = Vector3.one * 0.85f;
            pop = face.transform.DOScale(1f, stamp.valuePunch)
                .SetEase(Ease.OutBack).SetUpdate(true);
        }

        void Awake()
        {
            since = -1f; // the first SetState must pose
            SetState(VoicePlayState.Idle);
        }

        void OnDisable() => pop?.Kill(true);

        void LateUpdate() => Pose();

        public void Settle()
        {
            pop?.Kill(true);
            // Restart the motion clock, so the pose is measured from now.
            since = VoiceMotionClock.Now;
            Pose();
        }

        /// <summary>
        /// The rim turns continuously (8s per revolution) while speaking, and
        /// the die rolls while loading. With motion off both sit still.
        /// </summary>
        void Pose()
        {
            var motion = HostUiMotion.Enabled;
            // With motion off the elapsed time is pinned to zero, so the rim and die hold their
            // rest headings.
            var now = motion ? VoiceMotionClock.Now - since : 0f;
            if (rim != null)
            {
                var angle = motion && state == VoicePlayState.Speaking
                    ? -360f * now / RimSecondsPerTurn
                    : 0f;
                rim.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
            // The die is only posed while loading; on leaving Loading it is hidden, keeping
            // whatever heading it last had.
            if (loading != null && state == VoicePlayState.Loading)
                loading.localRotation = Quaternion.Euler(0f, 0f,
                    motion ? -DieAngle(now) : 0f);
        }

        /// <summary>The die's heading (clockwise, degrees) after it has tumbled
        /// for <paramref name="seconds"/> of this loading: every 0.8s it rolls
        /// +72 degrees, over the last 0.32s of the beat, and holds; 4s a lap.
        /// The heading is wrapped to 0..360.
        /// </summary>
        public static float DieAngle(float seconds)
        {
            // Negative seconds count as zero beats, so a clock read before since still gives
            // heading 0.
            var rolled = Mathf.FloorToInt(Mathf.Max(0f, seconds) / RollEvery);
            // mid is how far into the roll the beat is: each 0.8s beat holds for 0.48s, then rolls
            // over the last 0.32s. At 1.0s, rolled is 1 and mid is -0.28, so the die holds at 72
            // degrees.
            var mid = seconds - rolled * RollEvery - RollEvery * 0.6f;
            var eased = mid > 0f
                ? DOVirtual.EasedValue(0f, 1f, mid / RollTime, Ease.OutBack)
                : 0f;
            // OutBack overshoots past 1, so mid-roll the heading briefly passes the next notch; 5
            // rolls of 72 make one 360 lap every 4s.
            return Mathf.Repeat(RollDegrees * (rolled + eased), 360f);
        }
    }
}
